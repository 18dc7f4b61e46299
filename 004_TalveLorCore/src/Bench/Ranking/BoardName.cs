/*
 * Turns raw board manufacturer and product strings into a vendor and a cleaned model name, then
 * into a lowercase "vendor/model" key. Blank input, placeholder firmware text, or a model that
 * ends up empty after cleanup makes both methods return null.
 */
namespace TalveLor.Core.Bench.Ranking;

using System.Text.RegularExpressions;

public static class BoardName
{
    /// <summary>
    /// The prefixes are tried in array order with a case-insensitive StartsWith, and the first
    /// match wins; a manufacturer that matches none gets "other".
    /// </summary>
    private static readonly (string Prefix, string Vendor)[] Vendors = new (string, string)[]
    {
        ("ASUSTeK", "asus"), ("ASUS", "asus"),
        ("Gigabyte", "gigabyte"), ("Giga", "gigabyte"),
        ("Micro-Star", "msi"), ("MSI", "msi"),
        ("ASRock", "asrock"), ("BIOSTAR", "biostar"),
        ("SAMSUNG", "samsung"), ("LENOVO", "lenovo"), ("LG", "lg"),
        ("Hewlett-Packard", "hp"), ("HP", "hp"), ("Dell", "dell"), ("Intel", "intel"),
        ("ECS", "ecs"), ("Colorful", "colorful"),
    };

    /// <summary>
    /// A case-insensitive substring match in either field rejects the whole board.
    /// </summary>
    private static readonly string[] Junk = new[] { "Default string", "To be filled", "System manufacturer", "System Product Name", "O.E.M." };

    /// <summary>
    /// Removes a parenthesized "MS-" code together with the whitespace before it, so "B550
    /// (MS-123)" becomes "B550".
    /// </summary>
    private static readonly Regex MsCode = new(@"\s*\(\s*MS-[^)]*\)", RegexOptions.Compiled);

    public static (string Vendor, string Model)? Normalize(string manufacturer, string product)
    {
        if (string.IsNullOrWhiteSpace(manufacturer) || string.IsNullOrWhiteSpace(product)) return null;
        foreach (var j in Junk)
            if (manufacturer.Contains(j, StringComparison.OrdinalIgnoreCase) || product.Contains(j, StringComparison.OrdinalIgnoreCase))
                return null;

        string vendor = "other";
        foreach (var (prefix, v) in Vendors)
        {
            if (manufacturer.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { vendor = v; break; }
        }

        // Модель: убираем код "(MS-...)" и суффиксы -CF2 / -CF.
        string model = MsCode.Replace(product.Trim(), "");
        // At most one suffix is cut, and the model is trimmed again afterwards because the cut can
        // expose trailing spaces.
        if (model.EndsWith("-CF2", StringComparison.OrdinalIgnoreCase)) model = model[..^4];
        else if (model.EndsWith("-CF", StringComparison.OrdinalIgnoreCase)) model = model[..^3];
        model = model.Trim();

        return model.Length == 0 ? null : (vendor, model);
    }

    /// <summary>Ключ вида "asus/x570-pro": вендор и slug модели.</summary>
    public static string? Key(string manufacturer, string product)
    {
        var n = Normalize(manufacturer, product);
        if (n is null) return null;
        // Each character that is not a letter or digit becomes '-'. Runs of dashes are then
        // collapsed and the ends trimmed, so "X570 Pro (WiFi)" becomes "x570-pro--wifi-" and then
        // "x570-pro-wifi".
        var slug = new string(n.Value.Model.ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray());
        while (slug.Contains("--")) slug = slug.Replace("--", "-");
        slug = slug.Trim('-');
        // A model made only of punctuation leaves an empty slug, and the result is null.
        return slug.Length == 0 ? null : n.Value.Vendor + "/" + slug;
    }
}
