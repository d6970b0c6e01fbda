/*
 * Plain data holders for one install run: InstallPlan holds its inputs, InstallStatus its progress
 * and InstallResult its outcome, each field preset to a neutral default.
 */
using System;
using System.IO;
using Syrero.Setup.Logic;

namespace Syrero.Setup.Engine
{
    public sealed class InstallStatus
    {
        public Phase Phase;
        public long Done;
        public long Total;
        /// <summary>
        /// -1 means no percentage yet, as in Screen.Progress.
        /// </summary>
        public double Progress = -1;
    }

    public sealed class InstallPlan
    {
        public PayloadInfo Payload;
        public string Folder;
        public string TempRoot = Path.GetTempPath();
        public bool Update;
        public string InstalledVersion = "";
        /// <summary>
        /// A replaceable stream source, PayloadStore.Open by default.
        /// </summary>
        public Func<Stream> Open = PayloadStore.Open;
    }

    public sealed class InstallResult
    {
        public bool Ok;
        public FailureKind Kind = FailureKind.None;
        public long MissingBytes;
        public double Seconds;
        public RunFacts Facts = new RunFacts();
        public string Error = "";
    }
}
