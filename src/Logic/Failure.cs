namespace Syrero.Setup.Logic
{
    /// <summary>What InstallEngine saw of a run, for Failure.Classify and the report.</summary>
    public sealed class RunFacts
    {
        /// <summary>
        /// null when the installer did not run.
        /// </summary>
        public int? InstallerExit;
        /// <summary>
        /// The Windows error that kept the installer from starting; 0 for none.
        /// </summary>
        public int LaunchError;
        public bool Verified;
        public bool AppRunning;
        public bool DiskFullWhileWriting;
        public bool HashMismatch;
        /// <summary>
        /// null when unknown.
        /// </summary>
        public long? FreeOnTarget;
        public long? FreeOnTemp;
    }

    public static class Failure
    {
        /// <summary>Windows 10 or 11, on 64 bits.</summary>
        public static bool IsSupportedWindows(int major, bool is64Bit)
        {
            return major >= 10 && is64Bit;
        }

        /// <summary>The first kind that holds, in this order.</summary>
        public static FailureKind Classify(RunFacts f)
        {
            if (f.DiskFullWhileWriting)
            {
                return FailureKind.NoSpace;
            }
            if (f.HashMismatch)
            {
                return FailureKind.Damaged;
            }
            // The installer was just written and checked, so a refusal to start it comes from a
            // security program.
            if (f.LaunchError != 0)
            {
                return FailureKind.Blocked;
            }
            if (f.Verified)
            {
                return FailureKind.None;
            }
            if (f.AppRunning)
            {
                return FailureKind.AppRunning;
            }
            if (f.FreeOnTarget.HasValue && f.FreeOnTarget.Value < SpaceRules.Slack)
            {
                return FailureKind.NoSpace;
            }
            return FailureKind.Other;
        }

        /// <summary>A damaged installer has to be downloaded again, and an unsupported Windows
        /// stays unsupported.</summary>
        public static bool CanRetry(FailureKind kind)
        {
            return kind != FailureKind.Damaged && kind != FailureKind.Unsupported && kind != FailureKind.None;
        }
    }

    /// <summary>The exit codes that Usage.Text promises to scripts.</summary>
    public static class ExitCodes
    {
        public static int For(FailureKind kind)
        {
            switch (kind)
            {
                case FailureKind.None: return 0;
                case FailureKind.Damaged: return 10;
                case FailureKind.NoSpace: return 11;
                case FailureKind.AppRunning: return 12;
                case FailureKind.Blocked: return 13;
                case FailureKind.FolderNotWritable: return 14;
                case FailureKind.Unsupported: return 15;
                case FailureKind.AlreadyRunning: return 16;
                default: return 17;
            }
        }
    }
}
