using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace QuestTracker;

/// <summary>
/// Shapes Arabic text for a renderer that cannot.
///
/// IMGUI neither joins Arabic letters nor lays them out right to left, so
/// each line gets its letters in their positional forms, is wrapped here and
/// is then reversed. Runs of Latin text and numbers inside an Arabic line are
/// kept in their own order.
/// </summary>
internal static class Rtl
{
    private const char Lam = '\u0644';

    /// <summary>
    /// Only the base letters U+0621 to U+064A count, so text made only of presentation forms, which
    /// is already shaped, passes through unchanged.
    /// </summary>
    public static bool HasArabic(string s) => NeedsShaping(s);

    /// <summary>
    /// What Arabic text has to be before a renderer that cannot shape it will
    /// show it: its letters joined and the right way round.
    ///
    /// <para>
    /// Cached, because this runs on every line, every frame.
    /// </para>
    /// </summary>
    public static string Visual(string text, GUIStyle style, float width)
    {
        if (!HasArabic(text)) return text;

        var wrapped = style.wordWrap && width > 1f;
        // Width is in the key only when wrapping, truncated to whole pixels. Font size and style
        // are in it because they change the measured widths.
        var key     = (text, wrapped ? (int)width : 0, style.fontSize, (int)style.fontStyle);
        if (Cache.TryGetValue(key, out var hit))
            return hit;

        var shaped = Shape(text);

        // Wrap the shaped words ourselves, against the width as the renderer
        // will measure it.
        var lines = new List<string>();
        foreach (var raw in shaped.Split('\n'))
        {
            if (!wrapped)
            {
                lines.Add(raw);
                continue;
            }

            // This copy does not wrap, so CalcSize returns the width of a single line.
            var onLine = new GUIStyle(style) { wordWrap = false };
            var current = new StringBuilder();
            foreach (var word in raw.Split(' '))
            {
                var next = current.Length == 0 ? word : current + " " + word;
                // The reversed text is what gets drawn, so that is what is measured. A line's
                // first word is always kept, so an overlong word sits alone on its own line.
                if (current.Length > 0 && onLine.CalcSize(new GUIContent(Reverse(next))).x > width)
                {
                    lines.Add(current.ToString());
                    current.Clear().Append(word);
                }
                else
                {
                    current.Clear().Append(next);
                }
            }

            // An empty source line still adds one empty line, so blank lines survive.
            lines.Add(current.ToString());
        }

        // Each line is reversed on its own, so the line order stays.
        var sb = new StringBuilder();
        for (var i = 0; i < lines.Count; i++)
        {
            if (i > 0) sb.Append('\n');

            sb.Append(Reverse(lines[i]));
        }

        // Bounded and cheap to throw away.
        if (Cache.Count > 2048)
            Cache.Clear();

        return Cache[key] = sb.ToString();
    }

