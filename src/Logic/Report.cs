/*
 * Turns ReportFacts into a plain-text support report: one padded "key value" line per fact, then
 * the journal lines indented, and the whole text then goes through Anonymize. Anonymize replaces
 * the known profile folders with environment-variable placeholders through ReplaceIgnoreCase,
 * longest folder first, and then replaces the account name on its own with "<user>". Paths are
 * replaced before the name, so a name inside a known folder goes away with that folder.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Syrero.Setup.Logic
{
    /// <summary>The "Save the report for support" file. Plain text, so that it can be read in
    /// any text editor, and anonymised: the user's profile paths and account name are replaced
    /// by placeholders.</summary>
    public static class Report
    {
        public static string Build(ReportFacts f)
        {
            StringBuilder b = new StringBuilder();
            // Keys are padded to 16 characters so the values line up in one column; every line
            // ends in CRLF.
            Action<string, string> add = delegate(string k, string v) { b.Append(k.PadRight(16)).Append(v).Append("\r\n"); };
            b.Append("Syrero Cowork Setup: raport pentru suport\r\n\r\n");
            // The build date is added only when a payload is known and its Built text is
            // non-empty.
            add("Setup", f.SetupVersion + (f.Payload != null && f.Payload.Built.Length > 0 ? " (made " + f.Payload.Built + ")" : ""));
            if (f.Payload != null)
            {
                add("Installer", f.Payload.Name + " " + f.Payload.Version + ", " + f.Payload.Bytes.ToString(CultureInfo.InvariantCulture) + " bytes, sha256 " + f.Payload.Sha256);
                add("Installed size", f.Payload.InstalledBytes > 0 ? f.Payload.InstalledBytes.ToString(CultureInfo.InvariantCulture) + " bytes recorded" : "not recorded");
            }
            add("Windows", f.Windows);
            add("Framework", f.Framework);
            // Scale is a factor: 1.25 gives "125%".
            add("Screen scale", Math.Round(f.Scale * 100).ToString(CultureInfo.InvariantCulture) + "%");
            add("Screen", f.State);
            // For an update with no recorded version the line reads "update of an installed
            // version".
            add("Mode", f.Update ? "update of " + (f.InstalledVersion.Length > 0 ? f.InstalledVersion : "an installed version") : "new install");
            add("Folder", f.Folder);
            add("Outcome", f.Kind == FailureKind.None ? "installed" : f.Kind.ToString());
            // A null InstallerExit is written as "did not run".
            add("Installer exit", f.InstallerExit.HasValue ? f.InstallerExit.Value.ToString(CultureInfo.InvariantCulture) : "did not run");
            add("Launch error", f.LaunchError == 0 ? "none" : "Windows error " + f.LaunchError.ToString(CultureInfo.InvariantCulture));
            add("Verified", f.Verified ? "yes: the program and its entry were there" : "no");
            add("App running", f.AppRunning ? "yes, from the folder" : "no");
            add("Free (target)", f.FreeOnTarget.HasValue ? f.FreeOnTarget.Value.ToString(CultureInfo.InvariantCulture) + " bytes" : "unknown");
            add("Free (temp)", f.FreeOnTemp.HasValue ? f.FreeOnTemp.Value.ToString(CultureInfo.InvariantCulture) + " bytes" : "unknown");
            // A negative Progress leaves the percentage off; 0.5 adds ", 50% of the recorded
            // size".
            add("Folder size", f.FolderBytes.ToString(CultureInfo.InvariantCulture) + " bytes" + (f.Progress >= 0 ? ", " + Math.Round(f.Progress * 100).ToString(CultureInfo.InvariantCulture) + "% of the recorded size" : ""));
            b.Append("\r\nWhat Setup did:\r\n");
            foreach (string line in f.Journal)
            {
                b.Append("  ").Append(line).Append("\r\n");
            }
            // Anonymising last covers the journal lines as well as the facts.
            return Anonymize(b.ToString(), f);
        }

        public static string Anonymize(string text, ReportFacts f)
        {
            List<KeyValuePair<string, string>> repl = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>(f.Temp, "%TEMP%"),
                new KeyValuePair<string, string>(f.LocalAppData, "%LOCALAPPDATA%"),
                new KeyValuePair<string, string>(f.AppData, "%APPDATA%"),
                new KeyValuePair<string, string>(f.UserProfile, "%USERPROFILE%")
            };
            // Blank entries are dropped before sorting, because the sort reads Key.Length and
            // cannot take a null key.
            repl.RemoveAll(delegate(KeyValuePair<string, string> p) { return string.IsNullOrWhiteSpace(p.Key); });
            repl.Sort(delegate(KeyValuePair<string, string> a, KeyValuePair<string, string> b) { return b.Key.Length.CompareTo(a.Key.Length); });
            foreach (KeyValuePair<string, string> p in repl)
            {
                text = ReplaceIgnoreCase(text, p.Key.TrimEnd('\\'), p.Value);
            }
            // The account name can also appear on its own, outside the profile paths.
            if (!string.IsNullOrWhiteSpace(f.UserName) && f.UserName.Length >= 2)
            {
                // Only names of two or more characters are replaced; the lookarounds stop a match
                // inside a longer word, so the name "al" is not replaced in "also", and
                // Regex.Escape keeps characters such as "." literal.
                text = Regex.Replace(text, "(?<![A-Za-z0-9])" + Regex.Escape(f.UserName) + "(?![A-Za-z0-9])", "<user>", RegexOptions.IgnoreCase);
            }
            return text;
        }

        /// <summary>
        /// Literal, case-insensitive replacement of every non-overlapping occurrence, scanning left
        /// to right; the empty-find guard matters because an empty match would never move index
        /// forward and the loop would not end.
        /// </summary>
        private static string ReplaceIgnoreCase(string text, string find, string with)
        {
            if (string.IsNullOrEmpty(find))
            {
                return text;
            }
            StringBuilder b = new StringBuilder();
            int index = 0;
            while (true)
            {
                int hit = text.IndexOf(find, index, StringComparison.OrdinalIgnoreCase);
                if (hit < 0)
                {
                    b.Append(text, index, text.Length - index);
                    break;
                }
                // Copies the text before the hit and then the replacement, and resumes after the
                // match, so inserted text is never searched again.
                b.Append(text, index, hit - index).Append(with);
                index = hit + find.Length;
            }
            return b.ToString();
        }
    }
}
