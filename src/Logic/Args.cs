/*
 * Turns the raw process command line into an Options object in two steps: AfterProgram strips the
 * program's own path, then Parse splits the rest with Split, which also records where each word
 * began in the text. Parse walks the words once. It sets flags, reads the word after each valued
 * option, and collects every problem in Options.Problems rather than stopping at the first. A /D=
 * word ends the walk, because its value is taken from the raw text.
 */
using System.Collections.Generic;
using System.Globalization;

namespace Syrero.Setup.Logic
{
    /// <summary>Reads the command line into Options.</summary>
    public static class Args
    {
        /// <summary>The command line without the program's own path, quoted or bare, and the
        /// spaces after it.</summary>
        public static string AfterProgram(string commandLine)
        {
            // A null line is treated as empty, and leading blanks are skipped so that the first
            // character decides between a quoted and a bare path.
            string s = (commandLine ?? "").TrimStart();
            int end;
            if (s.StartsWith("\""))
            {
                int close = s.IndexOf('"', 1);
                // With no closing quote the whole line is the path and nothing is left. For "C:\a
                // b\S.exe"  /s the end is just past the second quote, leaving "  /s", which the
                // final trim turns into "/s".
                end = close < 0 ? s.Length : close + 1;
            }
            else
            {
                int space = s.IndexOf(' ');
                end = space < 0 ? s.Length : space;
            }
            return s.Substring(end).TrimStart(' ');
        }

        public static Options Parse(string text)
        {
            text = text ?? "";
            Options o = new Options();
            List<string> words = new List<string>();
            List<int> starts = new List<int>();
            // words and starts stay in step: starts[i] is the index in text where words[i] began,
            // including any opening quote.
            Split(text, words, starts);
            for (int i = 0; i < words.Count; i++)
            {
                string w = words[i];
                string upper = w.ToUpperInvariant();
                // Options are matched on the upper-cased word, so /s and /S are both accepted,
                // while values keep their own case.
                if (upper.StartsWith("/D="))
                {
                    // NSIS's rule: /D= comes last and its path is the rest of the line as it
                    // stands, spaces and all.
                    string rest = text.Substring(starts[i]);
                    // The value is everything after the first '=' in the raw text, so quotes typed
                    // around it stay part of Folder. For "/s /D=D:\Programe\X Y", starts[1] is 3
                    // and Folder is "D:\Programe\X Y".
                    o.Folder = rest.Substring(rest.IndexOf('=') + 1);
                    if (o.Folder.Trim().Length == 0)
                    {
                        o.Problems.Add(Usage.MissingValue("/D="));
                    }
                    break;
                }
                if (upper.StartsWith("/LOG="))
                {
                    // Taken from the split word, so the quotes are already gone: /LOG="C:\my
                    // logs\r.txt" gives C:\my logs\r.txt. Five is the length of "/LOG=".
                    o.LogFile = w.Substring(5);
                    if (o.LogFile.Length == 0)
                    {
                        o.Problems.Add(Usage.MissingValue("/LOG="));
                    }
                    continue;
                }
                // In this switch, continue moves on to the next word, while break leaves the
                // switch for options that take the following word as their value. Anything
                // unmatched is reported and skipped.
                switch (upper)
                {
                    case "/S":
                        o.Silent = true;
                        continue;
                    case "/VERIFY":
                        o.Verify = true;
                        continue;
                    case "/?":
                    case "/HELP":
                        o.Help = true;
                        continue;
                    case "/LICENSES":
                        o.Licenses = true;
                        continue;
                    case "--NO-LAUNCH":
                        o.NoLaunch = true;
                        continue;
                    case "--RENDER":
                    case "--OUT":
                    case "--SCALES":
                    case "--PHASE":
                    case "--PROGRESS":
                    case "--CHECK":
                    case "--AT":
                    case "--FOLDER":
                        break;
                    default:
                        o.Problems.Add(Usage.Unknown(w));
                        continue;
                }
                // A valued option given as the last word has nothing to read, and the problem
                // names the word as typed.
                if (i + 1 >= words.Count)
                {
                    o.Problems.Add(Usage.MissingValue(w));
                    continue;
                }
                // The next word is consumed as the value whatever it looks like, so "--out
                // --scales" sets RenderOut to "--scales".
                string value = words[++i];
                switch (upper)
                {
                    case "--RENDER":
                        o.RenderWhat = value;
                        break;
                    case "--OUT":
                        o.RenderOut = value;
                        break;
                    case "--SCALES":
                        List<double> scales = new List<double>();
                        // The first part that is not a number above 0 adds one problem and ends
                        // the loop. Parts read before it still replace RenderScales, so "1,0"
                        // reports 0 and leaves {1}.
                        foreach (string part in value.Split(','))
                        {
                            double scale;
                            if (!Number(part, out scale) || scale <= 0)
                            {
                                o.Problems.Add(Usage.BadNumber(w, part));
                                break;
                            }
                            scales.Add(scale);
                        }
                        o.RenderScales = scales.Count > 0 ? scales.ToArray() : o.RenderScales;
                        break;
                    case "--PHASE":
                        // TryParse writes the field directly and leaves it at 0 when the text does
                        // not parse.
                        if (!Number(value, out o.RenderPhase))
                        {
                            o.Problems.Add(Usage.BadNumber(w, value));
                        }
                        break;
                    case "--PROGRESS":
                        if (!Number(value, out o.RenderProgress))
                        {
                            o.Problems.Add(Usage.BadNumber(w, value));
                        }
                        break;
                    case "--CHECK":
                        o.CheckFile = value;
                        break;
                    case "--AT":
                        o.At = value;
                        break;
                    default:
                        o.Folder = value;
                        break;
                }
            }
            // Checked once all words are read, so --out may come before or after --render.
            if (o.RenderWhat != null && o.RenderOut == null)
            {
                o.Problems.Add(Usage.RenderNeedsOut());
            }
            return o;
        }

        private static bool Number(string text, out double value)
        {
            // The invariant culture makes "." the decimal point on every system.
            // NumberStyles.Float also accepts a sign, an exponent and surrounding blanks, but no
            // thousands separators.
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>Splits on spaces; double quotes keep spaces inside a word and are dropped.
        /// Each word's start in the text is kept for /D=.</summary>
        private static void Split(string text, List<string> words, List<int> starts)
        {
            System.Text.StringBuilder word = new System.Text.StringBuilder();
            bool quoted = false;
            int start = -1;
            // The loop runs one past the end and treats that position as a space, which flushes
            // the last word.
            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : ' ';
                // Only a space outside quotes ends a word, so an unclosed quote keeps the rest of
                // the text in one word.
                if (c == ' ' && !quoted)
                {
                    if (start >= 0)
                    {
                        words.Add(word.ToString());
                        starts.Add(start);
                        word.Length = 0;
                        start = -1;
                    }
                    continue;
                }
                if (start < 0)
                {
                    start = i;
                }
                if (c == '"')
                {
                    // Quotes only toggle the state and are never appended. A lone "" still yields
                    // an empty word, because start was set at the quote.
                    quoted = !quoted;
                }
                else
                {
                    word.Append(c);
                }
            }
        }
    }
}
