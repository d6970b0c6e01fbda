// The installer's decisions as values rather than controls.

namespace Syrero.Setup.Logic
{
    public enum SetupState { Welcome, Folder, Installing, Done, Error, Already }
    public enum StepState { Waiting, Running, Done, Failed }
    public enum Phase { Preparing, Starting, Installing, Finishing }
    public enum ReportState { None, Saved, Failed }
    public enum Act { None, Install, ChooseFolder, Browse, Back, Open, Retry, SaveReport, Close }

    /// <summary>
    /// None is the first member here and in FolderProblem, ReportState and Act, so it is each
    /// enum's default value of zero.
    /// </summary>
    public enum FailureKind
    {
        None, Damaged, NoSpace, AppRunning, Blocked,
        FolderNotWritable, Unsupported, AlreadyRunning, Other
    }

    public enum FolderProblem
    {
        None, Empty, NotFullPath, Network, IsDriveRoot,
        InvalidCharacters, ReservedName, TooLong
    }

    public enum Relation { NotInstalled, Older, Same, Newer }
}