    /// <summary>One line's worth of visual reversal. Rich text tags are whole units.</summary>
    private static string Reverse(string s)
    {
        var units = new List<string>();
        var tag = MarkTags(s);
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] == '<')
            {
                var close = s.IndexOf('>', i + 1);
                // A '<' that MarkTags does not take for a tag is reversed as an ordinary character.
                if (tag[i])
                {
                    units.Add(s.Substring(i, close - i + 1));
                    i = close;
                    continue;
                }
            }

            units.Add(s[i].ToString());
        }

        units.Reverse();

        // After the reversal a closing tag sits where its opening tag used to
        // be, so each tag is swapped for its counterpart.
        var sb = new StringBuilder(s.Length);
        foreach (var u in units) sb.Append(u.Length > 1 && u.StartsWith("<") ? FlipTag(u) : u);
        return sb.ToString();
    }

    /// <summary>Only for the simple paired tags this game's text uses.</summary>
    private static string FlipTag(string tag)
    {
        var closing = tag.StartsWith("</");
        var start   = closing ? 2 : 1;
        // Every multi-character unit ends in '>', so end is always found. "<b>" becomes "</b>" and
        // "</i>" becomes "<i>".
        var end     = tag.IndexOfAny(new[] { '=', ' ', '>' }, start);
        var name    = tag.Substring(start, end - start);

        // Any other tag is dropped.
        return name is "b" or "i" ? (closing ? $"<{name}>" : $"</{name}>") : "";
    }

    /// <summary>
    /// Whether the text holds any Arabic letter that needs joining to its
    /// neighbours and the right way round.
    /// </summary>
    public static bool NeedsShaping(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;

        foreach (var c in s)
        {
            if (c >= '\u0621' && c <= '\u064a') return true;
        }

        return false;
    }

    /// <summary>Any character from the Arabic block or Arabic Presentation Forms-B.</summary>
    public static bool ContainsArabic(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;

        foreach (var c in s)
        {
            // Unlike NeedsShaping, this also sees marks, Arabic digits and presentation forms, so
            // it stays true for text that has already been shaped.
            if ((c >= '\u0600' && c <= '\u06ff') || (c >= '\ufe70' && c <= '\ufeff')) return true;
        }

        return false;
    }

    /// <summary>
    /// The line with its letters joined and its Latin runs turned back the
    /// right way, still in logical line order. Rich text tags are left alone.
    /// </summary>
    public static string Shape(string s)
    {
        // The lam-alef ligature turns two characters into one, so tags are marked again on the
        // joined text because the first marks no longer line up.
        var tag   = MarkTags(s);
        var joined = JoinLetters(s, tag);
        return FixDirection(joined, MarkTags(joined));
    }

    // Picks each letter's positional form from its neighbours, looking past
    // tags and diacritics, and joins lam and alef into their ligature.
    private static string JoinLetters(string s, bool[] tag)
    {
        var sb = new StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            var c = s[i];
            if (tag[i] || !Forms.TryGetValue(c, out var f))
            {
                sb.Append(c);
                continue;
            }

            var prev = Neighbour(s, tag, i, -1);
            var next = Neighbour(s, tag, i, +1);
            var join = prev >= 0 && JoinsForward(s[prev]);

            // The ligature never joins to what follows it, so only the letter before decides
            // between its alone and final forms.
            if (c == Lam && next >= 0 && LamAlef.TryGetValue(s[next], out var la) && OnlyTransparentBetween(s, tag, i, next))
            {
                // Whatever sits between the two letters is kept after the
                // ligature.
                sb.Append(join ? la.final : la.alone);
                for (var j = i + 1; j < next; j++) sb.Append(s[j]);
                i = next;
                continue;
            }

            // forward means this letter links to the one before it; backward means it links to the
            // one after. A beh between two behs takes its medial form. An alef after a beh takes
            // its final form, because alef has no initial form.
            var forward  = join && f[1] != '\0';
            var backward = next >= 0 && JoinsBackward(s[next]) && f[2] != '\0';

            var shaped = forward && backward && f[3] != '\0'
                ? f[3]
                : forward
                    ? f[1]
                    : backward ? f[2] : f[0];

            sb.Append(shaped);
        }

        return sb.ToString();
    }

    /// <summary>
    /// A letter with an initial form links to the letter after it, and one with a final form links
    /// to the letter before. Hamza has neither.
    /// </summary>
    private static bool JoinsForward(char c) => Forms.TryGetValue(c, out var f) && f[2] != '\0';
    private static bool JoinsBackward(char c) => Forms.TryGetValue(c, out var f) && f[1] != '\0';

    // Harakat and other marks that joining looks through.
    private static bool IsTransparent(char c) =>
        (c >= '\u064b' && c <= '\u065f') || c == '\u0670';

    /// <summary>
    /// Returns -1 at either end of the string. Spaces and newlines are ordinary neighbours that
    /// join neither way, so they end a word's joining.
    /// </summary>
    private static int Neighbour(string s, bool[] tag, int i, int step)
    {
        for (var j = i + step; j >= 0 && j < s.Length; j += step)
        {
            if (!tag[j] && !IsTransparent(s[j])) return j;
        }

        return -1;
    }

    private static bool OnlyTransparentBetween(string s, bool[] tag, int a, int b)
    {
        for (var i = a + 1; i < b; i++)
        {
            if (!tag[i] && !IsTransparent(s[i])) return false;
        }

        return true;
    }

    // Each run of Latin letters and numbers is reversed in place, so that the
    // reversal of the whole line puts it back in reading order. Everything
    // else has its brackets mirrored.
    private static string FixDirection(string s, bool[] tag)
    {
        var chars = s.ToCharArray();

        // A run starts at a Latin letter or digit. It stretches over spaces and punctuation up to
        // the last run character before an Arabic letter, a tag or a newline. "HP 50%" becomes
        // "%05 PH", and the line reversal turns it back.
        for (var i = 0; i < chars.Length;)
        {
            if (tag[i])
            {
                i++;
                continue;
            }

            if (IsRunChar(chars, i))
            {
                var last = i;
                for (var j = i + 1; j < chars.Length && !tag[j] && !IsRtl(chars[j]) && chars[j] != '\n'; j++)
                {
                    if (IsRunChar(chars, j)) last = j;
                }

                Array.Reverse(chars, i, last - i + 1);
                i = last + 1;
                continue;
            }

            // Brackets inside a run are reversed twice and keep their shape, so only those outside
            // a run are mirrored.
            chars[i] = Mirror(chars[i]);
            i++;
        }

        return new string(chars);
    }

    private static bool IsNumberAffix(char c) => c is '%' or '+' or '-' or '\u066a';

    /// <summary>A number sign belongs to a run only when it stands next to a digit.</summary>
    private static bool IsRunChar(char[] chars, int i)
    {
        var c = chars[i];
        if (IsLtrStrong(c) || IsDigit(c)) return true;
        if (!IsNumberAffix(c)) return false;

        return (i > 0 && IsDigit(chars[i - 1])) ||
               (i + 1 < chars.Length && IsDigit(chars[i + 1]));
    }

    /// <summary>
    /// Right-to-left code points, taken from the script blocks themselves. Arabic-Indic digits and
    /// their percent and separator signs (U+0660 to U+066C, U+06F0 to U+06F9) are left to right.
    /// </summary>
    private static bool IsRtl(char c) =>
        c is >= '\u0600' and < '\u0660' or > '\u066c' and < '\u06f0' or > '\u06f9' and <= '\u06ff' or >= '\ufe70' and <= '\ufeff';

    /// <summary>Western and Arabic-Indic digits.</summary>
    private static bool IsDigit(char c) => c is >= '0' and <= '9' or >= '\u0660' and <= '\u0669' or >= '\u06f0' and <= '\u06f9';

    /// <summary>ASCII and the Western extended blocks, which are all left-to-right strong.</summary>
    private static bool IsLtrStrong(char c) =>
        c is >= '0' and <= '9' or >= 'A' and <= 'Z' or >= 'a' and <= 'z' || c >= '\u00c0' && c <= '\u024f';

    /// <summary>After a reversal a bracket should read the way it was written, not the way it now points.</summary>
    private static char Mirror(char c) => c switch
    {
        '(' => ')', ')' => '(',
        '[' => ']', ']' => '[',
        '{' => '}', '}' => '{',
        '«' => '»', '»' => '«',
        _   => c,
    };

    /// <summary>Which characters belong to a rich text tag, counted as starting at its '&lt;'.</summary>
    private static bool[] MarkTags(string s)
    {
        // A '<' opens a tag only before an ASCII letter, '/' or '#', with a '>' within 80
        // characters and no other '<' in between, so "a < b" stays text. Joining and direction
        // fixing skip marked characters.
        var tag = new bool[s.Length];
        for (var i = 0; i < s.Length; i++)
        {
            if (s[i] != '<' || i + 1 >= s.Length) continue;

            var first = s[i + 1];
            if (!(char.IsLetter(first) && first < 128 || first == '/' || first == '#')) continue;

            var close = s.IndexOf('>', i + 1);
            if (close < 0 || close - i > 80 || s.IndexOf('<', i + 1, close - i - 1) >= 0) continue;

            for (var j = i; j <= close; j++) tag[j] = true;
            i = close;
        }
        return tag;
    }

    private static readonly Dictionary<(string, int, int, int), string> Cache = new();

    // The four forms in Presentation Forms-B order: isolated, final, initial,
    // medial. Letters that only join to the right have no initial or medial form.
    private static readonly Dictionary<char, char[]> Forms = new()
    {
        ['\u0621'] = new[] { '\ufe80', '\0',   '\0',   '\0'   },
        ['\u0622'] = new[] { '\ufe81', '\ufe82', '\0', '\0'   },
        ['\u0623'] = new[] { '\ufe83', '\ufe84', '\0', '\0'   },
        ['\u0624'] = new[] { '\ufe85', '\ufe86', '\0', '\0'   },
        ['\u0625'] = new[] { '\ufe87', '\ufe88', '\0', '\0'   },
        ['\u0626'] = new[] { '\ufe89', '\ufe8a', '\ufe8b', '\ufe8c' },
        ['\u0627'] = new[] { '\ufe8d', '\ufe8e', '\0',   '\0'   },
        ['\u0628'] = new[] { '\ufe8f', '\ufe90', '\ufe91', '\ufe92' },
        ['\u0629'] = new[] { '\ufe93', '\ufe94', '\0',   '\0'   },
        ['\u062a'] = new[] { '\ufe95', '\ufe96', '\ufe97', '\ufe98' },
        ['\u062b'] = new[] { '\ufe99', '\ufe9a', '\ufe9b', '\ufe9c' },
        ['\u062c'] = new[] { '\ufe9d', '\ufe9e', '\ufe9f', '\ufea0' },
        ['\u062d'] = new[] { '\ufea1', '\ufea2', '\ufea3', '\ufea4' },
        ['\u062e'] = new[] { '\ufea5', '\ufea6', '\ufea7', '\ufea8' },
        ['\u062f'] = new[] { '\ufea9', '\ufeaa', '\0',   '\0'   },
        ['\u0630'] = new[] { '\ufeab', '\ufeac', '\0',   '\0'   },
        ['\u0631'] = new[] { '\ufead', '\ufeae', '\0',   '\0'   },
        ['\u0632'] = new[] { '\ufeaf', '\ufeb0', '\0',   '\0'   },
        ['\u0633'] = new[] { '\ufeb1', '\ufeb2', '\ufeb3', '\ufeb4' },
        ['\u0634'] = new[] { '\ufeb5', '\ufeb6', '\ufeb7', '\ufeb8' },
        ['\u0635'] = new[] { '\ufeb9', '\ufeba', '\ufebb', '\ufebc' },
        ['\u0636'] = new[] { '\ufebd', '\ufebe', '\ufebf', '\ufec0' },
        ['\u0637'] = new[] { '\ufec1', '\ufec2', '\ufec3', '\ufec4' },
        ['\u0638'] = new[] { '\ufec5', '\ufec6', '\ufec7', '\ufec8' },
        ['\u0639'] = new[] { '\ufec9', '\ufeca', '\ufecb', '\ufecc' },
        ['\u063a'] = new[] { '\ufecd', '\ufece', '\ufecf', '\ufed0' },
        ['\u0640'] = new[] { '\u0640', '\u0640', '\u0640', '\u0640' },
        ['\u0641'] = new[] { '\ufed1', '\ufed2', '\ufed3', '\ufed4' },
        ['\u0642'] = new[] { '\ufed5', '\ufed6', '\ufed7', '\ufed8' },
        ['\u0643'] = new[] { '\ufed9', '\ufeda', '\ufedb', '\ufedc' },
        ['\u0644'] = new[] { '\ufedd', '\ufede', '\ufedf', '\ufee0' },
        ['\u0645'] = new[] { '\ufee1', '\ufee2', '\ufee3', '\ufee4' },
        ['\u0646'] = new[] { '\ufee5', '\ufee6', '\ufee7', '\ufee8' },
        ['\u0647'] = new[] { '\ufee9', '\ufeea', '\ufeeb', '\ufeec' },
        ['\u0648'] = new[] { '\ufeed', '\ufeee', '\0',   '\0'   },
        ['\u0649'] = new[] { '\ufeef', '\ufef0', '\0',   '\0'   },
        ['\u064a'] = new[] { '\ufef1', '\ufef2', '\ufef3', '\ufef4' },
    };

    /// <summary>
    /// Keyed by the alef that follows lam; only isolated and final forms exist.
    /// </summary>
    private static readonly Dictionary<char, (char alone, char final)> LamAlef = new()
    {
        ['\u0622'] = ('\ufef5', '\ufef6'),
        ['\u0623'] = ('\ufef7', '\ufef8'),
        ['\u0625'] = ('\ufef9', '\ufefa'),
        ['\u0627'] = ('\ufefb', '\ufefc'),
    };
}
