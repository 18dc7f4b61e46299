/*
 * Builds a notice about a previous check that ended with the PC or the program going down, and
 * keeps it as one JSON file in a given folder so that a later run can read it back and then delete
 * it. From picks the title and advice by kind, and joins the time, stage and last readings into
 * one detail line. Save, Load and Clear share the same file name and swallow file-access errors.
 */
using System;

namespace TalveLor.Core.Field;
public sealed record DeathNotice(DateTime At, string Title, string Detail, string Advice)
{
    public static DeathNotice From(DeathKind kind, DateTime at, string stageTitle, float? cpuC, float? gpuW)
    {
        string title;
        switch (kind)
        {
            case DeathKind.PcDown: title = "지난 검사 중 PC 가 꺼졌습니다"; break;
            case DeathKind.BlueScreen: title = "지난 검사 중 PC 가 파란 화면으로 멈췄습니다"; break;
            case DeathKind.AppCrash: title = "지난 검사 중 프로그램이 꺼졌습니다"; break;
            // Unknown kinds get an empty title, and Load treats an empty title as no notice, so
            // such a saved record is never returned.
            default: title = string.Empty; break;
        }
        string advice;
        switch (kind)
        {
            case DeathKind.PcDown:
                advice = "부하 상태에서 PC 가 꺼졌습니다. 이번 검사가 찾은 증상일 수 있습니다. 파워 용량과 연결, 쿨러 장착을 먼저 살펴본 뒤 다시 검사해 보십시오.";
                break;
            case DeathKind.BlueScreen:
                advice = "부하 상태에서 PC 가 꺼졌습니다. 이번 검사가 찾은 증상일 수 있습니다. 파워 용량과 연결, 쿨러 장착을 먼저 살펴본 뒤 다시 검사해 보십시오.";
                break;
            case DeathKind.AppCrash:
                advice = "윈도우 수준 오류로 프로그램이 꺼졌습니다. 부품 문제가 아닐 수 있습니다. 다시 검사해 보십시오.";
                break;
            default: advice = string.Empty; break;
        }
        var parts = new System.Collections.Generic.List<string>();
        parts.Add(at.ToString("yyyy-MM-dd HH:mm", System.Globalization.CultureInfo.InvariantCulture));
        if (!string.IsNullOrEmpty(stageTitle)) parts.Add(stageTitle + " 단계");
        // Missing, NaN or infinite readings are left out; with the "0" format, a cpuC of 87.6
        // prints as 88°C.
        if (cpuC.HasValue && float.IsFinite(cpuC.Value)) parts.Add("꺼지기 직전 CPU " + cpuC.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "°C");
        // A GPU reading of zero or below is also left out.
        if (gpuW.HasValue && float.IsFinite(gpuW.Value) && gpuW.Value > 0) parts.Add("그래픽 " + gpuW.Value.ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "W");
        string detail = string.Join(" · ", parts);
        return new DeathNotice(at, title, detail, advice);
    }

    public const string FileName = "last-death.json";
    public static void Save(string folder, DeathNotice n)
    {
        try
        {
            string path = System.IO.Path.Combine(folder, FileName);
            // The JSON is written to a temporary file and then moved over the target, so the
            // target is only replaced by a fully written file.
            string tmp = System.IO.Path.Combine(folder, FileName + ".tmp");
            string json = System.Text.Json.JsonSerializer.Serialize(n);
            System.IO.File.WriteAllText(tmp, json, new System.Text.UTF8Encoding(false));
            System.IO.File.Move(tmp, path, true);
        }
        catch (System.IO.IOException) { }
        catch (System.UnauthorizedAccessException) { }
    }
    /// <summary>
    /// Returns null instead of throwing when the file is absent, unreadable or not valid JSON.
    /// </summary>
    public static DeathNotice? Load(string folder)
    {
        try
        {
            string path = System.IO.Path.Combine(folder, FileName);
            if (!System.IO.File.Exists(path)) return null;
            string json = System.IO.File.ReadAllText(path);
            var n = System.Text.Json.JsonSerializer.Deserialize<DeathNotice>(json);
            if (n == null || string.IsNullOrEmpty(n.Title)) return null;
            return n;
        }
        catch (System.IO.IOException) { return null; }
        catch (System.UnauthorizedAccessException) { return null; }
        catch (System.Text.Json.JsonException) { return null; }
    }
    public static void Clear(string folder)
    {
        try { string path = System.IO.Path.Combine(folder, FileName); if (System.IO.File.Exists(path)) System.IO.File.Delete(path); }
        catch (System.IO.IOException) { }
        catch (System.UnauthorizedAccessException) { }
    }
}
