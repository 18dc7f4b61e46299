namespace TalveLor.Core;

// 글을 화면에 놓는 자리에서 한 번만 만진다.
//
// 무엇을 하는가
//   · 범위가 있게 줄을 바꾼다 — 문장이 끝난 뒤에 ". " 으로 이었던 것을 끊는다. 다만 수치·대문자 약어 중간은 그대로 둔다.
//   · 띄어쓰기로 감싼 줄표(—) 앞에서 끊는다.
//   · 나머지 글자 사이에는 보이지 않는 이음자(WJ)를 채워 넣는다.
public static class ProseText
{
    // 줄바꿈을 막는 이음자(WJ)
    public const char Joiner = '\u2060';

    // lines — 문장이 끝난 뒤의 ". " 를 새줄로 바꾼다
    public static string Shape(string? text, bool lines)
    {
        if (text is null) return "";
        // Removing existing joiners first keeps a second Shape call from stacking them.
        var t = Plain(text);                // 이미 있던 것을 걷어 내고 시작한다
        // CRLF is replaced before a lone CR; the other order would turn each CRLF into two line
        // breaks.
        t = t.Replace("\r\n", "\n").Replace("\r", "\n");
        // Runs before Join so the inserted newlines count as whitespace and get no joiner beside
        // them.
        if (lines) t = SplitSentences(t);
        t = Join(t);
        return t;
    }

    public static string Plain(string? text)
    {
        if (text is null) return "";
        // 이음자는 보이지 않는 글이지만 '글자' 라 세는 칸의 수를 늘린다. 그래서 비교·검사에 앞서 돌려놓는다.
        return text.Replace("\u2060", "");
    }

    // 끊는 자리 — 한글 뒤 문장부호 다음의 띄어쓰기, 그리고 띄어쓰기로 감싼 줄표(U+2014).
    // ". " 하나를 전부 새줄로 바꾸면 T0.1 같은 숫자·이름이 둘로 갈려 읽히지 않는다.
    static string SplitSentences(string s)
    {
        // Closers never push depth below zero, so a stray ")" cannot block later breaks.
        int depth = 0;                      // 괄호 안에 있으면 끊지 않는다
        var b = new System.Text.StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            switch (c)
            {
                case '(': case '[': case '「': case '『': case '\u201c': depth++; break;
                case ')': case ']': case '」': case '』': case '\u201d': if (depth > 0) depth--; break;
            }
            if (depth > 0) { b.Append(c); continue; }

            // 가운뎃점(U+00B7)·쉼표에는 손대지 않는다
            if ((c == '.' || c == '?' || c == '!') && i >= 1 && i + 1 < s.Length && i + 2 < s.Length)
            {
                // Only a period, ? or ! after a Hangul syllable, then one space, then text,
                // becomes a break. The space is consumed, so "가. 나" becomes "가.\n나". The character
                // two places ahead must exist, so the next-to-last character never splits.
                char prev = s[i - 1], next = s[i + 1], after = s[i + 2];
                // 한글 뒤의 온점은 문장이 끊긴 것이다("가. ").
                // 숫자 뒤 · 대문자 약어 뒤의 온점은 그 가운데에 있는 것이다. 그대로 둔다.
                if (prev >= '\uAC00' && prev <= '\uD7A3' && next == ' ' && !char.IsWhiteSpace(after))
                {
                    b.Append(c); b.Append('\n'); i += 1; continue;
                }
            }

            // 띄어쓰기로 감싼 줄표 뒤에 글이 오면 끊는다 — '다' 로 끝난 문장이면 온점을 붙인다
            if (i + 2 < s.Length && i + 3 < s.Length && i >= 1
                && s[i] == ' ' && s[i + 1] == '\u2014' && s[i + 2] == ' ')
            {
                // The space, dash and space are all replaced by one newline, so "했다 — 그" becomes
                // "했다.\n그".
                char next = s[i + 3];
                char last = s[i - 1];
                if (!char.IsWhiteSpace(next))
                {
                    b.Append(last == '다' ? ".\n" : "\n");
                    i += 2; continue;
                }
            }

            b.Append(c);
        }
        return b.ToString();
    }

    // 글자 사이마다 이음자(U+2060)를 넣는다
    static string Join(string s)
    {
        var b = new System.Text.StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            char c = s[i];
            b.Append(c);
            // No joiner is added after the last character.
            if (i == s.Length - 1) continue;
            char next = s[i + 1];
            // Spaces stay the only break points: "가나 다" gets one joiner, between 가 and 나.
            if (char.IsWhiteSpace(c) || char.IsWhiteSpace(next)) continue;   // 띄어쓰기에는 넣지 않는다
            // A joiner inside a surrogate pair, before a combining mark or variation selector, or
            // beside a ZWJ would split one visible character.
            if (char.IsHighSurrogate(c) && char.IsLowSurrogate(next)) continue; // 대리 쌍은 가른 곳에 넣지 않는다
            var cat = char.GetUnicodeCategory(next);
            if (cat == System.Globalization.UnicodeCategory.NonSpacingMark
                || cat == System.Globalization.UnicodeCategory.SpacingCombiningMark
                || cat == System.Globalization.UnicodeCategory.EnclosingMark) continue; // 결합 문자 앞에는 넣지 않는다
            if (next >= 0xFE00 && next <= 0xFE0F) continue;              // 이체 선택자(U+FE00~U+FE0F) 앞에는 넣지 않는다
            if (c == '\u200d' || next == '\u200d') continue;             // 폭 없는 결합자(ZWJ U+200D) 곁에는 넣지 않는다
            b.Append(Joiner);
        }
        return b.ToString();
    }
}
