using System;

namespace Syrero.Setup.Logic
{
    /// <summary>The wizard's decisions between its pages.</summary>
    public static class Flow
    {
        public static Relation Compare(string installed, string offered)
        {
            if (string.IsNullOrWhiteSpace(installed))
            {
                return Relation.NotInstalled;
            }
            int c = Versions.Compare(installed, offered);
            return c < 0 ? Relation.Older : c == 0 ? Relation.Same : Relation.Newer;
        }

        /// <summary>The already-installed page's button.</summary>
        public static string AlreadyLabel(Relation relation, string version)
        {
            switch (relation)
            {
                case Relation.Older: return Strings.Update;
                case Relation.Same: return Strings.Reinstall;
                case Relation.Newer: return Strings.InstallVersion(version);
                default: return Strings.Install;
            }
        }

        /// <summary>0 once installed or opened, 1 when the window closes with no failure, else the
        /// failure's code.</summary>
        public static int ExitCode(bool success, FailureKind failure)
        {
            return success ? 0 : failure == FailureKind.None ? 1 : ExitCodes.For(failure);
        }

        /// <summary>The window does not close while the installer runs.</summary>
        public static bool CanClose(SetupState state)
        {
            return state != SetupState.Installing;
        }
    }

    /// <summary>The legal line's two addresses, on the app's own site.</summary>
    public static class Links
    {
        public const string Host = "syrero.ro";
        public const string Terms = "https://" + Host + "/termeni";
        public const string Privacy = "https://" + Host + "/confidentialitate";

        /// <summary>Only https addresses on the site's own host are opened.</summary>
        public static bool IsOurs(string url)
        {
            Uri u;
            return Uri.TryCreate(url, UriKind.Absolute, out u) && u.Scheme == Uri.UriSchemeHttps
                && string.Equals(u.Host, Host, StringComparison.OrdinalIgnoreCase);
        }
    }
}
