/*
 * Builds a QR code from text with QRCoder, either as a square grid of dark/light flags or as an
 * SVG string. Both public methods run the generator separately with the same error-correction
 * level, so for the same text they describe the same grid. Blank text, an empty module matrix or
 * any exception during generation gives null.
 */
using System.Collections;
using System.Text;
using QRCoder;

namespace TalveLor.Core.Report;

/// <summary>로컬 QR 생성 — <see cref="QRCodeGenerator"/> 행렬(ECC M, byte 모드)을 crisp-edge SVG로.</summary>
public static class QrSvg
{
    /// <summary>
    /// Shared by both methods so Matrix and Render agree module for module.
    /// </summary>
    private const QRCodeGenerator.ECCLevel Ecc = QRCodeGenerator.ECCLevel.M;

    /// <summary>조용한 여백 없는 순수 심볼, top-left (0,0). blank·실패는 null.</summary>
    public static bool[,]? Matrix(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using QRCodeGenerator gen = new();
            using QRCodeData data = gen.CreateQrCode(text, Ecc);
            List<BitArray> rows = data.ModuleMatrix; // true = 어두운 모듈
            int n = rows.Count;
            if (n == 0) return null;
            bool[,] dark = new bool[n, n];
            for (int r = 0; r < n; r++)
                for (int c = 0; c < n; c++) dark[r, c] = rows[r][c];
            return dark;
        }
        catch (Exception)
        {
            return null; // 생성 실패는 null
        }
    }

    /// <summary>행별로 이어진 어두운 모듈을 한 path 조각으로 묶어 SVG를 만든다. blank·실패는 null.</summary>
    public static string? Render(string? text, int sizePx = 104)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using QRCodeGenerator gen = new();
            using QRCodeData data = gen.CreateQrCode(text, Ecc);
            List<BitArray> rows = data.ModuleMatrix; // true = 어두운 모듈
            int n = rows.Count;
            if (n == 0) return null;

            StringBuilder sb = new(4096);
            // The viewBox is n by n, so each module is one user unit and width/height scale the
            // whole symbol to sizePx; for example, n = 25 at 104 px gives about 4.16 px per
            // module. crispEdges stops anti-aliased seams between neighbouring runs.
            sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 ").Append(n).Append(' ').Append(n)
              .Append("\" width=\"").Append(sizePx).Append("\" height=\"").Append(sizePx)
              .Append("\" shape-rendering=\"crispEdges\" role=\"img\">");
            // The white backdrop makes light modules white whatever the page colour is behind the
            // image.
            sb.Append("<rect width=\"").Append(n).Append("\" height=\"").Append(n).Append("\" fill=\"#fff\"/>");
            sb.Append("<path fill=\"#111\" d=\"");
            for (int r = 0; r < n; r++)
            {
                BitArray row = rows[r];
                int c = 0;
                while (c < n)
                {
                    // Light modules are skipped. Each stretch of dark ones is read to its end, so
                    // every run is as long as possible.
                    if (!row[c]) { c++; continue; }
                    int start = c;
                    while (c < n && row[c]) c++;
                    // Each run becomes one closed unit-high rectangle. For example, dark columns
                    // 5–7 in row 3 give "M5 3h3v1H5z".
                    sb.Append('M').Append(start).Append(' ').Append(r).Append('h').Append(c - start).Append("v1H").Append(start).Append('z');
                }
            }
            sb.Append("\"/></svg>");
            return sb.ToString();
        }
        catch (Exception)
        {
            return null; // 생성 실패는 null
        }
    }
}
