using TalveLor.Core.Account;

namespace TalveLor.Core;

/// <summary>The document's number — <c>&lt;prefix&gt;-yyMMdd-HHmm</c>. The shop names the prefix; without a shop it falls back to LUX.</summary>
public static class DocumentNumber
{
    /// <summary>The number printed on the document: the shop's prefix, then the date and time.</summary>
    public static string For(ShopInfo? shop, DateTime at)
        => (shop?.DocPrefixOr ?? "LUX") + "-" + at.ToString("yyMMdd-HHmm");

    /// <summary>The number a test run uses. It is marked <c>TEST</c> so it is never read as an issued document.</summary>
    public static string ForInjected(DateTime at) => "TEST-" + at.ToString("yyMMdd-HHmm");

    /// <summary>The serial with OS-forbidden characters made safe for a file name — Windows forbids <c>/ \ : * ? " &lt; &gt; |</c>, so a serial typed as "ABC/2026" must not crash the run at save time.</summary>
    public static string SafeFileName(string serial)
    {
        // '/', ':' and '\\' are listed as well as the platform's set, so they are replaced on
        // every OS, not only where the platform forbids them. If the result is all blank,
        // "LUX-report" is used.
        var invalid = Path.GetInvalidFileNameChars();
        return new string(serial.Select(c => Array.IndexOf(invalid, c) >= 0 || c == '/' || c == ':' || c == '\\' ? '_' : c).ToArray()).Trim() is { Length: > 0 } clean ? clean : "LUX-report";
    }
}
