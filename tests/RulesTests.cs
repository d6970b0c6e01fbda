/*
 * Pins the rules behind the setup screens: install-folder validation, cleanup and resolution, byte
 * formatting, exit codes and version comparison, the screen models built by Screens, and the link
 * filter. Expected texts are the user-facing Romanian copy, so changing a string in Strings or a
 * formatting rule breaks these asserts. The one question Resolve asks about the file system
 * arrives as a predicate, so nothing here touches the disk.
 */
using Syrero.Setup.Logic;
using Xunit;

namespace Syrero.Setup.Tests
{
    public class RulesTests
    {
        private const long MB = 1024 * 1024;

        /// <summary>
        /// Each row expects the first problem found. Whitespace alone is Empty, a UNC share is
        /// Network, and both a relative path and a drive-relative one such as "C:Syrero" are
        /// NotFullPath.
        /// </summary>
        [Theory]
        [InlineData("  ", FolderProblem.Empty)]
        [InlineData(@"\\server\share\Syrero", FolderProblem.Network)]
        [InlineData(@"Programe\Syrero", FolderProblem.NotFullPath)]
        [InlineData(@"C:Syrero", FolderProblem.NotFullPath)]
        [InlineData(@"D:\", FolderProblem.IsDriveRoot)]
        [InlineData(@"D:\Pro|grame", FolderProblem.InvalidCharacters)]
        [InlineData(@"D:\Programe:2", FolderProblem.InvalidCharacters)]
        [InlineData(@"D:\Programe\com1.txt\Syrero", FolderProblem.ReservedName)]
        [InlineData(@"D:\Programe.\Syrero", FolderProblem.ReservedName)]
        [InlineData(@"D:\Programe\Syrero Cowork", FolderProblem.None)]
        [InlineData(@"D:\CONSOLE\Syrero", FolderProblem.None)]
        public void ValidateGivesTheFirstProblem(string path, FolderProblem problem)
        {
            Assert.Equal(problem, FolderRules.Validate(path));
        }

        [Fact]
        public void ValidateRefusesALongPath()
        {
            // "D:\" plus 147 letters makes 150 characters and passes; one more character gives
            // TooLong.
            Assert.Equal(FolderProblem.None, FolderRules.Validate(@"D:\" + new string('a', 147)));
            Assert.Equal(FolderProblem.TooLong, FolderRules.Validate(@"D:\" + new string('a', 148)));
        }

        [Fact]
        public void CleanAndDriveOf()
        {
            // Clean trims spaces and quotes, turns forward slashes into backslashes, collapses
            // doubled separators and drops a trailing one. It keeps the leading pair of a UNC path
            // and the backslash of a bare drive root.
            Assert.Equal(@"D:\Programe\Syrero Cowork", FolderRules.Clean(" \"D:/Programe\\\\Syrero Cowork\\\" "));
            Assert.Equal(@"\\server\share", FolderRules.Clean(@"\\server\\share\"));
            Assert.Equal(@"C:\", FolderRules.Clean(@"C:\"));
            Assert.Equal("", FolderRules.Clean(null));
            // DriveOf upper-cases the letter and returns empty for UNC and relative paths.
            Assert.Equal("D:", FolderRules.DriveOf(@"d:\Programe"));
            Assert.Equal("", FolderRules.DriveOf(@"\\server\share"));
            Assert.Equal("", FolderRules.DriveOf("Programe"));
            // Default joins the base and the app name; the base already ends in a backslash, and
            // no second one appears.
            Assert.Equal(@"C:\Users\ana\AppData\Local\Programs\Syrero Cowork", FolderRules.Default(@"C:\Users\ana\AppData\Local\Programs\", "Syrero Cowork"));
        }

        [Fact]
        public void ResolveNeverLandsAmongOtherFiles()
        {
            // When the predicate is false the folder is kept as given; when it is true, the app
            // name is appended as a subfolder.
            Assert.Equal(@"D:\Gol", FolderRules.Resolve(@"D:\Gol", "Syrero Cowork", p => false));
            Assert.Equal(@"D:\Programe\Syrero Cowork", FolderRules.Resolve(@"D:\Programe", "Syrero Cowork", p => true));
            // If the last segment already matches the app name, ignoring case, nothing is
            // appended, the user's casing is kept and the trailing backslash is dropped.
            Assert.Equal(@"D:\Programe\syrero cowork", FolderRules.Resolve(@"D:\Programe\syrero cowork\", "Syrero Cowork", p => true));
            // A drive root always gets the app-name subfolder, even when the predicate is false.
            Assert.Equal(@"E:\Syrero Cowork", FolderRules.Resolve(@"E:\", "Syrero Cowork", p => false));
        }

        [Fact]
        public void BytesInBinaryUnitsWithADecimalComma()
        {
            // Units are powers of 1024 with a decimal comma: 156,828,584 bytes is about 149.6 MB
            // and shows as 150 MB, and 1536 MB is 1,5 GB.
            Assert.Equal("150 MB", Bytes.Format(156828584));
            Assert.Equal("1,5 GB", Bytes.Format(1536 * MB));
            Assert.Equal("232 GB", Bytes.Format(232 * 1024 * MB));
            Assert.Equal("512 B", Bytes.Format(512));
            Assert.Equal("1,3 GB", Bytes.Ask(1300 * MB));
            // 1250 MB is about 1.22 GB, so Format rounds it to 1,2 GB while Ask rounds it up to
            // 1,3 GB; Ask likewise turns 10 MB plus one byte into 11 MB.
            Assert.Equal("1,2 GB", Bytes.Format(1250 * MB));
            Assert.Equal("1,3 GB", Bytes.Ask(1250 * MB));
            Assert.Equal("11 MB", Bytes.Ask(10 * MB + 1));
            Assert.Equal("60 MB din 150 MB", Bytes.Of(60 * MB, 150 * MB));
        }

        [Fact]
        public void FlowExitCodesLabelsAndRelations()
        {
            // Success gives 0 whatever the kind; a failure of kind None still gives 1, and NoSpace
            // maps to 11.
            Assert.Equal(0, Flow.ExitCode(true, FailureKind.Other));
            Assert.Equal(1, Flow.ExitCode(false, FailureKind.None));
            Assert.Equal(11, Flow.ExitCode(false, FailureKind.NoSpace));
            Assert.Equal(Strings.Update, Flow.AlreadyLabel(Relation.Older, "0.2.0"));
            Assert.Equal(Strings.Reinstall, Flow.AlreadyLabel(Relation.Same, "0.2.0"));
            // Only Newer builds a label that contains the version; the other relations give fixed
            // strings.
            Assert.Equal("Instalează versiunea 0.2.0", Flow.AlreadyLabel(Relation.Newer, "0.2.0"));
            Assert.Equal(Strings.Install, Flow.AlreadyLabel(Relation.NotInstalled, "0.2.0"));
            // An empty installed version is NotInstalled. A beta suffix sorts before the release,
            // a leading "v" is ignored and a missing part counts as zero, and parts compare as
            // numbers, so 0.10.0 is newer than 0.2.0.
            Assert.Equal(Relation.NotInstalled, Flow.Compare("", "0.2.0"));
            Assert.Equal(Relation.Older, Flow.Compare("0.2.0-beta.2", "0.2.0"));
            Assert.Equal(Relation.Same, Flow.Compare("v0.2", "0.2.0"));
            Assert.Equal(Relation.Newer, Flow.Compare("0.10.0", "0.2.0"));
            // Closing is refused while installing but allowed on the error screen.
            Assert.False(Flow.CanClose(SetupState.Installing));
            Assert.True(Flow.CanClose(SetupState.Error));
        }

        [Fact]
        public void WelcomeNamesTheFolder()
        {
            Screen s = Screens.Welcome(@"C:\Programs\Syrero Cowork");
            Assert.Equal(Strings.InstallInto, s.FolderLabel);
            Assert.True(s.Legal);
        }

        [Fact]
        public void FolderPageSaysOneThing()
        {
            // When the folder has a problem, the page shows only that problem and leaves the space
            // line empty.
            Screen problem = Screens.Folder(@"D:\", FolderProblem.IsDriveRoot, 1000 * MB, 10 * MB);
            Assert.Equal(Strings.Problem(FolderProblem.IsDriveRoot), problem.Problem);
            Assert.Equal("", problem.Space);
            // The drive in the message is upper-cased from the path, and 1000 MB stays in MB
            // because it is under 1024 MB.
            Screen low = Screens.Folder(@"d:\Syrero", FolderProblem.None, 1000 * MB, 600 * MB);
            Assert.True(low.SpaceIsProblem);
            Assert.Equal("Pe D: sunt liberi doar 600 MB, iar instalarea are nevoie de 1000 MB.", low.Space);
            Screen room = Screens.Folder(@"D:\Syrero", FolderProblem.None, 1000 * MB, 232 * 1024 * MB);
            Assert.False(room.SpaceIsProblem);
            Assert.Equal("Instalarea are nevoie de 1000 MB; pe D: sunt liberi 232 GB.", room.Space);
            // Unknown free space, passed as null, gives no space line and no problem.
            Screen unknown = Screens.Folder(@"D:\Syrero", FolderProblem.None, 1000 * MB, null);
            Assert.Equal("", unknown.Space);
            Assert.False(unknown.SpaceIsProblem);
        }

        [Fact]
        public void ErrorPageRetriesOnlyWhereItCan()
        {
            // Damaged cannot be retried, so Close becomes the main action and saving a report the
            // secondary one.
            Screen damaged = Screens.Error(FailureKind.Damaged, false, 0, ReportState.None, "");
            Assert.Equal(Act.Close, damaged.PrimaryAct);
            Assert.Equal(Act.SaveReport, damaged.SecondaryAct);
            // NoSpace can be retried. The lead rounds the needed 1300 MB up to 1,3 GB, and the
            // report state picks the note text.
            Screen room = Screens.Error(FailureKind.NoSpace, false, 1300 * MB, ReportState.Saved, "raport.txt");
            Assert.Equal(Act.Retry, room.PrimaryAct);
            Assert.Contains("1,3 GB", room.Lead);
            Assert.Equal(Strings.ReportSaved("raport.txt"), room.Note);
            Assert.Equal(Strings.SaveReportFailed, Screens.Error(FailureKind.Other, false, 0, ReportState.Failed, "").Note);
        }

        [Fact]
        public void InstallingStepsAndPercentByPhase()
        {
            PayloadInfo p = new PayloadInfo { Version = "0.2.0", Bytes = 150 * MB, InstalledBytes = 600 * MB };
            // There are four steps. In Preparing only the first step runs, its meta shows the
            // bytes read over the payload size, and no percent is shown.
            Screen verify = Screens.Installing(p, false, Phase.Preparing, 0, 60 * MB, p.Bytes);
            Assert.Equal(new[] { StepState.Running, StepState.Waiting, StepState.Waiting, StepState.Waiting }, verify.Steps);
            Assert.Equal("60 MB din 150 MB", verify.StepMeta[0]);
            Assert.Equal("", verify.Percent);
            // With the flag set to true, the second step takes the update wording; Starting runs
            // that step and still shows no percent.
            Screen starting = Screens.Installing(p, true, Phase.Starting, 0, 0, p.InstalledBytes);
            Assert.Equal(StepState.Running, starting.Steps[1]);
            Assert.Equal(Strings.StepPrepareUpdate, starting.StepNames[1]);
            Assert.Equal("", starting.Percent);
            Screen installing = Screens.Installing(p, false, Phase.Installing, 0.125, 75 * MB, p.InstalledBytes);
            Assert.Equal(StepState.Running, installing.Steps[2]);
            Assert.Equal("75 MB din 600 MB", installing.StepMeta[2]);
            // 0.125 becomes 13%, so 12.5 rounds up. In Finishing, 0.985 rounds to 99% and the
            // earlier steps show Done.
            Assert.Equal("13%", installing.Percent);
            Screen finishing = Screens.Installing(p, false, Phase.Finishing, 0.985, p.InstalledBytes, p.InstalledBytes);
            Assert.Equal(new[] { StepState.Done, StepState.Done, StepState.Done, StepState.Running }, finishing.Steps);
            Assert.Equal("99%", finishing.Percent);
            // A fraction of -1, the value the tracker gives for an unknown size, hides the
            // percent.
            Assert.Equal("", Screens.Installing(p, false, Phase.Installing, -1, 0, 0).Percent);
        }

        [Fact]
        public void OnlyOurHttpsSiteIsOpened()
        {
            // Only https links whose host is exactly Links.Host pass. Plain http fails, as do the
            // host used as a prefix of another host, the host placed before "@" as user info, and
            // a relative path.
            Assert.True(Links.IsOurs(Links.Terms));
            Assert.True(Links.IsOurs(Links.Privacy));
            Assert.False(Links.IsOurs("http://" + Links.Host + "/termeni"));
            Assert.False(Links.IsOurs("https://" + Links.Host + ".example.com/termeni"));
            Assert.False(Links.IsOurs("https://" + Links.Host + "@example.com/"));
            Assert.False(Links.IsOurs("termeni"));
        }
    }
}
