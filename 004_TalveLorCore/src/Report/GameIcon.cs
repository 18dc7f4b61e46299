/*
 * Maps a free-form genre string to one of eight buckets and returns a small inline SVG icon for
 * that bucket. The genre text itself never enters the markup; only fixed fragments do.
 */
using System;

namespace TalveLor.Core.Report;

public static class GameIcon
{
    /// <summary>장르(한글·영문 섞임) 문자열을 보고 8개 버킷 중 하나로 묶는다.</summary>
    internal static string BucketOf(string genre)
    {
        // Null becomes empty, and lowercasing with the invariant culture lets the English keywords
        // match regardless of case.
        string g = (genre ?? "").Trim().ToLowerInvariant();

        if (g.Length == 0) return "unknown";

        // Checks run in order and the first substring match wins. "Action RPG" yields rpg, and
        // "sim racing" yields sports because sports is tested before sim.
        if (g.Contains("rpg") || g.Contains("역할")) return "rpg";
        if (g.Contains("fps") || g.Contains("shooter") || g.Contains("battle royale")
            || g.Contains("슈팅") || g.Contains("배틀")) return "shooter";
        if (g.Contains("aos") || g.Contains("moba")) return "moba";
        if (g.Contains("sport") || g.Contains("racing") || g.Contains("스포츠") || g.Contains("레이싱")) return "sports";
        if (g.Contains("strategy") || g.Contains("rts") || g.Contains("전략")) return "strategy";
        if (g.Contains("sim") || g.Contains("시뮬")) return "sim";
        if (g.Contains("action") || g.Contains("adventure") || g.Contains("액션")) return "action";

        return "unknown";
    }

    public static string Svg(string genre)
    {
        // Any bucket without its own arm, including unknown, gets the default icon.
        string inner = BucketOf(genre) switch
        {
            "shooter"  => "<circle cx='8' cy='8' r='5.2'/><path d='M8 .8v2.6M8 12.6v2.6M.8 8h2.6M12.6 8h2.6'/>",
            "rpg"      => "<path d='M12.8 3.2 6.4 9.6M14.4 1.6l-2.4.6-.6 2.4'/><path d='m3.4 12.6 3-3M2 15l2.2-.6.6-2.2-2.2.6z'/>",
            "moba"     => "<path d='M2.4 8h3.2M10.4 8h3.2'/><circle cx='8' cy='8' r='1.8'/><path d='M2.4 4.4v7.2M13.6 4.4v7.2'/>",
            "sports"   => "<path d='M3.2 14.4V2.4'/><path d='M3.2 3.2h9.6v6.4H3.2z'/><path d='M3.2 3.2h4.8v3.2H3.2zM8 6.4h4.8v3.2H8z' fill='currentColor'/>",
            "strategy" => "<path d='M2 2h12v12H2z'/><path d='M6 2v12M10 2v12M2 6h12M2 10h12'/>",
            "sim"      => "<circle cx='8' cy='8' r='6'/><path d='M8 8l3.2-2.4'/><path d='M8 2v1.6'/>",
            "action"   => "<path d='M9.2 1.6 3.6 9.2h3.6l-.8 5.2 5.6-7.6H8.4z'/>",
            _          => "<path d='M4.8 5.6h6.4a3.2 3.2 0 0 1 3.2 3.2v1.6a2 2 0 0 1-3.5 1.3l-1-1.1H6.1l-1 1.1a2 2 0 0 1-3.5-1.3V8.8a3.2 3.2 0 0 1 3.2-3.2z'/><path d='M5.6 8.4v1.6M4.8 9.2h1.6'/>",
        };

        // Stroke uses currentColor, so the icon takes the surrounding text color. The 16-unit
        // viewBox is drawn at 14 pixels and hidden from assistive technology.
        return $"<svg class=\"gi\" viewBox=\"0 0 16 16\" width=\"14\" height=\"14\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.3\" stroke-linecap=\"round\" stroke-linejoin=\"round\" aria-hidden=\"true\">{inner}</svg>";
    }
}
