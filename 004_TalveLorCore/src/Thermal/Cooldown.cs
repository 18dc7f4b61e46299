namespace TalveLor.Core.Thermal;

/// <summary>
/// 부하 직후 생긴 열이 풀리기까지 기다린다. 다른 검사 전에는
/// 이 기다림을 끼우고, 온도가 검사 전 온도(기준선) 근처로 내려오면 넘어간다. 계산은
/// 읽기 함수를 주입받아 장치·UI 없이 다룬다. 무한 대기는 하지 않고, 모자라면 멈춤 대신
/// 사유를 덧붙인다.
/// </summary>
public static class Cooldown
{
    /// <summary>어쨌든 멈추지 않고 기다리는 상한.</summary>
    public static readonly TimeSpan MaxWait = TimeSpan.FromMinutes(10);
    /// <summary>기준선이 없을 때(온도를 읽을 수 없음) 그냥 이만큼만 식히고 넘어간다.</summary>
    public static readonly TimeSpan BlindWait = TimeSpan.FromMinutes(2);
    /// <summary>온도를 읽는 간격.</summary>
    public static readonly TimeSpan Every = TimeSpan.FromSeconds(5);

    /// <summary>온도가 기준선(검사 전 온도) 근처로 내려왔는가 — 기준선 + 이만큼 안.</summary>
    public const double ToleranceC = 8;

    /// <summary>
    /// A missing reading or baseline never counts as settled; with a 40°C baseline, 48°C settles
    /// but 48.1°C does not.
    /// </summary>
    public static bool IsSettled(double? nowC, double? baselineC)
        => nowC is double now && baselineC is double baseline && now <= baseline + ToleranceC;

    /// <summary>
    /// 온도가 검사 전 온도 근처로 돌아올 때까지 기다린다(상한 <see cref="MaxWait"/>). 기준선이 없으면
    /// 짧은 시간만 식히고 그뿐이다. 읽기(<paramref name="readC"/>)·기다림(<paramref name="delay"/> —
    /// 시계를 멈추는 일을 흉내 낼 때 갈아끼운다)·지금(<paramref name="now"/> — 꾸밈 시계로 부하 없는 결정론)은 주입한다.
    /// </summary>
    public static async Task<Result> WaitAsync(
        Func<double?> readC, double? baselineC,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DateTime>? now = null, CancellationToken ct = default)
    {
        delay ??= static (t, c) => Task.Delay(t, c);
        now ??= static () => DateTime.Now;
        DateTime started = now();
        double? last = null;
        bool blind = baselineC is null;
        TimeSpan cap = blind ? BlindWait : MaxWait;

        while (true)
        {
            last = readC();
            // Without a baseline, settling is never checked and the loop simply runs out
            // BlindWait.
            if (!blind && IsSettled(last, baselineC))
                return new(true, now() - started, last,
                    $"온도가 검사 전({baselineC:0.0}°C) 근처인 {last:0.0}°C 로 내려왔습니다");

            // The cap is checked after a read, so at least one reading is always taken and the
            // loop may overrun the cap by up to one interval.
            TimeSpan waited = now() - started;
            if (waited >= cap)
                return new(
                    Settled: false, Waited: waited, LastC: last,
                    Why: blind
                        ? $"온도를 읽을 수 없어 {BlindWait.TotalMinutes:0}분만 식히고 진행합니다"
                        : $"{MaxWait.TotalMinutes:0}분을 기다렸지만 검사 전 온도로 돌아오지 않았습니다"
                            + (last is double l ? $" (지금 {l:0.0}°C)" : ""));

            // Cancellation is checked only between polls; a settled or capped result returns even
            // if cancellation was requested.
            ct.ThrowIfCancellationRequested();
            await delay(Every, ct).ConfigureAwait(false);
        }
    }

    /// <summary>냉각 대기 결과. (Settled == false 면 무한 대기 없이 진행하고 그 사실을 Why에 단다.)</summary>
    public sealed record Result(bool Settled, TimeSpan Waited, double? LastC, string Why);
}
