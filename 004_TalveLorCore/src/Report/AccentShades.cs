/*
 * Derives two colors from a #RRGGBB accent: a pale background tone, and a darker text tone that
 * stays readable on white and on that pale tone. It also computes WCAG relative luminance and
 * contrast ratio. Ink calls Soft first, then darkens the accent step by step, checking each
 * candidate with Contrast. Contrast parses through ParseHex and measures through Luminance and
 * ChannelLuminance. Malformed input gives null from Ink and Soft, and 0 from Contrast.
 */
namespace TalveLor.Core.Report;

/// <summary>
/// WCAG 대비비 계산 + 사용자 액센트 hex로부터 본문 잉크/연한 톤을 도출하는
/// 유틸. PV-5.
/// </summary>
public static class AccentShades
{
    /// <summary>#RRGGBB 액센트의 본문 잉크 톤. 액센트를 2%씩 어둡게 해 흰색과 연한 톤 모두에 4.6:1 이상인 첫 색.</summary>
    public static string Ink(string hex)
    {
        // Only checks the shape of '#' plus six characters; ParseHex later rejects any character
        // that is not a hex digit.
        if (hex == null || hex.Length != 7 || hex[0] != '#') return null;
        byte[] rgb = ParseHex(hex);
        if (rgb == null) return null;
        byte r = rgb[0], g = rgb[1], b = rgb[2];
        // The darkened ink must also pass against this pale tone, so the tone is computed once
        // before the loop.
        string soft = Soft(hex);
        if (soft == null) return null;
        // Step 0 tests the accent itself, and the factor grows in 0.02 steps up to 0.98. For
        // example, r=128 at step 10 gives 128*0.8=102.4, which rounds to 102 (0x66). If even the
        // 2% version fails, the method returns null.
        for (int step = 0; step <= 49; step++)
        {
            double factor = step * 0.02;
            byte nr = (byte)ClampRound(r * (1 - factor));
            byte ng = (byte)ClampRound(g * (1 - factor));
            byte nb = (byte)ClampRound(b * (1 - factor));
            string ink = $"#{nr:X2}{ng:X2}{nb:X2}";
            if (Contrast(ink, "#FFFFFF") >= 4.6 && Contrast(ink, soft) >= 4.6) return ink;
        }
        return null;
    }

    /// <summary>액센트와 같은 색조의 연한 배경색. r/g/b 각각을 액센트 12%, 흰색 88%로 혼합.</summary>
    public static string Soft(string hex)
    {
        if (hex == null || hex.Length != 7 || hex[0] != '#') return null;
        byte[] rgb = ParseHex(hex);
        if (rgb == null) return null;
        byte r = rgb[0], g = rgb[1], b = rgb[2];
        // Blends the channel toward 255. r=0 gives 255-30.6=224.4, which rounds to 224; r=255
        // stays 255.
        byte sr = (byte)ClampRound(255 - (255 - r) * 0.12);
        byte sg = (byte)ClampRound(255 - (255 - g) * 0.12);
        byte sb = (byte)ClampRound(255 - (255 - b) * 0.12);
        return $"#{sr:X2}{sg:X2}{sb:X2}";
    }

    /// <summary>sRGB → 상대휘도 (WCAG 2.1 공식).</summary>
    public static double Luminance(byte r, byte g, byte b)
    {
        double rl = ChannelLuminance(r);
        double gl = ChannelLuminance(g);
        double bl = ChannelLuminance(b);
        return 0.2126 * rl + 0.7152 * gl + 0.0722 * bl;
    }

    /// <summary>두 hex의 비율 — (L1+0.05)/(L2+0.05), L1이 밝은 쪽.</summary>
    public static double Contrast(string hexA, string hexB)
    {
        byte[] a = ParseHex(hexA);
        byte[] b = ParseHex(hexB);
        // Real ratios are at least 1, so returning 0 makes any threshold comparison fail.
        if (a == null || b == null) return 0;
        double lumA = Luminance(a[0], a[1], a[2]);
        double lumB = Luminance(b[0], b[1], b[2]);
        double l1 = Math.Max(lumA, lumB);
        double l2 = Math.Min(lumA, lumB);
        // The result runs from 1 for equal colors to 21 for black against white (1.05/0.05).
        return (l1 + 0.05) / (l2 + 0.05);
    }

    private static byte[] ParseHex(string hex)
    {
        if (hex == null || hex.Length != 7 || hex[0] != '#') return null;
        var rgb = new byte[3];
        for (int i = 0; i < 3; i++)
        {
            int hi = HexVal(hex[1 + i * 2]);
            int lo = HexVal(hex[2 + i * 2]);
            if (hi < 0 || lo < 0) return null;
            // For example, the digits 'A' and '0' give 10*16+0=160.
            rgb[i] = (byte)(hi * 16 + lo);
        }
        return rgb;
    }

    private static int HexVal(char c)
    {
        if (c >= '0' && c <= '9') return c - '0';
        if (c >= 'a' && c <= 'f') return c - 'a' + 10;
        if (c >= 'A' && c <= 'F') return c - 'A' + 10;
        return -1;
    }

    private static double ChannelLuminance(byte v)
    {
        double c = v / 255.0;
        if (c <= 0.04045) return c / 12.92;
        return Math.Pow((c + 0.055) / 1.055, 2.4);
    }

    private static double ClampRound(double x)
    {
        // AwayFromZero turns 102.5 into 103, not the 102 that default banker's rounding would
        // give.
        double r = Math.Round(x, MidpointRounding.AwayFromZero);
        if (r < 0) return 0;
        if (r > 255) return 255;
        return r;
    }
}
