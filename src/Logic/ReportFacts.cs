using System.Collections.Generic;

namespace Syrero.Setup.Logic
{
    /// <summary>What the support report says, gathered by Program.RunSilent and
    /// Controller.Facts.</summary>
    public sealed class ReportFacts
    {
        public string SetupVersion = "";
        public PayloadInfo Payload;
        public string Windows = "";
        public string Framework = "";
        public string State = "";
        public bool Update;
        public string InstalledVersion = "";
        public string Folder = "";
        public FailureKind Kind;
        public int? InstallerExit;
        public int LaunchError;
        public bool Verified;
        public bool AppRunning;
        public long? FreeOnTarget;
        public long? FreeOnTemp;
        public double Scale = 1;
        public long FolderBytes;
        /// <summary>
        /// The share of the recorded installed size in the folder; -1 when none is recorded.
        /// </summary>
        public double Progress = -1;
        public string UserName = "";
        public string UserProfile = "";
        public string LocalAppData = "";
        public string AppData = "";
        public string Temp = "";
        public readonly List<string> Journal = new List<string>();
    }
}
