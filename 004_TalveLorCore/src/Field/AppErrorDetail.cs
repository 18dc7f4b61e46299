using System.Diagnostics.Eventing.Reader;
using TalveLor.Core.Safety;

namespace TalveLor.Core.Field;

public static partial class DeathEvidenceReader
{
    /// <summary>
    /// Application Error 1000 의 요약. 우리 프로그램의 기록이 아니거나 읽지 못하면 null.
    /// </summary>
    internal static string? AppErrorDetail(EventRecord rec)
    {
        // Event data: 0 application, 3 faulting module, 4 its version, 6 exception code, 7 offset.
        // Newer Windows hands the code and offset over as numbers, older as hex text.
        try
        {
            string At(int i) => (rec.Properties.Count > i ? rec.Properties[i]?.Value : null) switch
            {
                uint u => $"0x{u:x8}",
                ulong u => $"0x{u:x16}",
                { } v => v.ToString() ?? "",
                null => "",
            };
            if (!OurExes.Any(x => string.Equals(x, FileNameOnly(At(0)), StringComparison.OrdinalIgnoreCase)))
                return null;
            return AppDetailText(At(3), Hex(At(6)), At(4), At(7));
        }
        catch (Exception ex) when (CrashHistory.Survivable(ex)) { return null; }
    }
}
