namespace TalveLor.Core.Storage;

/// <summary>드라이브 문자와 물리 디스크 번호(<c>\\.\PhysicalDriveN</c>)를 잇는다.</summary>
public static class DriveLetters
{
    /// <summary>드라이브 루트의 볼륨이 놓인 디스크 번호. 여러 디스크에 걸치거나 모르면 null.</summary>
    public static int? NumberOf(string root) =>
        SystemDisk.NumbersFor(root) is [var only] ? only : null;

    /// <summary>그 디스크 하나에만 놓인 첫 드라이브 루트(예: "D:\"). 없거나 모르면 null.</summary>
    public static string? RootFor(int diskIndex) =>
        DriveInfo.GetDrives().Select(d => d.Name).FirstOrDefault(r => NumberOf(r) == diskIndex);

    /// <summary>"C:\"·"c:"·"C:/" 같은 루트에서 "C:" 를. 드라이브 문자 루트가 아니면 null.</summary>
    internal static string? LetterOf(string? root)
    {
        var r = (root ?? "").TrimEnd('\\', '/');
        return r.Length == 2 && char.IsAsciiLetter(r[0]) && r[1] == ':'
            ? $"{char.ToUpperInvariant(r[0])}:" : null;
    }
}
