using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace QuestTracker;

// IMGUI can't shape or order Arabic. Before text is drawn we turn it into joined Arabic glyphs
// and put it in visual order, because Arabic mixed with English/numbers would otherwise read badly.
// Only strings that actually contain Arabic letters are touched; English panels are never changed.
static class Rtl
{
    /// <summary>
    /// Detects only the basic Arabic letter block; presentation forms and marks alone do not count,
    /// so already-shaped text returns false.
    /// </summary>
    public static bool HasArabic(string s) => NeedsShaping(s);

    // Turn a line into the form IMGUI can draw correctly:
    //  - pre-wrap Arabic words into lines (IMGUI then keeps each pre-shaped line intact)
    //  - shape each line (joined Arabic glyphs) and put it in visual order (first character is the
    //    rightmost one on screen)
    //  - rich text tags stay where they are
    static readonly Dictionary<(string, int, int, int), string> Cache = new();

    /// <summary>
    /// Results are cached per text, wrap width, font size and font style, because CalcSize
    /// measuring runs every time a line is wrapped.
    /// </summary>
    public static string Visual(string text, GUIStyle style, float width)
    {
        if (!HasArabic(text)) return text;
        // A width of 1 or less counts as "no width", so only explicit newlines split the text.
        bool wrap = style.wordWrap && width > 1f;
        // Width is truncated to whole pixels in the key, so 300.2 and 300.9 share one cached
        // result; without wrapping the width is ignored entirely.
        var key = (text, wrap ? (int)width : 0, style.fontSize, (int)style.fontStyle);
        if (Cache.TryGetValue(key, out string cached)) return cached;

        string shaped = Shape(text);
        var lines = new List<string>();
        if (!wrap)
        {
            lines.AddRange(shaped.Split('\n'));
        }
        else
        {
            // measure without wrapping so each trial line is sized as one line
            var noWrap = new GUIStyle(style) { wordWrap = false };
            foreach (var physLine in shaped.Split('\n'))
            {
                var words = physLine.Split(' ');
                var current = new StringBuilder();
                foreach (var w in words)
                {
                    string trial = current.Length == 0 ? w : current + " " + w;
                    // The first word on a line is always kept even if it is wider than the limit,
                    // so an overlong word stays whole.
                    if (current.Length > 0 && noWrap.CalcSize(new GUIContent(Reverse(trial))).x > width)
                    {
                        lines.Add(current.ToString());
                        current.Clear().Append(w);
                    }
                    else current.Clear().Append(trial);
                }
                // An empty physical line still adds an empty entry, so blank lines survive as
                // blank lines.
                lines.Add(current.ToString());
            }
        }

        var sb = new StringBuilder();
        for (int l = 0; l < lines.Count; l++)
        {
            if (l > 0) sb.Append('\n');
            sb.Append(Reverse(lines[l]));
        }
        // The cache is emptied in one go once it holds more than 2048 entries, which puts a hard
        // limit on memory.
        if (Cache.Count > 2048) Cache.Clear();
        return Cache[key] = sb.ToString();
    }

