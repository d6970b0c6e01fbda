/*
 * Holds every user-facing text of the setup in Romanian: fixed labels as constants, and sentences
 * that carry values as small methods filling string.Format placeholders with InvariantCulture, so
 * numbers such as the seconds on the done page keep one form whatever the user's regional
 * settings. Screens takes its texts from here page by page, and Problem and Sentence map enum
 * values to one sentence each, with an empty or general fallback.
 */
using System.Globalization;

namespace Syrero.Setup.Logic
{
    /// <summary>Everything this setup says, in Romanian.</summary>
    public static class Strings
    {
        /// <summary>The welcome page's descriptor.</summary>
        public const string Descriptor = "Agent juridic AI pentru dreptul românesc și european.";
        /// <summary>The sign-off shown on the done page.</summary>
        public const string SignOff = "Pune-l la treabă în dosarul tău.";

        public const string WindowTitle = "Instalare Syrero Cowork";
        public const string ProductName = "Syrero Cowork";
        public const string Minimize = "Minimizează";
        /// <summary>
        /// Close is shared: window button, the done page's ghost button, and the error page's
        /// primary button when retrying is not allowed.
        /// </summary>
        public const string Close = "Închide";

        public const string WelcomeTitle = "Instalează Syrero Cowork";
        /// <summary>
        /// States that the install is per user and needs no administrator rights, as the
        /// command-line help also says.
        /// </summary>
        public const string WelcomeNote = "Doar pentru tine, fără drepturi de administrator.";
        public const string InstallInto = "Se instalează în";
        public const string ChangeFolder = "Schimbă folderul";
        /// <summary>
        /// The same label serves Act.Install on both the welcome and the folder page.
        /// </summary>
        public const string Install = "Instalează";
        /// <summary>The welcome page's consent line, built from these parts with two links.</summary>
        public const string LegalBefore = "Prin instalarea și utilizarea aplicației Syrero Cowork accepți ";
        public const string LegalTerms = "Termenii și Condițiile Syrero";
        public const string LegalMiddle = " și iei la cunoștință ";
        public const string LegalPrivacy = "Politica de Confidențialitate";
        public const string LegalAfter = ".";

        public const string FolderTitle = "Alege folderul";
        public const string FolderLead = "Syrero Cowork se instalează în folderul de mai jos.";
        /// <summary>
        /// The ellipsis is a single character, not three dots.
        /// </summary>
        public const string Browse = "Alege…";
        public const string Back = "Înapoi";
        public const string FolderField = "Folderul de instalare";

        public const string InstallingTitle = "Se instalează Syrero Cowork";
        public const string UpdatingTitle = "Se actualizează Syrero Cowork";
        public const string InstallingHint = "Lasă fereastra deschisă până se termină.";
        /// <summary>
        /// Step names in the order Screens.Installing shows them: verify, prepare, install, finish;
        /// prepare and install each have an update wording.
        /// </summary>
        public const string StepVerify = "Verific fișierul";
        public const string StepPrepare = "Pregătesc instalarea";
        public const string StepPrepareUpdate = "Pregătesc actualizarea";
        public const string StepInstall = "Instalez programul";
        public const string StepUpdate = "Actualizez programul";
        public const string StepFinish = "Termin";
        /// <summary>The accessible name of the progress bar.</summary>
        public const string ProgressName = "Progresul instalării";
        /// <summary>
        /// Status words for a step: running, done, waiting and failed.
        /// </summary>
        public const string StepRunning = "în lucru";
        public const string StepDone = "gata";
        public const string StepWaiting = "urmează";
        public const string StepFailed = "nu a reușit";

        public const string DoneInstalledTitle = "Syrero Cowork e instalat";
        public const string DoneUpdatedTitle = "Syrero Cowork e actualizat";
        /// <summary>Where the program shows up after a new install.</summary>
        public const string DoneWhere = "Îl găsești în meniul Start și pe desktop.";
        /// <summary>
        /// Used as the done page's primary button and the already-installed page's secondary
        /// button.
        /// </summary>
        public const string Open = "Deschide Syrero Cowork";

        public const string ErrorInstallTitle = "N-am putut instala Syrero Cowork";
        public const string ErrorUpdateTitle = "N-am putut actualiza Syrero Cowork";
        public const string Retry = "Încearcă din nou";
        public const string SaveReport = "Salvează raportul pentru suport";
        /// <summary>
        /// Shown as the error page's note when saving the report failed, suggesting a different
        /// folder.
        /// </summary>
        public const string SaveReportFailed = "Nu am putut salva raportul: încearcă într-un alt folder.";
        public const string SaveReportTitle = "Salvează raportul pentru suport";
        /// <summary>
        /// File name offered for the saved report.
        /// </summary>
        public const string ReportFileName = "raport-instalare-syrero-cowork.txt";

        public const string AlreadyTitle = "Syrero Cowork e deja instalat";
        /// <summary>
        /// Shown on the already-installed page only when the program is running; it says setup will
        /// close it to continue.
        /// </summary>
        public const string AlreadyRunningNote = "Syrero Cowork este deschis acum; îl închidem noi ca să continue.";
        /// <summary>The already-installed page's button for a newer installer.</summary>
        public const string Update = "Actualizează";
        /// <summary>The already-installed page's button for the same version.</summary>
        public const string Reinstall = "Reinstalează";

