/*
 * Checks the outcome logic of setup: how failures are classified and which can be retried, how the
 * progress tracker works, how the plain-text report is built and how free-space needs are planned.
 * Each test builds its inputs directly and asserts on the returned values. The space check
 * receives its free-space reader as a lambda, so no drive is queried.
 */
using System.Collections.Generic;
using Syrero.Setup.Engine;
using Syrero.Setup.Logic;
using Xunit;

namespace Syrero.Setup.Tests
{
    public class OutcomeTests
    {
        /// <summary>
        /// One binary megabyte, 1,048,576 bytes, used to keep the sizes readable.
        /// </summary>
        private const long MB = 1024 * 1024;

        [Fact]
        public void ClassifyTakesTheFirstThatHolds()
        {
            // Disk full while writing outranks a hash mismatch, and a mismatch outranks a launch
            // error, so several true facts still give a single kind.
            Assert.Equal(FailureKind.NoSpace, Failure.Classify(new RunFacts { DiskFullWhileWriting = true, HashMismatch = true }));
            Assert.Equal(FailureKind.Damaged, Failure.Classify(new RunFacts { HashMismatch = true, LaunchError = 5 }));
            Assert.Equal(FailureKind.Blocked, Failure.Classify(new RunFacts { LaunchError = 225, Verified = true }));
            // A zero exit gives None only together with Verified; the last case shows that a zero
            // exit without it falls to Other.
            Assert.Equal(FailureKind.None, Failure.Classify(new RunFacts { InstallerExit = 0, Verified = true, FreeOnTarget = 1 }));
            Assert.Equal(FailureKind.AppRunning, Failure.Classify(new RunFacts { InstallerExit = 2, AppRunning = true, FreeOnTarget = 1 }));
            // With a nonzero exit and no app running, the free space on the target decides: 10 MB
            // gives NoSpace, while 100 GB gives Other.
            Assert.Equal(FailureKind.NoSpace, Failure.Classify(new RunFacts { InstallerExit = 2, FreeOnTarget = 10 * MB }));
            Assert.Equal(FailureKind.Other, Failure.Classify(new RunFacts { InstallerExit = 2, FreeOnTarget = 100 * 1024 * MB }));
            Assert.Equal(FailureKind.Other, Failure.Classify(new RunFacts { InstallerExit = 0 }));
        }

        [Fact]
        public void OnlyKindsThatCanGoBetterAreRetried()
        {
            // Damaged, Unsupported and None are refused a retry, while NoSpace and Other are
            // allowed one.
            Assert.False(Failure.CanRetry(FailureKind.Damaged));
            Assert.False(Failure.CanRetry(FailureKind.Unsupported));
            Assert.False(Failure.CanRetry(FailureKind.None));
            Assert.True(Failure.CanRetry(FailureKind.NoSpace));
            Assert.True(Failure.CanRetry(FailureKind.Other));
        }

        [Fact]
        public void SupportedWindowsIsTenOrLaterOn64Bits()
        {
            // The major version and the 64-bit flag must both hold.
            Assert.True(Failure.IsSupportedWindows(10, true));
            Assert.False(Failure.IsSupportedWindows(6, true));
            Assert.False(Failure.IsSupportedWindows(10, false));
        }

        [Fact]
        public void TrackerOverACleanRun()
        {
            ProgressTracker t = new ProgressTracker(1000);
            // The fraction is bytes seen over the expected 1000, so 100 bytes gives 0.1.
            Assert.Equal(0.1, t.Update(100, true));
            Assert.False(t.Started(100));
            // Started is false at 100 bytes and true at 400; the exact cutoff between them is not
            // pinned here.
            Assert.True(t.Started(400));
            Assert.Equal(0.4, t.Update(400, true));
            // An update that first removes old files moves backward.
            Assert.Equal(0.2, t.Update(200, true));
            // 1200 bytes is 1.2 of the size, but the fraction is held at 0.985; Done(1200) returns
            // 1000, and after it an update reports exactly 1 even with fewer bytes.
            Assert.Equal(0.985, t.Update(1200, true));
            Assert.Equal(1000, t.Done(1200));
            Assert.Equal(1, t.Update(990, false));
        }

