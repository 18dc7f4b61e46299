namespace TalveLor.Core.Safety;

/// <summary>
/// 스트레스 부하를 곧바로 거는 대신 단계로 올린다.
/// </summary>
/// <remarks>
/// <para>각 단계를 정해진 시간만큼 유지한 뒤 다음 단계로 올린다. 마지막 단계를 다 채우면 목표 부하에 도달한 것이다.</para>
///
/// <para>중단 조건은 절대 온도가 아니라 <b>얼마나 빨리 오르는가</b>로 본다 — 절대 온도는 "한계까지 얼마나
/// 남았는가"만 말할 뿐, 거기에 닿는 데 걸리는 시간은 알려주지 않는다. 한계에서 <see cref="NearLimitMarginC"/> 안쪽에서
/// 온도가 올라, 지금 속도라면 <c>minSecondsToLimit</c> 초 안에 한계에 닿을 때만 멈춘다.</para>
/// </remarks>
public sealed class LoadRamp
{
    /// <summary>단계를 올린 직후 상승률 판단을 쉬는 시간. 단계 전환 직후의 과도 구간은 보지 않는다.</summary>
    private static readonly TimeSpan SettleBeforeJudging = TimeSpan.FromSeconds(6);

    /// <summary>
    /// <paramref name="holdPerStep"/>: 단계마다 유지하는 시간(기본 30초).
    /// <paramref name="limitC"/>: 온도 한계. <paramref name="minSecondsToLimit"/>: 한계 도달 예상이 이보다 짧으면 중단.
    /// </summary>
    public LoadRamp(TimeSpan? holdPerStep = null, double limitC = 95, double minSecondsToLimit = 12)
    {
        _holdPerStep = holdPerStep ?? TimeSpan.FromSeconds(30);
        // With hold ≤ 6 s, held never reaches the settle window before the step advances, so the
        // rate check can never fire.
        JudgingDisabled = _holdPerStep <= SettleBeforeJudging;
        _limitC = limitC;
        _minSecondsToLimit = minSecondsToLimit;
    }

    private readonly TimeSpan _holdPerStep;

    /// <summary>부하 단계별 강도 비율(오름차순).</summary>
    private static readonly double[] Steps = [0.3, 0.6, 1.0];

    private readonly double _limitC;
    private readonly double _minSecondsToLimit;

    private DateTime _stepStartedAt;

    /// <summary>
    /// 단계 유지 시간이 SettleBeforeJudging과 같거나 짧으면 true.
    /// 이 경우 단계 중에는 상승률 판단이 돌 틈이 없으므로, 호출 측은 경고 메시지를 표시할 수 있다.
    /// </summary>
    public bool JudgingDisabled { get; }

    /// <summary>한계에서 이만큼 안쪽일 때만 상승률로 중단을 판단한다.</summary>
    public const double NearLimitMarginC = 25;

    /// <summary>상승률 계산의 기준 표본.</summary>
    private DateTime _sampleAt;
    private float? _sampleTemp;
    private bool _holdSatisfied;

    /// <summary>
    /// A value of -1 means Start has not been called. CurrentScale reads it as 0 and Tick returns
    /// early on it.
    /// </summary>
    private int _step = -1;

    /// <summary>현재 단계의 부하 강도 비율. <see cref="Start"/> 전에는 0.</summary>
    public double CurrentScale => _step >= 0 ? Steps[_step] : 0;

    /// <summary>모든 단계를 채우고 충분히 유지했는가 — 호출 측이 정상 종료 시점을 안다.</summary>
    public bool Completed => _step >= Steps.Length - 1 && _holdSatisfied;

    public void Start(DateTime now, float? cpuTemp)
    {
        _step = 0;
        _stepStartedAt = now;
        _sampleAt = now;
        _sampleTemp = cpuTemp;
        _holdSatisfied = false;
    }

    /// <summary>주기마다 불러 유지·상승·중단을 정한다.</summary>
    public RampVerdict Tick(DateTime now, float? cpuTemp)
    {
        // Before Start, Tick only holds, and it keeps no sample.
        if (_step < 0) return new RampVerdict(RampAction.Hold, CurrentScale, "아직 시작 전");

        var held = now - _stepStartedAt;

        // 상승률은 기준 표본과 지금 온도로 잰다. 잰 뒤에는 기준 표본을 지금 값으로 옮긴다.
        if (cpuTemp is { } temp)
        {
            // The first readable temperature becomes the baseline without judging a rate, because
            // one point gives no slope.
            if (_sampleTemp is { } prev)
            {
                var dt = (now - _sampleAt).TotalSeconds;
                // 너무 짧은 간격으로 재면 한 번 튄 온도가 속도로 둔갑할 수 있다.
                if (dt >= 2)
                {
                    // Rate is in °C per second. Going from 80 to 86 over 2 s gives 3°C/s.
                    var rate = (temp - prev) / dt;

                    if (held >= SettleBeforeJudging                  // 단계 전환 직후의 과도 구간은 보지 않는다
                        && rate > 0.1                            // 오르고 있을 때만
                        && temp >= _limitC - NearLimitMarginC)   // 한계에 가까울 때만 본다
                    {
                        // With a limit of 95 and a reading of 86 at 3°C/s, remaining is 3 s, which
                        // is under the default 12 s, so the run aborts.
                        var remaining = (_limitC - temp) / rate;

                        if (remaining < _minSecondsToLimit)
                        {
                            return new RampVerdict(RampAction.Abort, 0,
                                $"온도가 한계에 곧 닿습니다 — 현재 {temp:0.0}°C, " +
                                $"상승 +{rate:0.0}°C/s, 한계 {_limitC:0}°C 까지 약 {remaining:0.0}초. " +
                                "쿨러 밀착 또는 써멀 도포 확인 필요");
                        }
                    }

                    // The baseline moves only after a gap of 2 s or more. Shorter gaps keep the
                    // older sample, so the next rate is measured over a longer span.
                    _sampleAt = now;
                    _sampleTemp = temp;
                }
            }
            else
            {
                _sampleAt = now;
                _sampleTemp = temp;
            }
        }

        // Tick holds at the current level until the full hold time has passed, even when the
        // sensor cannot be read.
        if (held < _holdPerStep)
            return new RampVerdict(RampAction.Hold, CurrentScale,
                $"{Steps[_step] * 100:0}% 유지 중 ({held.TotalSeconds:0}/{_holdPerStep.TotalSeconds:0}초)");

        if (_step < Steps.Length - 1)
        {
            // On each step-up the baseline resets to the current reading, or to null when it
            // cannot be read, so the rate from the old level is not carried into the new one.
            _step++;
            _stepStartedAt = now;
            _sampleAt = now;
            _sampleTemp = cpuTemp;
            return new RampVerdict(RampAction.Advance, CurrentScale, $"{Steps[_step] * 100:0}% 로 상승");
        }

        // At the last step with its hold met, every later Tick returns Hold and keeps Completed
        // true. The step never goes past the end of the array.
        _holdSatisfied = true;
        return new RampVerdict(RampAction.Hold, CurrentScale, "목표 부하 도달");
    }
}

public enum RampAction
{
    /// <summary>현재 강도 유지.</summary>
    Hold,

    /// <summary>다음 단계로 올림.</summary>
    Advance,

    /// <summary>과열 우려. 부하를 멈춘다.</summary>
    Abort,
}

public sealed record RampVerdict(RampAction Action, double Scale, string Message);
