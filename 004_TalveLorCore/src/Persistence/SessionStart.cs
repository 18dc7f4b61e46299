namespace TalveLor.Core.Persistence;

/// <summary>
/// 시작할 때 정한 검사: 폴더와 상태, 이어받았는지, 직전 기록의 판정, 이어받지 않은 까닭,
/// 그리고 재부팅 뒤 자동 시작이 이어지지 않았는지(<see cref="CheckSession"/>.Decide 의 확인).
/// </summary>
public sealed record SessionStart(
    string Directory, JournalState State, bool Resumed, JournalVerdict Verdict,
    string? Refused, bool AutoStartFailed);
