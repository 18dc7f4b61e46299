using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core.Safety;

/// <summary>전원부로 보이는 센서에 대한 판정입니다.</summary>
public sealed record BoardTempGuess(string Sensor, double Correlation, float RiseC, float PeakC);

/// <summary>보드 온도 센서 가운데 어느 것이 <b>전원부</b>인지 밝힙니다.</summary>
/// <remarks>
/// <para>보드는 센서의 의미를 이름으로 붙여 두기도 하지만 반드시 그렇지는 않고,
/// <b>모르는 보드에서는 이름만으로 알 수 없습니다</b>. 그래서 <b>센서의 이름이 아니라 행동으로 가립니다</b>.</para>
/// <para>전원부는 열질량이 작아 전력 소비를 바로 따라 데워집니다. 이를 이용해 각 센서에 대해
/// <b>CPU 전력과 일정 표본 간격의 온도 상승이 얼마나 상관하는가</b>를 보고,
/// 상승 폭이 충분하고 상관이 가장 높은 센서를 후보로 고릅니다.</para>
/// </remarks>
public sealed class BoardTempProbe
{
    /// <summary>판정에 필요한 최소 표본 수.</summary>
    public const int MinSamples = 60;

    /// <summary>판정에 필요한 전력 변화의 폭 (와트). 최대와 최소의 차이가 이보다 작으면 판단할 수 없습니다.</summary>
    public const float MinPowerSpread = 15f;

    /// <summary>판정에 필요한 최소 상관계수 (범위 -1 ~ +1).</summary>
    public const double MinCorrelation = 0.6;

    /// <summary>전원부로 볼 최소 온도 상승 폭 (°C).</summary>
    public const float MinRiseC = 5f;

    /// <summary>온도 상승을 재는 간격 (표본 수).</summary>
    public const int Window = 10;

    private readonly Dictionary<string, List<float>> _temps = new(StringComparer.Ordinal);
    private readonly List<float> _power = new();

    /// <summary>지금까지 쌓인 표본 수.</summary>
    public int Samples => _power.Count;

    /// <param name="boardTemps">센서 이름별 보드 온도 (°C).</param>
    /// <param name="cpuPower">CPU 전력, 와트. 없거나 유효하지 않으면 이번 표본은 기록하지 않습니다.</param>
    public void Feed(IReadOnlyDictionary<string, float> boardTemps, float? cpuPower)
    {
        // A sample without valid power is dropped entirely, temperatures included, so the power
        // and temperature lists stay index-aligned.
        if (boardTemps is null || boardTemps.Count == 0 || cpuPower is null)
        {
            return;
        }
        if (!float.IsFinite(cpuPower.Value) || cpuPower <= 0)
        {
            return;
        }

        // Power is added first, so _power.Count - 1 is this sample's index in every sensor list.
        _power.Add(cpuPower.Value);

        foreach (var (name, value) in boardTemps)
        {
            if (!float.IsFinite(value))
            {
                continue;
            }

            // 빠진 표본은 NaN 으로 채워 전력 표본과 자리를 맞춥니다.
            if (!_temps.TryGetValue(name, out var list))
            {
                _temps[name] = list = new List<float>();
            }
            // A sensor first seen at the fifth sample gets four NaN entries before its value at
            // index 4. A sensor that stops reporting just ends short, which the loop in Best
            // bounds by temps.Count.
            while (list.Count < _power.Count - 1)
            {
                list.Add(float.NaN);
            }
            list.Add(value);
        }
    }

    /// <summary>백엔드용. 가장 확률이 높은 센서를 「센서|상관계수|상승 폭|최고치」로 요약합니다. 아직 판정할 수 없을 때는 <c>null</c>.</summary>
    public string? Vote()
    {
        var best = Best();
        if (best is null)
        {
            return null;
        }

        return $"{best.Sensor}|{best.Correlation:0.00}|{best.RiseC:0.0}|{best.PeakC:0.0}";
    }

