/*
 * Holds the installer's arguments as public fields that other code fills and reads, with defaults
 * of a single render scale of 1.0, a render progress of -1 and a render phase of 0.02.
 */
using System.Collections.Generic;

namespace Syrero.Setup.Logic
{
    // Arguments of the installer.
    public sealed class Options
    {
        public bool Silent;
        public bool Help;
        public bool Licenses;
        public bool Verify;
        public string Folder;
        public string LogFile;
        public double[] RenderScales = new[] { 1.0 };
        public string RenderWhat;
        public string RenderOut;
        public string At;
        public double RenderProgress = -1;
        public double RenderPhase = 0.02;
        public string CheckFile;
        public bool NoLaunch;
        public readonly List<string> Problems = new List<string>();
    }
}
