/*
 * Describes each setup page as one flat Screen record so the window only draws fields, and builds
 * one per page. Each Screens method sets the state and the texts from Strings, and pairs every
 * button label with its Act. Installing also maps the current Phase onto four step states with
 * byte counts, Error picks Retry or Close through Failure.CanRetry, and Already picks its sentence
 * from how the installed version compares with the payload's.
 */
using System;
using System.Globalization;

namespace Syrero.Setup.Logic
{
    /// <summary>What one page shows, in one place, so that the window only draws it.</summary>
    /// <remarks>
    /// Primary, Secondary and Ghost are buttons: a label and its action together.
    /// </remarks>
    public sealed class Screen
    {
        /// <summary>
        /// Size of the step arrays; Installing replaces them with arrays of exactly this length.
        /// </summary>
        public const int StepCount = 4;
        public SetupState State;
        public string Title = "";
        public string Lead = "";
        public bool LeadIsError;
        public bool LeadIsBrand;
        public string Note = "";
        public string Facts = "";
        public string FolderLabel = "";
        public string FolderPath = "";
        public string FolderLink = "";
        public string Space = "";
        public bool SpaceIsProblem;
        public bool Update;
        public string Problem = "";
        public string Primary = "";
        public Act PrimaryAct;
        public string Secondary = "";
        public Act SecondaryAct;
        public string Ghost = "";
        public Act GhostAct;
        public string[] StepNames = new string[StepCount];
        public StepState[] Steps = new StepState[StepCount];
        /// <summary>
        /// Starts as four empty strings so Installing can fill only slots 0 and 2 and the others
        /// show nothing.
        /// </summary>
        public string[] StepMeta = new string[] { "", "", "", "" };
        /// <summary>
        /// -1 means no progress value; Installing derives Percent only from a value of 0 or more.
        /// </summary>
        public double Progress = -1;
        public string Percent = "";
        public bool Legal;
    }

    /// <summary>Builds the Screen for each page of the setup.</summary>
    public static class Screens
    {
        public static Screen Welcome(string folder)
        {
            // Legal is set here and on the already-installed page, the two pages whose primary
            // button is Act.Install before any folder page.
            return new Screen { State = SetupState.Welcome, Title = Strings.WelcomeTitle, Lead = Strings.Descriptor, LeadIsBrand = true, Note = Strings.WelcomeNote, FolderLabel = Strings.InstallInto, FolderPath = folder, FolderLink = Strings.ChangeFolder, Primary = Strings.Install, PrimaryAct = Act.Install, Legal = true };
        }

        public static Screen Folder(string folder, FolderProblem problem, long needed, long? free)
        {
            Screen s = new Screen { State = SetupState.Folder, Title = Strings.FolderTitle, Lead = Strings.FolderLead, FolderPath = folder, Primary = Strings.Install, PrimaryAct = Act.Install, Ghost = Strings.Back, GhostAct = Act.Back };
            // Computed up front but used only in the space sentences.
            string letter = FolderRules.DriveOf(folder);
            // A folder problem wins over space: while the folder is invalid no space line is
            // shown.
            if (problem != FolderProblem.None)
            {
                s.Problem = Strings.Problem(problem);
                s.Primary = Strings.Install;
            }
            else if (free.HasValue && free.Value < needed)
            {
                // Example: with 500 MB needed and 200 MB free this gives the low-space sentence
                // with SpaceIsProblem set; when free is null neither space sentence appears.
                s.Space = Strings.SpaceLow(Bytes.Ask(needed), Bytes.Format(free.Value), letter);
                s.SpaceIsProblem = true;
            }
            else if (free.HasValue)
            {
                s.Space = Strings.SpaceOk(Bytes.Ask(needed), Bytes.Format(free.Value), letter);
            }
            return s;
        }

