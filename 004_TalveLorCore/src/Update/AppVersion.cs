/*
 * Parses dotted version strings of one to four non-negative parts into a value that sorts field by
 * field, from Major down to Revision, with missing parts set to zero.
 */
namespace TalveLor.Core.Update;

/// <summary>
/// 앱 버전 — 점으로 구분된 최대 네 자리 Major.Minor.Build.Revision(앞의 v 허용).
/// 자리별로 차례로 비교한다.
/// </summary>
public readonly record struct AppVersion(int Major, int Minor, int Build, int Revision) : IComparable<AppVersion>
{
    /// <summary>지금 도는 빌드의 버전.</summary>
    public static AppVersion Current =>
        Parse("0.1.2608377").GetValueOrDefault();

    public static AppVersion? Parse(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return null;
        // Every leading v or V is removed, so "v1.2" and "vv1.2" both parse, while an empty part
        // such as in "1..2" fails TryParse and gives null.
        var parts = s.Trim().TrimStart('v', 'V').Split('.');
        if (parts.Length is > 4 or 0) return null;
        // Slots with no part stay zero, so "1.2" becomes 1.2.0.0.
        var nums = new int[4];
        for (int i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i], out nums[i]) || nums[i] < 0) return null;
        return new AppVersion(nums[0], nums[1], nums[2], nums[3]);
    }

    public int CompareTo(AppVersion other)
    {
        if (Major != other.Major) return Major.CompareTo(other.Major);
        if (Minor != other.Minor) return Minor.CompareTo(other.Minor);
        if (Build != other.Build) return Build.CompareTo(other.Build);
        return Revision.CompareTo(other.Revision);
    }

    public static bool operator <(AppVersion a, AppVersion b) => a.CompareTo(b) < 0;
    public static bool operator >(AppVersion a, AppVersion b) => a.CompareTo(b) > 0;
    public static bool operator <=(AppVersion a, AppVersion b) => a.CompareTo(b) <= 0;
    public static bool operator >=(AppVersion a, AppVersion b) => a.CompareTo(b) >= 0;

    public override string ToString() =>
        Revision > 0 ? $"{Major}.{Minor}.{Build}.{Revision}" : $"{Major}.{Minor}.{Build}";
}
