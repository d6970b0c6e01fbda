/*
 * Runs an install from a plan and reports it three ways: an InstallResult, a journal of
 * timestamped lines, and a stream of InstallStatus updates. InstallEngine.Run keeps a fixed order:
 * a Windows check, a free space check, extraction and hash check of the embedded installer, a
 * write probe of the target folder, a silent run of the installer while the folder size is polled,
 * then a registry check of what ended up installed. Each exit passes through Done, and the finally
 * block removes the temp folder and, after a failure, a target folder this run created if it is
 * still empty. Machine holds the Windows queries, and Journal the locked log.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Syrero.Setup.Logic;

namespace Syrero.Setup.Engine
{
    /// <summary>
    /// The install itself: extract the embedded installer to a private temp
    /// folder, check it, run it with /S /D=&lt;folder&gt;, watch the target grow,
    /// and classify the outcome. Every failure ends as a FailureKind and a
    /// line in the journal.
    /// </summary>
    public sealed class InstallEngine
    {
        /// <summary>
        /// The journal locks internally, so another thread can call Lines while Run adds to it.
        /// </summary>
        public readonly Journal Journal = new Journal();
        /// <summary>Called on the thread that runs the install.</summary>
        public Action<InstallStatus> OnStatus;

        private void Say(string text)
        {
            Journal.Add(text);
        }

        /// <summary>
        /// With no listener set, statuses are dropped.
        /// </summary>
        private void Tell(InstallStatus s)
        {
            if (OnStatus != null)
            {
                OnStatus(s);
            }
        }

        /// <summary>
        /// An exception thrown anywhere in the try body ends as FailureKind.Other, with the
        /// exception's type and message in Error.
        /// </summary>
        public InstallResult Run(InstallPlan plan)
        {
            InstallResult result = new InstallResult();
            Stopwatch clock = Stopwatch.StartNew();
            string temp = null;
            // Set only when the folder did not exist before, so that a failed run removes only a
            // folder it made itself.
            bool createdTarget = false;
            try
            {
                PayloadInfo p = plan.Payload;
                RunFacts f = result.Facts;
                string targetDrive = FolderRules.DriveOf(plan.Folder);

                Say((plan.Update ? "update of " + plan.InstalledVersion + " to " : "new install of ")
                    + p.Version + " into " + plan.Folder);
                if (!Failure.IsSupportedWindows(Environment.OSVersion.Version.Major, Environment.Is64BitOperatingSystem))
                {
                    Say("this Windows is not supported: " + Machine.WindowsText());
                    return Done(result, FailureKind.Unsupported, clock);
                }

                // room: the installer goes to temp first, the install after it
                string tempDrive = FolderRules.DriveOf(plan.TempRoot);
                string localDrive = FolderRules.DriveOf(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
                // need is kept past this check: after a NoSpace outcome at the end, it supplies
                // the target drive's requirement for MissingBytes.
                Dictionary<string, long> need = SpaceRules.Needs(tempDrive, targetDrive, localDrive, p.Bytes, p.InstalledBytes);
                f.FreeOnTarget = Machine.FreeBytes(targetDrive);
                f.FreeOnTemp = Machine.FreeBytes(tempDrive);
                Say("free: " + Fmt(f.FreeOnTarget) + " on " + targetDrive + ", " + Fmt(f.FreeOnTemp) + " on " + tempDrive);
                // Machine.FreeBytes is passed as the lookup, so free space is read at check time;
                // it gives null for a drive it cannot query.
                SpaceShortfall shortfall = SpaceRules.Check(need, targetDrive, Machine.FreeBytes);
                if (shortfall != null)
                {
                    // The gap between need and free, e.g. 500 MB needed with 300 MB free reports
                    // 200 MB missing.
                    result.MissingBytes = shortfall.Needed - shortfall.Free;
                    Say("not enough room on " + shortfall.Drive + ": needs " + shortfall.Needed + ", has " + shortfall.Free);
                    return Done(result, FailureKind.NoSpace, clock);
                }

                Tell(new InstallStatus { Phase = Phase.Preparing, Total = p.Bytes });
                // The random 8-hex-character suffix gives each run its own folder, so a leftover
                // from an earlier run does not collide with the extractor's CreateNew.
                temp = Path.Combine(plan.TempRoot, "Syrero Cowork Setup " + Guid.NewGuid().ToString("N").Substring(0, 8));
                Directory.CreateDirectory(temp);
                string installer = Path.Combine(temp, SafeName(p.File));
                Stopwatch prep = Stopwatch.StartNew();
                long lastTold = 0;
                // The stream from plan.Open is disposed by the extractor. lastTold limits
                // Preparing updates to one per 4 MiB: with full 1 MiB reads they fire at 4, 8, 12
                // MiB and so on.
                ExtractResult got = Extractor.Run(plan.Open(), installer, p, delegate(long written)
                {
                    if (written - lastTold >= 4 * 1024 * 1024)
                    {
                        lastTold = written;
                        Tell(new InstallStatus { Phase = Phase.Preparing, Done = written, Total = p.Bytes });
                    }
                });
                Say("installer written and checked in " + prep.ElapsedMilliseconds + " ms: "
                    + got.Bytes + " bytes, sha256 " + (got.Sha256 ?? "-")
                    + (got.Ok ? ", as recorded" : ", NOT as recorded" + (got.Error != null ? " (" + got.Error + ")" : "")));
                // Disk full is tested first, since a disk-full IOException leaves Ok false and
                // Mismatch false; without this branch it would fall through to Other.
                if (got.DiskFull)
                {
                    f.DiskFullWhileWriting = true;
                    return Done(result, Failure.Classify(f), clock);
                }
                if (got.Mismatch)
                {
                    f.HashMismatch = true;
                    return Done(result, Failure.Classify(f), clock);
                }
                // The remaining failed extractions: an IOException other than disk full, or an
                // access denial. LaunchError 0 and a null exit code stand for no launch.
                if (!got.Ok)
                {
                    result.Error = got.Error ?? "";
                    f.LaunchError = 0;
                    f.InstallerExit = null;
                    return Done(result, FailureKind.Other, clock);
                }

                // create the target by hand so "FolderNotWritable" stays ours
                createdTarget = !Directory.Exists(plan.Folder);
                // Creation and a write-then-delete probe with a random name catch a folder that
                // exists but refuses writes before the installer runs; any exception here ends as
                // FolderNotWritable.
                try
                {
                    Directory.CreateDirectory(plan.Folder);
                    string probe = Path.Combine(plan.Folder, ".syrero-setup-" + Guid.NewGuid().ToString("N").Substring(0, 8));
                    File.WriteAllText(probe, "x");
                    File.Delete(probe);
                }
                catch (Exception ex)
                {
                    Say("the folder cannot be written to: " + ex.GetType().Name + ": " + ex.Message);
                    result.Error = ex.GetType().Name + ": " + ex.Message;
                    return Done(result, FailureKind.FolderNotWritable, clock);
                }

                ProgressTracker tracker = new ProgressTracker(p.InstalledBytes);
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = installer;
                // NSIS takes /D as the last argument and reads the rest of the command line as the
                // path, spaces included, so the folder is left unquoted.
                psi.Arguments = "/S /D=" + plan.Folder;
                // Starting the file directly rather than through the shell lets CreateNoWindow
                // take effect, and a launch failure then arrives as a Win32Exception.
                psi.UseShellExecute = false;
                psi.CreateNoWindow = true;
                psi.WorkingDirectory = temp;
                Process proc;
                try
                {
                    proc = Process.Start(psi);
                }
                catch (Win32Exception ex)
                {
                    // A native code of 0 is stored as 1, so a failed launch never records the 0
                    // that the extraction branch above uses for no launch.
                    f.LaunchError = ex.NativeErrorCode == 0 ? 1 : ex.NativeErrorCode;
                    Say("the installer would not start: Windows error " + ex.NativeErrorCode + " " + ex.Message);
                    return Done(result, Failure.Classify(f), clock);
                }
                using (proc)
                {
                    Say("installer started (pid " + proc.Id + ")");
                    long lastSaid = 0;
                    long folderBytes = 0;
                    bool started = false;
                    // A progress of -1 stands for unknown, used when the tracker has no known
                    // total.
                    Tell(new InstallStatus { Phase = Phase.Starting, Progress = tracker.Known ? 0 : -1, Total = tracker.Total });
                    // Polls every 200 ms until exit. Each pass walks the whole target tree, so the
                    // cost of a poll grows with the number of files.
                    while (!proc.WaitForExit(200))
                    {
                        folderBytes = Machine.FolderBytes(plan.Folder);
                        double progress = tracker.Update(folderBytes, true);
                        if (tracker.Started(folderBytes))
                        {
                            started = true;
                        }
                        // Finishing once progress reaches 0.985, Installing once the tracker has
                        // seen the folder start to fill, Starting before that. started stays true
                        // once set, so the phase does not fall back.
                        Tell(new InstallStatus
                        {
                            Phase = progress >= 0.985 ? Phase.Finishing : (started ? Phase.Installing : Phase.Starting),
                            Progress = progress,
                            Done = tracker.Done(folderBytes),
                            Total = tracker.Total
                        });
                        // Journal lines are limited to one per 3 s of the whole run, not one per
                        // 200 ms poll.
                        if (clock.ElapsedMilliseconds - lastSaid >= 3000)
                        {
                            lastSaid = clock.ElapsedMilliseconds;
                            Say("folder " + folderBytes + " bytes" + (progress >= 0 ? " (" + Math.Round(progress * 100) + "%)" : ""));
                        }
                    }
                    // ExitCode is read only after WaitForExit has returned true. The folder is
                    // measured once more so the last status includes what was written since the
                    // final poll.
                    f.InstallerExit = proc.ExitCode;
                    folderBytes = Machine.FolderBytes(plan.Folder);
                    Say("installer ended with " + proc.ExitCode + "; folder " + folderBytes + " bytes");
                    double fin = tracker.Update(folderBytes, proc.ExitCode != 0);
                    Tell(new InstallStatus { Phase = Phase.Finishing, Progress = fin, Done = tracker.Done(folderBytes), Total = tracker.Total });
                }

                // checked by where the program now stands, not by how
                // complete the copy is
                ExistingInstall now = Machine.FindInstalled(p);
                // Needs exit code 0 and a registry record showing exactly the payload version in
                // the chosen folder; a record that points at another folder fails verification.
                f.Verified = f.InstallerExit == 0 && now != null
                    && now.Version == p.Version && SameFolder(now.Folder, plan.Folder);
                Say("after: " + (now == null ? "no installed program found in the registry or the folder" : "version " + now.Version + " in " + now.Folder)
                    + "; verified " + f.Verified);
                if (!f.Verified)
                {
                    // These facts are gathered only when verification fails, for Classify to use.
                    // Free space is read again because the install has used some of it.
                    f.AppRunning = Machine.IsAppRunning(plan.Folder, p.Exe);
                    f.FreeOnTarget = Machine.FreeBytes(targetDrive);
                    if (f.AppRunning)
                    {
                        Say("the app is running from the folder");
                    }
                }
                FailureKind kind = Failure.Classify(f);
                if (kind == FailureKind.NoSpace && f.FreeOnTarget != null)
                {
                    // The target's need minus its current free space, but never below 50 MiB: 400
                    // MiB needed with 380 MiB free gives 50 MiB, not 20.
                    result.MissingBytes = Math.Max(50 * 1024 * 1024L,
                        (need.ContainsKey(targetDrive) ? need[targetDrive] : 0L) - f.FreeOnTarget.Value);
                }
                return Done(result, kind, clock);
            }
            catch (Exception ex)
            {
                // ToString puts the stack trace into the journal; Error keeps only the type and
                // message.
                Say("unexpected: " + ex);
                result.Error = ex.GetType().Name + ": " + ex.Message;
                return Done(result, FailureKind.Other, clock);
            }
            finally
            {
                // temp is still null when the run ended before the folder was named, and then
                // nothing is removed.
                if (temp != null)
                {
                    RemoveTemp(temp);
                }
                if (!result.Ok && createdTarget)
                {
                    TryRemoveEmpty(plan.Folder);
                }
            }
        }

        /// <summary>
        /// Ok follows only from kind None, and Seconds counts from the start of Run.
        /// </summary>
        private InstallResult Done(InstallResult r, FailureKind kind, Stopwatch clock)
        {
            r.Kind = kind;
            r.Ok = kind == FailureKind.None;
            r.Seconds = clock.Elapsed.TotalSeconds;
            // The invariant culture keeps a dot as the decimal mark whatever the user's settings.
            Say(r.Ok ? "done in " + r.Seconds.ToString("0.0", CultureInfo.InvariantCulture) + " s" : "failed: " + kind);
            return r;
        }

        /// <summary>
        /// The folder is deleted only if it is empty, so anything the installer left stays. Errors
        /// are swallowed because this runs from finally.
        /// </summary>
        private void TryRemoveEmpty(string folder)
        {
            try
            {
                if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any())
                {
                    Directory.Delete(folder);
                    Say("the empty folder it made was removed");
                }
            }
            catch (Exception)
            {
            }
        }

        private static string Fmt(long? bytes)
        {
            return bytes == null ? "unknown" : bytes + " bytes";
        }

        private static bool SameFolder(string a, string b)
        {
            // The comparison ignores case and trailing backslashes.
            return string.Equals(FolderRules.Clean(a).TrimEnd('\\'), FolderRules.Clean(b).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        }

        public static string SafeName(string name)
        {
            // Keeps only the last path segment of the recorded name and replaces invalid file name
            // characters with underscores. It falls back to installer.exe unless the result ends
            // in .exe with something before it: dir\a*b.exe becomes a_b.exe, while .exe alone or
            // null becomes installer.exe.
            string n = Path.GetFileName(name ?? "");
            foreach (char bad in Path.GetInvalidFileNameChars())
            {
                n = n.Replace(bad, '_');
            }
            return n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && n.Length > 4 ? n : "installer.exe";
        }

        private void RemoveTemp(string folder)
        {
            // Up to 12 tries, 250 ms apart (about 3 s in all), giving files still held just after
            // the installer ends time to be released; only the last failure is logged.
            for (int i = 0; i < 12; i++)
            {
                try
                {
                    Directory.Delete(folder, true);
                    Say("temporary folder removed");
                    return;
                }
                catch (Exception ex)
                {
                    if (i == 11)
                    {
                        Say("the temporary folder could not be removed: " + ex.GetType().Name);
                    }
                    Thread.Sleep(250);
                }
            }
        }
    }

    public sealed class ExistingInstall
    {
        public string Version;
        public string Folder;
    }

    /// <summary>
    /// Things only Windows knows: where per-user programs install, the
    /// space on a drive, whether our app is running, what is already there,
    /// and how much the install has written so far.
    /// </summary>
    public static class Machine
    {
        /// <summary>FOLDERID_UserProgramFiles.</summary>
        private static readonly Guid UserProgramFiles = new Guid("5CD7AEE2-2219-4A67-B85D-6C9CE15660CB");

        private static class Native
        {
            [DllImport("shell32.dll")]
            public static extern int SHGetKnownFolderPath(
                [MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr token, [MarshalAs(UnmanagedType.LPWStr)] out string path);
        }

        /// <summary>Where a signed-in user's programs live: %LOCALAPPDATA%\Programs.</summary>
        public static string ProgramsFolder()
        {
            try
            {
                string p;
                // A zero HRESULT with a non-blank path is success. Any other result, or a throw
                // from the call, falls back to LocalApplicationData\Programs.
                if (Native.SHGetKnownFolderPath(UserProgramFiles, 0, IntPtr.Zero, out p) == 0 && !string.IsNullOrWhiteSpace(p))
                {
                    return p;
                }
            }
            catch (Exception)
            {
            }
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
        }

        public static string DefaultFolder(PayloadInfo p)
        {
            return FolderRules.Default(ProgramsFolder(), p.FolderName);
        }

        public static long? FreeBytes(string drive)
        {
            try
            {
                // Only the first character is used as the drive letter, so C:\ and C read the same
                // drive. Null or empty input, or a failed query, gives null, meaning unknown.
                return string.IsNullOrEmpty(drive) ? (long?)null : new DriveInfo(drive.Substring(0, 1)).AvailableFreeSpace;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Whether our app is running out of that folder. Best effort: the
        /// path of a process is unknown when Windows will not say (access, other session).
        /// </summary>
        public static bool IsAppRunning(string folder, string exe)
        {
            Process[] procs;
            try
            {
                // Processes are matched first by the exe name without its extension, then by path.
                procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
            }
            catch (Exception)
            {
                return false;
            }
            // The trailing backslash keeps a sibling folder such as ...\AppOld from matching
            // ...\App.
            string prefix = FolderRules.Clean(folder).TrimEnd('\\') + "\\";
            bool yes = false;
            // The loop does not stop at a match, so every process object gets disposed.
            foreach (Process pr in procs)
            {
                try
                {
                    string path;
                    try { path = pr.MainModule.FileName; } catch (Exception) { path = null; }
                    // when the path is unknown but the name matches, say yes
                    if (path == null || path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        yes = true;
                    }
                }
                finally
                {
                    pr.Dispose();
                }
            }
            return yes;
        }

        /// <summary>
        /// The installed version as Windows sees it: the registry record the
        /// NSIS installer writes, plus the folder that record points at.
        /// </summary>
        public static ExistingInstall FindInstalled(PayloadInfo p)
        {
            try
            {
                string version = null;
                string folder = null;
                string uninstall = null;
                // The per-user uninstall entry supplies the version and the uninstall command;
                // with no entry there is no install.
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + p.RegistryKey))
                {
                    if (key == null)
                    {
                        return null;
                    }
                    version = key.GetValue("DisplayVersion") as string;
                    uninstall = key.GetValue("UninstallString") as string;
                }
                // InstallLocation from the program's own key takes precedence over a folder
                // derived from the uninstall string.
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\" + p.RegistryKey))
                {
                    if (key != null)
                    {
                        folder = key.GetValue("InstallLocation") as string;
                    }
                }
                if (string.IsNullOrWhiteSpace(folder) && !string.IsNullOrWhiteSpace(uninstall))
                {
                    // e.g. "d:\path\Uninstall Syrero Cowork.exe" -> its folder
                    string u = uninstall.Trim();
                    // Only a quoted command is parsed: the text between the first two quotes is
                    // the uninstaller, and its directory is the folder. An unquoted command leaves
                    // the folder empty, so the result is null.
                    if (u.StartsWith("\""))
                    {
                        int close = u.IndexOf('"', 1);
                        if (close > 1)
                        {
                            folder = Path.GetDirectoryName(u.Substring(1, close - 1));
                        }
                    }
                }
                if (string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(folder))
                {
                    return null;
                }
                folder = FolderRules.Clean(folder);
                // The program's exe must exist in that folder, so a record left behind by a
                // deleted install reads as not installed.
                return File.Exists(Path.Combine(folder, p.Exe)) ? new ExistingInstall { Version = version.Trim(), Folder = folder } : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string WindowsText()
        {
            return Environment.OSVersion.Version.ToString() + (Environment.Is64BitOperatingSystem ? ", 64-bit" : ", 32-bit");
        }

        public static string FrameworkText()
        {
            try
            {
                return System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
            }
            catch (Exception)
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Bytes the install has written so far, for the progress bar. A file
        /// written in the last 3 s, or that still reads as empty, is opened
        /// for its current length, since its directory entry may lag behind;
        /// a file that cannot be read counts as nothing.
        /// </summary>
        public static long FolderBytes(string folder)
        {
            long total = 0;
            try
            {
                if (!Directory.Exists(folder))
                {
                    return 0;
                }
                DateTime writing = DateTime.UtcNow.AddSeconds(-3);
                var di = new DirectoryInfo(folder);
                foreach (FileInfo fi in di.EnumerateFiles("*", SearchOption.AllDirectories))
                {
                    try
                    {
                        // Opening the file with ReadWrite and Delete sharing lets the length be
                        // read while the installer still holds it open.
                        if (fi.LastWriteTimeUtc > writing || fi.Length == 0)
                        {
                            using (FileStream s = new FileStream(fi.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                            {
                                total += s.Length;
                            }
                        }
                        else
                        {
                            total += fi.Length;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }
            // If enumeration fails partway, the bytes counted up to that point are returned.
            return total;
        }
    }

    /// <summary>A timestamped setup log.</summary>
    public sealed class Journal
    {
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private readonly List<string> lines = new List<string>();
        private readonly object gate = new object();

        public void Add(string text)
        {
            lock (gate)
            {
                // Seconds since this journal was created, to one decimal, e.g. [+12.3s].
                lines.Add("[+" + (clock.ElapsedMilliseconds / 1000.0).ToString("0.0", CultureInfo.InvariantCulture) + "s] " + text);
            }
        }

        public List<string> Lines()
        {
            lock (gate)
            {
                // Returns a copy taken under the lock, so callers can iterate it while Run keeps
                // adding lines.
                return new List<string>(lines);
            }
        }
    }
}
