using System;
using System.Text.RegularExpressions;

namespace Syrero.Setup.Logic
{
    /// <summary>Windows path rules, worked on the strings themselves rather than through
    /// System.IO.Path, so that they behave the same on every system.</summary>
    public static class FolderRules
    {
        /// <summary>
        /// Keeps the app's own deepest files under Windows' 260 characters.
        /// </summary>
        public const int MaxLength = 150;

        public static string Clean(string path)
        {
            if (path == null)
            {
                return "";
            }
            string s = path.Trim().Trim('"').Trim().Replace('/', '\\');
            // The two backslashes that begin a network path stay.
            string lead = s.StartsWith("\\\\") ? "\\\\" : "";
            s = lead + Regex.Replace(s.Substring(lead.Length), @"\\{2,}", "\\");
            if (s.EndsWith("\\") && s.Length > lead.Length && !IsDriveRoot(s))
            {
                s = s.Substring(0, s.Length - 1);
            }
            return s;
        }

        /// <summary>"C:" for a path that begins with a drive letter; "" for anything else.</summary>
        public static string DriveOf(string path)
        {
            return HasDrive(path) ? char.ToUpperInvariant(path[0]) + ":" : "";
        }

        public static string Default(string programsFolder, string folderName)
        {
            return Clean(programsFolder + "\\" + folderName);
        }

        /// <summary>The first problem, in FolderProblem's order.</summary>
        public static FolderProblem Validate(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return FolderProblem.Empty;
            }
            if (path.StartsWith("\\\\"))
            {
                return FolderProblem.Network;
            }
            if (!HasDrive(path) || path.Length < 3 || path[2] != '\\')
            {
                return FolderProblem.NotFullPath;
            }
            if (path.Substring(3).Trim('\\').Length == 0)
            {
                return FolderProblem.IsDriveRoot;
            }
            string rest = path.Substring(2);
            foreach (char c in rest)
            {
                if (c < 32 || "<>:\"|?*".IndexOf(c) >= 0)
                {
                    return FolderProblem.InvalidCharacters;
                }
            }
            foreach (string part in rest.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (part.EndsWith(".") || part.EndsWith(" ")
                    || Regex.IsMatch(part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\..*)?$", RegexOptions.IgnoreCase))
                {
                    return FolderProblem.ReservedName;
                }
            }
            return path.Length > MaxLength ? FolderProblem.TooLong : FolderProblem.None;
        }

        /// <summary>The folder that a pick in the folder dialog means: the picked folder when it is
        /// already named folderName or is empty, else folderName inside it, so that the program
        /// never lands among other files.</summary>
        public static string Resolve(string picked, string folderName, Func<string, bool> hasContent)
        {
            string p = Clean(picked);
            string last = p.Substring(p.LastIndexOf('\\') + 1);
            if (!IsDriveRoot(p) && (string.Equals(last, folderName, StringComparison.OrdinalIgnoreCase) || !hasContent(p)))
            {
                return p;
            }
            return Clean(p + "\\" + folderName);
        }

        private static bool HasDrive(string path)
        {
            return path != null && path.Length >= 2 && path[1] == ':'
                && ((path[0] >= 'a' && path[0] <= 'z') || (path[0] >= 'A' && path[0] <= 'Z'));
        }

        private static bool IsDriveRoot(string path)
        {
            return HasDrive(path) && path.Length == 3 && path[2] == '\\';
        }
    }
}
