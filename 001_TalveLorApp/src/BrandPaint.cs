using System;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TalveLor.Core.Account;

namespace TalveLor.App;

/// <summary>
/// 자기 가게 상표를 화면에 놓는 길이다.
/// img, mark, name 은 null 이어도 된다.
/// </summary>
internal static class BrandPaint
{
    /// <summary>가게의 사각 그림. PNG data URI 가 아니거나 읽을 수 없으면 null.</summary>
    internal static BitmapImage? Decode(string? dataUri)
    {
        const string head = "data:image/png;base64,";
        // Only PNG data URIs with this exact, case-sensitive prefix are accepted.
        if (dataUri == null || !dataUri.StartsWith(head, StringComparison.Ordinal)) return null;
        // Payloads of 20 characters or fewer after the prefix are rejected before decoding.
        if (dataUri.Length <= head.Length + 20) return null;
        try
        {
            byte[] bytes = Convert.FromBase64String(dataUri[head.Length..]);
            if (bytes.Length == 0) return null;
            using var ms = new MemoryStream(bytes);
            var bmp = new BitmapImage();
            bmp.BeginInit();
            // 메모리를 다 읽어 들인 뒤 닫는다.
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            // The stream is disposed when the method returns, which is why OnLoad reads it fully
            // during EndInit.
            bmp.StreamSource = ms;
            bmp.EndInit();
            // Freezing lets the bitmap be used from other threads.
            bmp.Freeze();
            return bmp;
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or ArgumentException or IOException)
        {
            // Malformed base64 or an unreadable image yields null, and callers fall back to the
            // text mark.
            return null;
        }
    }

    /// <summary>그림이 있으면 그림, 없으면 글자. 둘을 동시에 보이지 않는다.</summary>
    internal static void Mark(Image? img, TextBlock? mark, ShopInfo shop)
    {
        var bmp = Decode(Branding.IconOf(shop));
        // With no image, the picture is collapsed and the text mark is shown, so exactly one of
        // the two is visible.
        if (img != null) { img.Source = bmp; img.Visibility = bmp == null ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible; }
        if (mark != null) { mark.Text = Branding.MarkOf(shop); mark.Visibility = bmp == null ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed; }
    }

    internal static void Name(TextBlock? name, ShopInfo shop)
    {
        if (name != null) name.Text = Branding.NameOf(shop);
    }

    /// <summary>상표와 이름을 한 번에 놓는다.</summary>
    internal static void Apply(Image? img, TextBlock? mark, TextBlock? name, ShopInfo shop) { Mark(img, mark, shop); Name(name, shop); }
}