    /// <summary>가장 확률이 높은 것을 돌려줍니다. 판정할 수 없으면 <c>null</c>.</summary>
    public BoardTempGuess? Best()
    {
        // At least 60 valid power samples are needed before any sensor is judged.
        if (_power.Count < MinSamples)
        {
            return null;
        }
        // 전력이 거의 변하지 않았을 때는 가릴 방법이 없습니다.
        if (_power.Max() - _power.Min() < MinPowerSpread)
        {
            return null;
        }

        BoardTempGuess? best = null;

        foreach (var (name, temps) in _temps)
        {
            // 이 센서가 읽힌 표본마다 전력과 온도의 쌍입니다.
            var pairs = new List<(float Power, float Temp)>();
            // NaN gaps are dropped here, so Window below counts valid readings of this sensor
            // rather than elapsed samples.
            for (var i = 0; i < temps.Count && i < _power.Count; i++)
            {
                if (float.IsFinite(temps[i]))
                {
                    pairs.Add((_power[i], temps[i]));
                }
            }
            if (pairs.Count < MinSamples)
            {
                continue;
            }

            var values = pairs.Select(p => p.Temp).ToList();
            // Rise is the max minus the min over the whole run, whatever order they came in.
            var rise = values.Max() - values.Min();

            // 상승 폭이 작으면 전원부로 보지 않습니다.
            if (rise < MinRiseC)
            {
                continue;
            }

            var dT = new List<double>();
            var power = new List<double>();
            // Each temperature change over Window readings is paired with the power at the end of
            // that span; 60 pairs give 50 points.
            for (var i = Window; i < pairs.Count; i++)
            {
                dT.Add(pairs[i].Temp - pairs[i - Window].Temp);
                power.Add(pairs[i].Power);
            }
            if (dT.Count < 30)
            {
                continue;
            }

            var corr = Correlation(power, dT);
            if (corr < MinCorrelation)
            {
                continue;
            }

            // The comparison is strict, so on a tie the sensor enumerated first is kept.
            if (best is null || corr > best.Correlation)
            {
                best = new BoardTempGuess(name, corr, rise, values.Max());
            }
        }

        return best;
    }

    /// <summary>후보가 있을 때 사용자에게 보여 줄 안내문입니다.</summary>
    public string? Note(string? boardName = null)
    {
        // The text does not name the chosen sensor; it only appears when some candidate passed
        // every check.
        if (Best() is null)
        {
            return null;
        }

        var name = string.IsNullOrWhiteSpace(boardName) ? "이 보드" : boardName;
        return "전원부 온도 — " + name + " 가 센서에 이름을 붙이지 않아 어느 것이 전원부인지 가리지 못했습니다 " +
            "(센서 자체는 읽히고 있으나, 부위를 단정할 수 없습니다)";
    }

    /// <summary>가장 확률이 높은 후보의 요약 (내부 기록용).</summary>
    public string? Detail()
    {
        var best = Best();
        if (best is null)
        {
            return null;
        }
        return $"전원부 후보(내부 기록·판정 미사용) — 「{best.Sensor}」 " +
            $"최고 {best.PeakC:0.0}°C, 부하 중 {best.RiseC:0.0}°C 상승";
    }

    /// <summary>피어슨 상관계수입니다.</summary>
    internal static double Correlation(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        // Only the shorter list's length is used; fewer than two points returns 0.
        var n = Math.Min(a.Count, b.Count);
        if (n < 2)
        {
            return 0;
        }

        double meanA = 0, meanB = 0;
        for (var i = 0; i < n; i++)
        {
            meanA += a[i];
            meanB += b[i];
        }
        meanA /= n;
        meanB /= n;

        double sab = 0, saa = 0, sbb = 0;
        for (var i = 0; i < n; i++)
        {
            var da = a[i] - meanA;
            var db = b[i] - meanB;
            sab += da * db;
            saa += da * da;
            sbb += db * db;
        }

        // A constant series has no variance and returns 0, which is always below MinCorrelation.
        if (saa <= 0 || sbb <= 0)
        {
            return 0;
        }
        return sab / Math.Sqrt(saa * sbb);
    }
}