        public static Screen Installing(PayloadInfo p, bool update, Phase phase, double progress, long done, long total)
        {
            Screen s = new Screen { State = SetupState.Installing, Update = update, Title = update ? Strings.UpdatingTitle : Strings.InstallingTitle, Lead = Strings.InstallingHint, Progress = progress };
            s.StepNames = new string[] { Strings.StepVerify, update ? Strings.StepPrepareUpdate : Strings.StepPrepare, update ? Strings.StepUpdate : Strings.StepInstall, Strings.StepFinish };
            // Steps are verify, prepare, install and finish; each phase marks the earlier steps
            // done, its own running and later ones waiting, and any phase other than the three
            // named is shown as the finish step running.
            switch (phase)
            {
                case Phase.Preparing:
                    s.Steps = new StepState[] { StepState.Running, StepState.Waiting, StepState.Waiting, StepState.Waiting };
                    // While verifying, a byte count is shown only strictly between 0 and the
                    // payload size.
                    s.StepMeta[0] = p.Bytes > 0 && done > 0 && done < p.Bytes ? Bytes.Of(done, p.Bytes) : "";
                    break;
                case Phase.Starting:
                    s.Steps = new StepState[] { StepState.Done, StepState.Running, StepState.Waiting, StepState.Waiting };
                    s.StepMeta[0] = Bytes.Format(p.Bytes);
                    break;
                case Phase.Installing:
                    s.Steps = new StepState[] { StepState.Done, StepState.Done, StepState.Running, StepState.Waiting };
                    s.StepMeta[0] = Bytes.Format(p.Bytes);
                    // With no known total the install step shows no byte count.
                    s.StepMeta[2] = total > 0 ? Bytes.Of(done, total) : "";
                    break;
                default:
                    s.Steps = new StepState[] { StepState.Done, StepState.Done, StepState.Done, StepState.Running };
                    s.StepMeta[0] = Bytes.Format(p.Bytes);
                    s.StepMeta[2] = total > 0 ? Bytes.Format(total) : "";
                    break;
            }
            // Percent only while installing or finishing with progress 0 or more; 0.125 gives
            // 12.5, rounded away from zero to "13%" where default rounding would give 12.
            s.Percent = (phase == Phase.Installing || phase == Phase.Finishing) && progress >= 0 ? Math.Round(progress * 100, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture) + "%" : "";
            return s;
        }

        public static Screen Done(PayloadInfo p, bool update, long seconds)
        {
            // Math.Max turns a run under a second into "1 s" rather than "0 s"; the where-to-find
            // note shows only after a new install.
            return new Screen { State = SetupState.Done, Update = update, Title = update ? Strings.DoneUpdatedTitle : Strings.DoneInstalledTitle, Lead = Strings.SignOff, LeadIsBrand = true, Note = update ? "" : Strings.DoneWhere, Facts = Strings.DoneFacts(p.Version, Math.Max(1, seconds)), Primary = Strings.Open, PrimaryAct = Act.Open, Ghost = Strings.Close, GhostAct = Act.Close };
        }

        public static Screen Error(FailureKind kind, bool update, long missingBytes, ReportState report, string reportFile)
        {
            // Decides the primary button: Retry when the kind can be retried, otherwise Close.
            bool retry = Failure.CanRetry(kind);
            // Missing bytes are passed only when positive, otherwise Sentence gets an empty string
            // and uses its general wording; saving a report is always the secondary button.
            Screen s = new Screen { State = SetupState.Error, Update = update, Title = update ? Strings.ErrorUpdateTitle : Strings.ErrorInstallTitle, Lead = Strings.Sentence(kind, missingBytes > 0 ? Bytes.Ask(missingBytes) : ""), LeadIsError = true, Primary = retry ? Strings.Retry : Strings.Close, PrimaryAct = retry ? Act.Retry : Act.Close, Secondary = Strings.SaveReport, SecondaryAct = Act.SaveReport };
            // Any other ReportState leaves Note empty.
            if (report == ReportState.Saved)
            {
                s.Note = Strings.ReportSaved(reportFile);
            }
            else if (report == ReportState.Failed)
            {
                s.Note = Strings.SaveReportFailed;
            }
            return s;
        }

        public static Screen Already(PayloadInfo p, string installedVersion, bool running)
        {
            // The relation of the installed version to this payload's version picks the sentence:
            // Same, Older, and anything else as newer.
            Relation r = Flow.Compare(installedVersion, p.Version);
            string lead = r == Relation.Same ? Strings.AlreadySame(installedVersion) : r == Relation.Older ? Strings.AlreadyOlder(installedVersion, p.Version) : Strings.AlreadyNewer(installedVersion, p.Version);
            // The primary button is always Act.Install; only its label changes with the relation.
            return new Screen { State = SetupState.Already, Update = true, Title = Strings.AlreadyTitle, Lead = lead, Note = running ? Strings.AlreadyRunningNote : "", Primary = Flow.AlreadyLabel(r, p.Version), PrimaryAct = Act.Install, Secondary = Strings.Open, SecondaryAct = Act.Open, Legal = true };
        }
    }
}