        /// <summary>
        /// Placeholders go by index, {0} needed, {1} free, {2} drive, so SpaceOk and SpaceLow take
        /// the same argument order although the sentences name the values in different orders.
        /// </summary>
        public static string SpaceOk(string needed, string free, string drive)
        {
            return string.Format(CultureInfo.InvariantCulture, "Instalarea are nevoie de {0}; pe {2} sunt liberi {1}.", needed, free, drive);
        }

        /// <summary>The low-space sentence on the folder page.</summary>
        public static string SpaceLow(string needed, string free, string drive)
        {
            // Screens.Folder shows this instead of SpaceOk when free space is below the need.
            return string.Format(CultureInfo.InvariantCulture, "Pe {2} sunt liberi doar {1}, iar instalarea are nevoie de {0}.", needed, free, drive);
        }

        /// <summary>The folder page's warning, one per FolderProblem value.</summary>
        public static string Problem(FolderProblem p)
        {
            // One hint per folder problem; None and any unlisted value give an empty string, and
            // Screens.Folder calls this only when there is a problem.
            switch (p)
            {
                case FolderProblem.Empty: return "Scrie sau alege un folder.";
                // The backslashes are escaped in C#; the user sees D:\Programe\Syrero Cowork.
                case FolderProblem.NotFullPath: return "Alege un folder complet, cu litera unității (de exemplu D:\\Programe\\Syrero Cowork).";
                case FolderProblem.Network: return "Alege un folder de pe acest calculator, nu unul din rețea.";
                case FolderProblem.IsDriveRoot: return "Alege un folder, nu doar o unitate.";
                case FolderProblem.InvalidCharacters: return "Numele folderului are caractere pe care Windows nu le primește.";
                case FolderProblem.ReservedName: return "Numele folderului e rezervat de Windows: alege altul.";
                // Points to a folder nearer the disk root, which gives a shorter path.
                case FolderProblem.TooLong: return "Calea folderului e prea lungă: alege un folder mai aproape de rădăcina discului.";
                default: return "";
            }
        }

        /// <summary>The done page's facts: version and duration in seconds.</summary>
        public static string DoneFacts(string version, long seconds)
        {
            // The separator is a middle dot; ("1.2.0", 42) gives "Versiunea 1.2.0 · 42 s".
            return string.Format(CultureInfo.InvariantCulture, "Versiunea {0} · {1} s", version, seconds);
        }

        public static string ReportSaved(string file)
        {
            // The file text is shown as given, followed by a request to send the report to the
            // team.
            return string.Format(CultureInfo.InvariantCulture, "Raportul e salvat: {0}. Trimite-l echipei Syrero.", file);
        }

        /// <summary>One sentence per failure kind.</summary>
        public static string Sentence(FailureKind kind, string needed)
        {
            // Unlisted kinds, None included, fall to the general sentence asking to retry and then
            // send the report.
            switch (kind)
            {
                case FailureKind.Damaged: return "Fișierul de instalare este deteriorat: descarcă-l din nou de la Syrero.";
                case FailureKind.NoSpace:
                    // needed comes from Screens.Error only when the missing byte count is
                    // positive; without it the sentence just asks to free some space.
                    if (!string.IsNullOrEmpty(needed))
                    {
                        return string.Format(CultureInfo.InvariantCulture, "Nu e destul loc pe disc: eliberează cel puțin {0} și încearcă din nou.", needed);
                    }
                    return "Nu e destul loc pe disc: eliberează puțin loc și încearcă din nou.";
                case FailureKind.AppRunning: return "Syrero Cowork este deschis și nu a putut fi închis: închide-l și încearcă din nou.";
                case FailureKind.Blocked: return "Instalarea a fost oprită de un program de securitate al calculatorului: încearcă din nou sau cere ajutorul celui care îl administrează.";
                case FailureKind.FolderNotWritable: return "Nu pot scrie în folderul ales: alege altul sau încearcă din nou.";
                // Names the requirement: Windows 10 or 11, 64-bit.
                case FailureKind.Unsupported: return "Syrero Cowork are nevoie de Windows 10 sau 11, pe 64 de biți.";
                case FailureKind.AlreadyRunning: return "Instalarea rulează deja într-o altă fereastră.";
                default: return "Instalarea nu s-a putut încheia: încearcă din nou, iar dacă nu merge, trimite raportul echipei Syrero.";
            }
        }

        /// <summary>The already-installed page's sentences: one per relation Flow.Compare
        /// can return.</summary>
        public static string AlreadyOlder(string have, string next)
        {
            // The installed version first, then the version this setup carries.
            return string.Format(CultureInfo.InvariantCulture, "Ai versiunea {0}; aici este {1}.", have, next);
        }

        public static string AlreadySame(string have)
        {
            return string.Format(CultureInfo.InvariantCulture, "Ai deja versiunea {0}; o poți reinstala dacă ceva nu merge.", have);
        }

        public static string AlreadyNewer(string have, string next)
        {
            // Both versions shown, with the installed one reported as newer.
            return string.Format(CultureInfo.InvariantCulture, "Ai versiunea {0}, mai nouă decât cea de aici ({1}).", have, next);
        }

        public static string InstallVersion(string next)
        {
            // The label "Install version {0}" for the given version.
            return string.Format(CultureInfo.InvariantCulture, "Instalează versiunea {0}", next);
        }
    }
}
