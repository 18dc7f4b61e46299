namespace TalveLor.Core.Storage;

/// <summary>
/// 실제로 장착된 저장장치의 신원입니다.
///
/// **왜 모델명으로는 안 되는가** — 같은 모델·같은 용량은 서로 다른 컨트롤러·NAND·펌웨어로 출시됩니다.
/// 그래서 시리얼과 고유ID로 장치를 구분합니다.
/// </summary>
public sealed record StorageIdentity(
    int DriveIndex,
    string Protocol,
    string? Serial,
    string? UniqueId,
    string? UniqueIdKind,
    string? Model,
    string? Firmware,
    string? Unreadable = null)
{
    /// <summary>시리얼·고유ID 중 하나라도 읽혔으면 쓸 만한 신원입니다.</summary>
    public bool HasAnything => Serial is not null || UniqueId is not null;
}