    // reverse visual order without crossing rich-text tags, and flip directional tag names
    static string Reverse(string s)
    {
        var items = new List<string>();
        var tag = MarkTags(s);
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] == '<')
            {
                int end = s.IndexOf('>', i + 1);
                // A '<' that MarkTags does not take for a tag is treated as a plain character, so a
                // stray '<' cannot swallow the rest of the line.
                if (tag[i])
                {
                    items.Add(s.Substring(i, end - i + 1));
                    i = end;
                    continue;
                }
            }
            items.Add(s[i].ToString());
        }
        // Tags move as whole units, so reversing "<b>ab</b>" gives "</b>ba<b>"; the tags are
        // swapped again below so they still open before they close.
        items.Reverse();
        var sb = new StringBuilder(s.Length);
        foreach (var it in items) sb.Append(it.Length > 1 && it.StartsWith("<") ? FlipTag(it) : it);
        return sb.ToString();
    }

    static string FlipTag(string tag)
    {
        bool close = tag.StartsWith("</");
        int start = close ? 2 : 1;
        int nameEnd = tag.IndexOfAny(new[] { '=', ' ', '>' }, start);
        string name = tag.Substring(start, nameEnd - start);
        // Tags other than b and i (color, size and so on) are dropped, because their attribute
        // syntax cannot be flipped safely.
        if (name != "b" && name != "i") return "";             // other tags are dropped in reverse
        return close ? "<" + name + ">" : "</" + name + ">";
    }

    public static bool NeedsShaping(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (char c in s)
            if (c >= 0x0621 && c <= 0x064A) return true;
        return false;
    }

    // ---------------- Arabic shaping + visual order ----------------

    const char Lam = 'ل';

    static readonly Dictionary<char, char[]> Forms = new()
    {
        ['ء'] = new[] { 'ﺀ', '\0', '\0', '\0' }, ['آ'] = new[] { 'ﺁ', 'ﺂ', '\0', '\0' },
        ['أ'] = new[] { 'ﺃ', 'ﺄ', '\0', '\0' }, ['ؤ'] = new[] { 'ﺅ', 'ﺆ', '\0', '\0' },
        ['إ'] = new[] { 'ﺇ', 'ﺈ', '\0', '\0' }, ['ئ'] = new[] { 'ﺉ', 'ﺊ', 'ﺋ', 'ﺌ' },
        ['ا'] = new[] { 'ﺍ', 'ﺎ', '\0', '\0' }, ['ب'] = new[] { 'ﺏ', 'ﺐ', 'ﺑ', 'ﺒ' },
        ['ة'] = new[] { 'ﺓ', 'ﺔ', '\0', '\0' }, ['ت'] = new[] { 'ﺕ', 'ﺖ', 'ﺗ', 'ﺘ' },
        ['ث'] = new[] { 'ﺙ', 'ﺚ', 'ﺛ', 'ﺜ' }, ['ج'] = new[] { 'ﺝ', 'ﺞ', 'ﺟ', 'ﺠ' },
        ['ح'] = new[] { 'ﺡ', 'ﺢ', 'ﺣ', 'ﺤ' }, ['خ'] = new[] { 'ﺥ', 'ﺦ', 'ﺧ', 'ﺨ' },
        ['د'] = new[] { 'ﺩ', 'ﺪ', '\0', '\0' }, ['ذ'] = new[] { 'ﺫ', 'ﺬ', '\0', '\0' },
        ['ر'] = new[] { 'ﺭ', 'ﺮ', '\0', '\0' }, ['ز'] = new[] { 'ﺯ', 'ﺰ', '\0', '\0' },
        ['س'] = new[] { 'ﺱ', 'ﺲ', 'ﺳ', 'ﺴ' }, ['ش'] = new[] { 'ﺵ', 'ﺶ', 'ﺷ', 'ﺸ' },
        ['ص'] = new[] { 'ﺹ', 'ﺺ', 'ﺻ', 'ﺼ' }, ['ض'] = new[] { 'ﺽ', 'ﺾ', 'ﺿ', 'ﻀ' },
        ['ط'] = new[] { 'ﻁ', 'ﻂ', 'ﻃ', 'ﻄ' }, ['ظ'] = new[] { 'ﻅ', 'ﻆ', 'ﻇ', 'ﻈ' },
        ['ع'] = new[] { 'ﻉ', 'ﻊ', 'ﻋ', 'ﻌ' }, ['غ'] = new[] { 'ﻍ', 'ﻎ', 'ﻏ', 'ﻐ' },
        ['ـ'] = new[] { 'ـ', 'ـ', 'ـ', 'ـ' }, ['ف'] = new[] { 'ﻑ', 'ﻒ', 'ﻓ', 'ﻔ' },
        ['ق'] = new[] { 'ﻕ', 'ﻖ', 'ﻗ', 'ﻘ' }, ['ك'] = new[] { 'ﻙ', 'ﻚ', 'ﻛ', 'ﻜ' },
        ['ل'] = new[] { 'ﻝ', 'ﻞ', 'ﻟ', 'ﻠ' }, ['م'] = new[] { 'ﻡ', 'ﻢ', 'ﻣ', 'ﻤ' },
        ['ن'] = new[] { 'ﻥ', 'ﻦ', 'ﻧ', 'ﻨ' }, ['ه'] = new[] { 'ﻩ', 'ﻪ', 'ﻫ', 'ﻬ' },
        ['و'] = new[] { 'ﻭ', 'ﻮ', '\0', '\0' }, ['ى'] = new[] { 'ﻯ', 'ﻰ', '\0', '\0' },
        ['ي'] = new[] { 'ﻱ', 'ﻲ', 'ﻳ', 'ﻴ' },
    };

    static readonly Dictionary<char, (char Isolated, char Final)> LamAlef = new()
    {
        ['ا'] = ('ﻻ', 'ﻼ'), ['أ'] = ('ﻷ', 'ﻸ'), ['إ'] = ('ﻹ', 'ﻺ'), ['آ'] = ('ﻵ', 'ﻶ'),
    };

    public static bool ContainsArabic(string s)
    {
        if (string.IsNullOrEmpty(s)) return false;
        foreach (char c in s)
            if ((c >= 0x0600 && c <= 0x06FF) || (c >= 0xFE70 && c <= 0xFEFF)) return true;
        return false;
    }

    public static string Shape(string s)
    {
        // keep rich-text tags intact and out of the shaping
        var tag = MarkTags(s);
        // The tag mask has to be rebuilt on the joined string; lam-alef ligatures make it shorter,
        // so the old positions would no longer line up.
        string joined = JoinLetters(s, tag);
        return FixDirection(joined, MarkTags(joined));
    }

    // letters join to the nearest neighbour that is neither tag text nor a transparent mark;
    // around a transparent mark or a tag we look past it
    static string JoinLetters(string s, bool[] tag)
    {
        var sb = new StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            if (tag[i] || !Forms.TryGetValue(c, out var f)) { sb.Append(c); continue; }

            int prev = Neighbour(s, tag, i, -1);          // closer to the reading start
            int next = Neighbour(s, tag, i, +1);          // closer to the reading end
            // A neighbour that only has isolated and final forms, such as alef or dal, cannot
            // connect to the letter that follows it.
            bool canJoinPrev = prev >= 0 && JoinsForward(s[prev]);

            // laam followed by alef: one ligature occupies both positions
            if (c == Lam && next >= 0 && LamAlef.TryGetValue(s[next], out var la) &&
                OnlyTransparentBetween(s, tag, i, next))
            {
                sb.Append(canJoinPrev ? la.Final : la.Isolated);
                // Harakat between the lam and the alef are kept after the ligature.
                for (int k = i + 1; k < next; k++) sb.Append(s[k]);
                i = next;
                continue;
            }

            bool canJoinNext = next >= 0 && JoinsBackward(s[next]);
            bool A = canJoinPrev && f[1] != '\0';
            bool B = canJoinNext && f[2] != '\0';
            // If a letter has no medial form, A wins over B, so a two-form letter between two
            // joiners takes its final form.
            char result = (A && B && f[3] != '\0') ? f[3] : A ? f[1] : B ? f[2] : f[0];
            sb.Append(result);
        }
        return sb.ToString();
    }

    static bool JoinsForward(char c) => Forms.TryGetValue(c, out var f) && f[2] != '\0';
    static bool JoinsBackward(char c) => Forms.TryGetValue(c, out var f) && f[1] != '\0';
    /// <summary>
    /// Harakat, some extended marks and the superscript alef are treated as transparent for
    /// joining, so a vowel mark does not break a connection.
    /// </summary>
    static bool IsTransparent(char c) => (c >= 0x064B && c <= 0x065F) || c == 'ٰ';

    static int Neighbour(string s, bool[] tag, int i, int step)
    {
        for (int k = i + step; k >= 0 && k < s.Length; k += step)
        {
            if (!tag[k] && !IsTransparent(s[k])) return k;
        }
        return -1;
    }

    static bool OnlyTransparentBetween(string s, bool[] tag, int a, int b)
    {
        for (int k = a + 1; k < b; k++)
            if (!tag[k] && !IsTransparent(s[k])) return false;
        return true;
    }

    // Rearrange into visual order: runs of LTR letters and numbers (with % + - next to digits)
    // are reversed so they read correctly after the whole line is reversed; other characters
    // keep their place and bracket pairs are mirrored.
    static string FixDirection(string s, bool[] tag)
    {
        var chars = s.ToCharArray();
        int i = 0;
        while (i < chars.Length)
        {
            if (tag[i]) { i++; continue; }
            if (IsRunChar(chars, i))
            {
                int end = i;
                // The run continues across neutral characters such as spaces, but only up to the
                // last strong or affix character, so spaces around the run stay outside the
                // reversal.
                for (int k = i + 1; k < chars.Length && !tag[k] && !IsRtl(chars[k]) && chars[k] != '\n'; k++)
                    if (IsRunChar(chars, k)) end = k;     // don't keep trailing spaces/symbols
                // Reversing here cancels the later whole-line reversal, so "12" ends up reading
                // "12" again.
                System.Array.Reverse(chars, i, end - i + 1);
                i = end + 1;
                continue;
            }
            // Brackets are mirrored only outside LTR runs; inside a run they are reversed twice
            // and stay as written.
            chars[i] = Mirror(chars[i]);
            i++;
        }
        return new string(chars);
    }

    static bool IsNumberAffix(char c) => c == '%' || c == '+' || c == '-' || c == '٪';

    static bool IsRunChar(char[] chars, int i)
    {
        char c = chars[i];
        if (IsLtrStrong(c) || IsDigit(c)) return true;
        // % + - only group with numbers ("+5%"); next to Arabic words they're punctuation
        if (!IsNumberAffix(c)) return false;
        bool hasDigitBefore = i > 0 && IsDigit(chars[i - 1]);
        bool hasDigitAfter = i + 1 < chars.Length && IsDigit(chars[i + 1]);
        return hasDigitBefore || hasDigitAfter;
    }

    // Arabic-Indic digits with their percent and separator signs (0x0660-0x066C, 0x06F0-0x06F9)
    // are numbers, laid out left to right.
    static bool IsRtl(char c) =>
        (c >= 0x0600 && c < 0x0660) || (c > 0x066C && c < 0x06F0) || (c > 0x06F9 && c <= 0x06FF) || (c >= 0xFE70 && c <= 0xFEFF);
    static bool IsDigit(char c) => (c >= '0' && c <= '9') || (c >= 0x0660 && c <= 0x0669) || (c >= 0x06F0 && c <= 0x06F9);
    static bool IsLtrStrong(char c) =>
        (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= 0x00C0 && c <= 0x024F);

    static char Mirror(char c) => c switch
    {
        '(' => ')', ')' => '(', '[' => ']', ']' => '[', '{' => '}', '}' => '{',
        '«' => '»', '»' => '«', _ => c,
    };

    // rich text mode: real tags (start with a letter, '/' or '#', no nested '<') are markup and verbatim.
    // A '<' that does not start a tag is literal text and gets reordered like normal text
    static bool[] MarkTags(string s)
    {
        var tag = new bool[s.Length];
        for (int i = 0; i < s.Length; i++)
        {
            if (s[i] != '<' || i + 1 >= s.Length) continue;
            char n = s[i + 1];
            // Only an ASCII letter, '/' or '#' right after '<' starts a tag, so "<5" or "<ع" stays
            // as text.
            if (!(char.IsLetter(n) && n < 128) && n != '/' && n != '#') continue;
            int gt = s.IndexOf('>', i + 1);
            // A second '<' before the '>' means the first one was literal, so the tag mask starts
            // again from the inner '<'.
            if (gt < 0 || gt - i > 80 || s.IndexOf('<', i + 1, gt - i - 1) >= 0) continue;
            for (int k = i; k <= gt; k++) tag[k] = true;
            i = gt;
        }
        return tag;
    }
}
