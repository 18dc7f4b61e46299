using TalveLor.Core.Account;

namespace TalveLor.Core;

/// <summary>
/// 무료 판이 움직이기 전에 치우는 것.
///
/// 발급권을 못 받아도 멈추지 않습니다 — 가장 좁은 권한만 쥐고 계속 갑니다.
/// </summary>
public static class FreeStartup
{
    /// <summary>
    /// 발급권을 앉히고 차단 표시어를 돌려줍니다. null 이면 시작.
    /// log 는 (수준, 분류, 표시어) 서명의 진행줄 기록.
    /// </summary>
    public static async Task<string?> PrepareAsync(
        Elvilin api, Action<string, string, string?>? log = null, CancellationToken ct = default)
    {
        // Only the free edition checks permissions here, and other editions always start.
        if (FeatureGate.Current != Edition.Free) return null;

        log?.Invoke("INFO", "free", "권한을 확인하는 중입니다");
        Entitlements? mine = null;
        // Any exception, including cancellation, falls back to the narrowest grant and still
        // starts.
        try { mine = await api.GrantAsync(ct); }
        catch
        {
            FeatureGate.Grant = Entitlements.Narrowest;
            log?.Invoke("WARN", "free", "권한을 확인하지 못해 일부 기능만 씁니다");
            return null;
        }
        FeatureGate.Grant = mine;

        // A blocked grant is the only case that stops startup. The returned text is what the
        // customer sees.
        if (mine.Blocked)
        {
            log?.Invoke("WARN", "free", "이 판은 사용이 중지되었습니다");
            return string.IsNullOrEmpty(FeatureGate.BlockedWhy)
                ? "이 판은 사용이 중지되었습니다. helpdesk.example/download 에서 새 판을 받아 주십시오."
                : FeatureGate.BlockedWhy;
        }
        // The server may answer with the narrowest grant itself. Compared by reference, this shows
        // the same warning as a failure.
        if (ReferenceEquals(mine, Entitlements.Narrowest))
        {
            log?.Invoke("WARN", "free", "권한을 확인하지 못해 일부 기능만 씁니다"); return null;
        }

        log?.Invoke("OK", "free", "권한을 확인했습니다"); return null;
    }
}
