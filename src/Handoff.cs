using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ShowMe
{
    /// <summary>
    /// A goal handed over from outside (`--goal`, or read from a chat): cleaned to
    /// plain text, and passed to the running guide through a file it watches.
    /// </summary>
    static class Handoff
    {
        public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

        const int GoalMax = 200;
        const int ContextMax = 1500;

        // keys and tokens: provider prefixes, and long runs of letters mixed with digits
        static readonly Regex KeyShaped = new Regex(
            @"\b(sk-[A-Za-z0-9_\-]{8,}|(gh[pousr]|github_pat|xox[abpr])_[A-Za-z0-9_\-]{8,}|AKIA[A-Z0-9]{12,}"
            + @"|(?=[A-Za-z0-9_\-+/=]*[0-9])(?=[A-Za-z0-9_\-+/=]*[A-Za-z])[A-Za-z0-9_\-+/=]{24,})");

        static string OfferFile { get { return Path.Combine(Config.Folder, "guide-offer.txt"); } }

        /// <summary>The goal as one plain line of at most 200 characters; null when nothing is left.</summary>
        public static string Clean(string s)
        {
            return Plain(s, GoalMax);
        }

        /// <summary>The background as one plain line of at most 1500 characters; null when nothing is left.</summary>
        public static string CleanContext(string s)
        {
            return Plain(s, ContextMax);
        }

        /// <summary>
        /// Line breaks, tabs and other control characters become spaces; invisible
        /// characters (zero-width, direction marks, tags) and private-use ones go;
        /// key-shaped text goes; a longer text is cut, never inside a surrogate pair.
        /// </summary>
        static string Plain(string s, int max)
        {
            if (s == null) return null;
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                int n = char.IsSurrogatePair(s, i) ? 2 : 1;
                switch (char.GetUnicodeCategory(s, i))
                {
                    case UnicodeCategory.Control:
                    case UnicodeCategory.SpaceSeparator:
                    case UnicodeCategory.LineSeparator:
                    case UnicodeCategory.ParagraphSeparator:
                        sb.Append(' ');
                        break;
                    case UnicodeCategory.Format:
                    case UnicodeCategory.PrivateUse:
                    case UnicodeCategory.Surrogate:
                    case UnicodeCategory.OtherNotAssigned:
                        break;
                    default:
                        sb.Append(s, i, n);
                        break;
                }
                i += n - 1;
            }
            string text = Regex.Replace(KeyShaped.Replace(sb.ToString(), "(key left out)"), " {2,}", " ").Trim();
            if (text.Length > max)
            {
                int cut = max - 1;
                if (char.IsHighSurrogate(text[cut - 1])) cut--;
                text = text.Substring(0, cut).TrimEnd() + "…";
            }
            return text.Length == 0 ? null : text;
        }

        /// <summary>Leaves the offer where the running guide picks it up; false when it can't.</summary>
        public static bool Write(string goal, string context)
        {
            goal = Clean(goal);
            if (goal == null) return false;
            try
            {
                Directory.CreateDirectory(Config.Folder);
                string tmp = OfferFile + ".tmp";
                File.WriteAllText(tmp, DateTime.UtcNow.Ticks + "\n" + goal + "\n" + (CleanContext(context) ?? ""),
                    new UTF8Encoding(false));
                if (File.Exists(OfferFile)) File.Delete(OfferFile);
                File.Move(tmp, OfferFile);
                return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>The offer waiting, taken away so it is offered once; null when there is none.</summary>
        public static string Take(out DateTime at, out string context)
        {
            at = DateTime.MinValue;
            context = null;
            string[] lines;
            try
            {
                if (!File.Exists(OfferFile)) return null;
                lines = File.ReadAllLines(OfferFile, Encoding.UTF8);
                File.Delete(OfferFile);
            }
            catch (Exception) { return null; }
            long ticks;
            if (lines.Length < 2 || !long.TryParse(lines[0], out ticks) || ticks < 0 || ticks > DateTime.MaxValue.Ticks)
                return null;
            at = new DateTime(ticks, DateTimeKind.Utc);
            context = lines.Length > 2 ? CleanContext(lines[2]) : null;
            return Clean(lines[1]);
        }
    }
}