        [Fact]
        public void TrackerAfterAFailedExitAndWithoutASize()
        {
            // Even exactly the expected size gives 0.985 rather than 1 before Done.
            Assert.Equal(0.985, new ProgressTracker(1000).Update(1000, true));
            // A size of zero means the total is unknown: Update returns -1 and Done returns the
            // bytes it is given.
            ProgressTracker unknown = new ProgressTracker(0);
            Assert.False(unknown.Known);
            Assert.Equal(-1, unknown.Update(500, false));
            Assert.Equal(500, unknown.Done(500));
        }

        [Fact]
        public void ReportReplacesTheUsersPathsAndName()
        {
            // Temp lies inside LocalAppData, which lies inside the profile, so the asserts show
            // that the most specific prefix wins.
            ReportFacts f = new ReportFacts
            {
                SetupVersion = "1.0.0",
                Payload = PayloadInfo.Placeholder(),
                Folder = @"C:\Users\ana\AppData\Local\Programs\Syrero Cowork",
                FolderBytes = 150,
                Progress = 0.5,
                UserName = "ana",
                UserProfile = @"C:\Users\ana",
                LocalAppData = @"C:\Users\ana\AppData\Local",
                AppData = @"C:\Users\ana\AppData\Roaming",
                Temp = @"C:\Users\ana\AppData\Local\Temp\"
            };
            f.Journal.Add(@"extracted to C:\Users\ana\AppData\Local\Temp\Syrero Cowork Setup 1a2b3c4d");
            // The user name is replaced regardless of case but only as a whole word, so "banana"
            // keeps its letters.
            f.Journal.Add(@"settings in C:\Users\ana\AppData\Roaming\Syrero; banana; ANA signed in");
            string r = Report.Build(f);
            Assert.Contains(@"%TEMP%\Syrero Cowork Setup 1a2b3c4d", r);
            Assert.Contains(@"%APPDATA%\Syrero", r);
            Assert.Contains(@"%LOCALAPPDATA%\Programs\Syrero Cowork", r);
            Assert.Contains("banana; <user> signed in", r);
            // A progress of 0.5 is printed as 50% beside the folder's byte count.
            Assert.Contains("150 bytes, 50% of the recorded size", r);
            Assert.DoesNotContain(@"Users\ana", r);
        }

        [Fact]
        public void NeedsAddUpOnASharedDrive()
        {
            // The first two drive arguments differ only in case, so they merge into one "C:" entry
            // whose need is summed; each entry adds SpaceRules.Slack once.
            Dictionary<string, long> need = SpaceRules.Needs("C:", "c:", "D:", 100 * MB, 0);
            Assert.Equal(500 * MB + SpaceRules.Slack, need["C:"]);
            Assert.Equal(100 * MB + SpaceRules.Slack, need["D:"]);
        }

        [Fact]
        public void CheckAsksTheTargetFirstAndSkipsAnUnknownDrive()
        {
            Dictionary<string, long> need = SpaceRules.Needs("C:", "D:", "E:", 100 * MB, 200 * MB);
            List<string> asked = new List<string>();
            // The reader returns null, meaning unknown, for D: and 0 for every other drive.
            SpaceShortfall s = SpaceRules.Check(need, "D:", d =>
            {
                asked.Add(d);
                return d == "D:" ? (long?)null : 0;
            });
            // The target D: is asked first; its unknown answer is skipped rather than reported,
            // and the shortfall comes back for C: with its own need.
            Assert.Equal("D:", asked[0]);
            Assert.Equal("C:", s.Drive);
            Assert.Equal(100 * MB + SpaceRules.Slack, s.Needed);
        }
    }
}
