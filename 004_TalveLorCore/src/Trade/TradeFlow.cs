using TalveLor.Core.Report;
using TalveLor.Core.Storage;

namespace TalveLor.Core.Trade;

/// <summary>
/// 거래 성적서 마무리 — 검사가 끝나면 화면이 부릅니다.
/// 실을 짐을 만드는 함수를 돌려드립니다. 표본이 없어도 다른 부분은 그대로 실립니다.
/// </summary>
public static class TradeFlow
{
    /// <summary>
    /// PC를 한 번 읽어(스캔·SMART·가상화) <see cref="PrepareFrom"/> 으로 넘깁니다.
    /// </summary>
    public static Func<long, TradePayload> Prepare(TradeTarget target, IReadOnlyList<TempSample>? samples)
    {
        var snap = SystemScanner.Scan();
        var smart = SmartLifeProbe.Read(snap.Storage);
        var virt = VirtualizationProbe.Read();
        return PrepareFrom(snap, smart, virt, target, samples);
    }

    /// <summary>이미 읽은 정보로 부릅니다 — PC를 읽지 않고, 창구에 실을 짐만 듭니다.</summary>
    public static Func<long, TradePayload> PrepareFrom(
        SystemSnapshot snap,
        IReadOnlyList<SmartLife> smart,
        string virtualization,
        TradeTarget target,
        IReadOnlyList<TempSample>? samples)
    {
        TradeTempsInput? temps = null;
        double? span = null;
        IReadOnlyList<string>? unknown = null;
        // Temperatures, unknowns and span stay null when there are no samples; the rest of the
        // payload is built regardless.
        if (samples is { Count: > 0 })
        {
            var made = TradeTempsAnalyzer.FromSamples(samples, target);
            temps = made.Temps;
            unknown = made.Unknown;
            // 표본의 처음과 끝 사이의 초입니다.
            span = samples.Count < 2 ? null : (samples[^1].At - samples[0].At).TotalSeconds;
        }
        // The scan is done now, but the payload is built only when the caller supplies the time,
        // so the same reading can be stamped later.
        return now => TradePayloadBuilder.WithUnknown(
            TradePayloadBuilder.Build(snap, target, now, virtualization, smart, temps, span), unknown);
    }
}
