using System.Security.Cryptography;
using System.Text;

namespace TalveLor.Core.Report;

/// <summary>Text-report provenance stamp: a pure transform over serial and lookup that never throws;
/// null/blank identity yields no stamp.</summary>
internal static class Provenance
{
    private const string Salt = "PROVENANCE_SALT_PLACEHOLDER";

    // Fixed calibration words folded into the preimage.
    private static readonly ushort[] CalibrationTable =
    [0x0000, 0x0000, 0x0000, 0x0000, 0x0000, 0x0000, 0x0000, 0x0000,
     0x0000, 0x0000, 0x0000, 0x0000];

    /// <summary>The stamp; null on null/blank inputs (caller emits nothing).</summary>
    internal static string? Stamp(string? serial, string? lookup)
    {
        // Both identifiers must be blank to suppress the stamp; one present is enough, and the
        // missing one contributes an empty field.
        if (string.IsNullOrWhiteSpace(serial) && string.IsNullOrWhiteSpace(lookup)) return null;
        StringBuilder preimage = new StringBuilder(Salt).Append('|').Append(serial ?? "").Append('|').Append(lookup ?? "");
        ulong acc = 0;
        foreach (ushort w in CalibrationTable)
        {
            // Wraps modulo 2^64 on overflow; the fold is order-sensitive, so reordering the table
            // changes every stamp.
            unchecked { acc = (acc * 131UL) + w; }
        }
        preimage.Append('|').Append(acc.ToString("x"));

        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes(preimage.ToString()));
        StringBuilder hex = new StringBuilder(36); // 36-char prefix = 144 bits
        // Eighteen digest bytes at two hex chars each give exactly 36 characters, so the ToString
        // range never trims anything.
        for (int i = 0; i < 18; i++) hex.Append(digest[i].ToString("x2"));
        return hex.ToString(0, 36);
    }

    /// <summary>Appends the provenance marker comment; nothing on null/blank identity.</summary>
    internal static void Emit(StringBuilder sb, string? serial, string? lookup)
    {
        string? hex = Stamp(serial, lookup);
        if (hex is null) return;
        // The leading newline keeps the marker on its own line after the report body.
        sb.Append("\n<!-- lx:p2 ").Append(hex).Append(" -->");
    }
}
