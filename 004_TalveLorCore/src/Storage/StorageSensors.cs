namespace TalveLor.Core.Storage;

/// <summary>
/// 저장장치 온도 센서 가운데 설정값을 빼고 실제로 측정된 온도를 고릅니다.
/// </summary>
public static class StorageSensors
{
    /// <summary>설정값인지 측정값인지부터 가립니다 — 값 크기로 가르면 수십°C 과열도 설정값으로 가버립니다.</summary>
    public static bool IsSettingName(string name)
    {
        var n = name ?? "";
        // The match is on the name, case-insensitive, and by substring, so any sensor whose name
        // contains one of these words is excluded wherever the word appears.
        return n.Contains("Limit", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Critical", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Warning", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Threshold", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Resolution", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Composite 온도가 있으면 그 최댓값을, 없으면 저장장치 온도 센서 전체의 최댓값을 돌려줍니다.
    /// </summary>
    public static float? PickTemperature(IReadOnlyList<SensorReading>? readings)
    {
        if (readings is null) return null;
        float? composite = null, anyTemp = null;
        foreach (var sensor in readings)
        {
            if (sensor.HardwareKind != HardwareKind.Storage || sensor.Kind != SensorKind.Temperature) continue;
            // Missing, NaN, infinite, zero and negative readings are all skipped as not measured.
            if (sensor.Value is not { } value || !float.IsFinite(value) || value <= 0) continue;
            var name = sensor.Name ?? "";
            if (IsSettingName(name)) continue;
            if (name.Contains("Composite", StringComparison.OrdinalIgnoreCase))
                composite = Math.Max(composite ?? value, value);
            anyTemp = Math.Max(anyTemp ?? value, value);
        }
        // The result is null only when no sensor passes the filters.
        return composite ?? anyTemp;
    }
}
