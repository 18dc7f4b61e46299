using System.Net;
using System.Text.RegularExpressions;

namespace TalveLor.Core;

/// <summary>
/// 측정 라이브러리가 만든 문구에서 HTML 태그를 걷어내 평문으로 만든다.
/// </summary>
public static class LogText
{
    /// <summary>실제 태그만 잡는다. <c>10 &lt; 20</c>이나 <c>15°C &gt; x</c> 같은 수치 비교의 <c>&lt;</c>는
    /// 태그가 아니므로 그대로 둔다.</summary>
    private static readonly Regex TagRegex = new(
        "</?([A-Za-z][A-Za-z0-9]*)(?:\\s[^<>]*)?/?>", RegexOptions.Compiled);

    /// <summary>태그를 벗기고 엔티티를 푼다. <c>br</c>은 공백 하나로, 나머지 태그는 <b>통째로</b> 없앤다.
    /// <c>&lt;</c>가 없거나 지운 태그가 없으면 문구를 그대로 돌려준다.</summary>
    public static string Plain(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        // Text without any '<' is returned unchanged, so entities in it are not decoded either.
        if (!s.Contains('<')) return s;
        bool removed = false;
        string rx = TagRegex.Replace(s, m =>
        {
            // The flag decides whether to decode; without a real tag the input is returned as-is,
            // entities intact.
            removed = true;
            // Tag names compare case-insensitively, so BR and Br also become a space.
            return string.Equals(m.Groups[1].Value, "br", StringComparison.OrdinalIgnoreCase) ? " " : "";
        });
        // Decoding happens after tag removal, so an encoded &lt;b&gt; survives as literal text
        // rather than being stripped.
        return removed ? WebUtility.HtmlDecode(rx) : s;
    }
}
