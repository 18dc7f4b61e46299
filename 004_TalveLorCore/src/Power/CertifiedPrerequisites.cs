/*
 * Runs a fixed list of readiness checks before a test that reboots, since nothing can be confirmed
 * on screen once the machine restarts. Each check returns a name, a pass flag, detail text and
 * whether a failure blocks the start. Check builds the list, and CanStart refuses if any blocking
 * item failed. The auto-start check registers a real scheduled task that launches the program with
 * a marker path, then waits for the launched process to write ELEVATED or LIMITED into that file.
 * Once registration succeeds, every path cleans up the task and the marker.
 */
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Security;
using System.Text.Json;
using TalveLor.Core.Persistence;
using Microsoft.Win32;

namespace TalveLor.Core.Power;

/// <summary>
/// Blocking marks items whose failure makes CanStart refuse; failures of non-blocking items are
/// only reported.
/// </summary>
public sealed record ReadinessCheck(string Item, bool Ok, string Detail, bool Blocking);

/// <summary>
/// 시작 전에 "재부팅 뒤에 이어질 수 있는가"를 확인한다.
///
/// 재부팅 뒤에는 자동 실행도, 화면도 확인할 접점이 없으므로, 이어질 수 없는
/// 조건을 시작 전에 드러낸다. <see cref="CanStart"/> 는 차단성 항목
/// (관리자 권한, 프로그램 경로, 재부팅 후 자동 재시작, 검사 기록 저장) 중
/// 하나라도 실패하면 시작을 막는다. 무인 진행·절전 관련 항목은 보고만 한다.
/// </summary>
public static class CertifiedReadiness
{
    /// <summary>
    /// Task name used only by the auto-start probe; Finish removes it and then checks that it is
    /// really gone.
    /// </summary>
    private const string ProbeName = "TalveLorReadinessProbe";

    /// <summary>
    /// The checks run one after another in this order. The auto-start probe alone can wait up to 20
    /// seconds for its marker.
    /// </summary>
    public static IReadOnlyList<ReadinessCheck> Check(string exePath, string journalDir)
    {
        return new List<ReadinessCheck>
        {
            CheckAdmin(),
            CheckExePath(exePath),
            CheckAutoStart(exePath),
            CheckSilentElevation(),           // <- 재부팅 뒤 동의 창이 사람을 앉혀 둔다
            SignOnAfterReboot.Read(),
            CheckWakeTimer(),
            CheckSleepSupport(),
            CheckSleepBlockers(),
            CheckJournalWritable(journalDir),
        };
    }

    /// <summary>
    /// An empty list returns true. If only the wake-timer item fails (non-blocking), the result is
    /// true; if the admin item fails, it is false.
    /// </summary>
    public static bool CanStart(IReadOnlyList<ReadinessCheck> checks) =>
        !checks.Any(c => c.Blocking && !c.Ok);

    /// <summary>
    /// 재부팅 뒤 자동 재시작이 사람의 확인 없이 풀리는가.
    ///
    /// 관리자 동의 설정(ConsentPromptBehaviorAdmin)이 0 이 아니면 부팅 후 UAC 동의 창이
    /// 떠서, 자리를 비운 동안 검사가 멈춘다. 시작은 막지 않고 보고만 한다.
    /// </summary>
    private static ReadinessCheck CheckSilentElevation()
    {
        int? behavior = null;
        try
        {
            using var sys = !OperatingSystem.IsWindows() ? null : Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System");
            // `as int?` turns a missing value, a missing key or a non-integer value into null,
            // which is reported as unread.
            behavior = sys?.GetValue("ConsentPromptBehaviorAdmin") as int?;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException) { }

        // A null here also covers non-Windows systems and the swallowed access or IO exceptions.
        if (behavior is null)
            return new ReadinessCheck("재부팅 후 무인 진행", false,
                "UAC 설정을 읽지 못했습니다 — 부팅 후 동의 창이 뜰 수 있습니다", false);

        if (behavior == 0)
            return new ReadinessCheck("재부팅 후 무인 진행", true, "동의 창 없이 이어집니다", false);

        return new ReadinessCheck("재부팅 후 무인 진행", false,
            "부팅 후 자동 재시작 때 UAC 동의 창이 뜹니다 — 사람이 「예」를 눌러야 검사가 이어집니다 (자리를 비우면 그 자리에서 멈춥니다)",
            false);
    }
    private static ReadinessCheck CheckSleepBlockers()
    {
        var r = SleepBlockers.Detect(5000);
        // Null means detection failed, which is different from an empty result, so it is reported
        // as unknown rather than clear.
        if (r is null)
            return new ReadinessCheck("절전 차단 확인", false, "절전을 막는 프로그램이 있는지 확인하지 못했습니다 (없다는 뜻이 아닙니다)", false);
        if (r.Count == 0)
            return new ReadinessCheck("절전 차단 확인", true, "막는 프로그램 없음", false);
        return new ReadinessCheck("절전 차단 확인", false, SleepBlockers.Describe(r) + " — 종료하지 않으면 절전 복귀는 미실시로 기록됩니다", false);
    }

    private static ReadinessCheck CheckAdmin()
    {
        var ok = false;
        try
        {
            using var id = System.Security.Principal.WindowsIdentity.GetCurrent();
            ok = new System.Security.Principal.WindowsPrincipal(id)
                .IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
        }
        catch { }
        return new ReadinessCheck("관리자 권한", ok,
            ok ? "확보됨" : "관리자 권한이 없습니다 — 온도를 읽지 못하면 부하 검사를 시작하지 않습니다",
            true);
    }

    private static ReadinessCheck CheckExePath(string exePath)
    {
        if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
            return new ReadinessCheck("프로그램 경로", false,
                $"실행 파일을 찾지 못했습니다: {exePath}", true);

        // Trimming the separator lets the prefix test match paths inside the temp folder. For
        // example, with temp "C:\T\", an exe at "C:\T\x\a.exe" starts with "C:\T" and fails.
        var tmp = Path.GetTempPath().TrimEnd('\\', '/');
        var fullPath = Path.GetFullPath(exePath);
        var inUserTemp = fullPath
            .StartsWith(tmp, StringComparison.OrdinalIgnoreCase);
        return new ReadinessCheck("프로그램 경로", !inUserTemp,
            inUserTemp
                ? $"임시 폴더에서 실행 중입니다 — 재부팅 후 파일이 사라질 수 있습니다: {fullPath}"
                : fullPath,
            true);
    }

    private static ReadinessCheck CheckAutoStart(string exePath)
    {
        // A fresh GUID per run keeps an old marker from being read as this run's answer.
        var marker = Path.Combine(Path.GetTempPath(), $"talvelor-elev-{Guid.NewGuid():N}.txt");

        // This runs cleanup before reporting. If the probe task still exists after removal, a pass
        // is turned into a blocking failure.
        ReadinessCheck Finish(string detail, bool ok)
        {
            ResumeTask.Remove(ProbeName);
            try { File.Delete(marker); } catch (IOException) { }

            // 지우지 못했다면 실제 등록이 남았으므로 통과로 적지 않는다.
            if (ok && ResumeTask.Exists(ProbeName))
                return new ReadinessCheck("재부팅 후 자동 재시작", false,
                    "시험 등록을 지우지 못했습니다 — 고객 PC 에 자동 실행이 남을 수 있습니다",
                    true);
            return new ReadinessCheck("재부팅 후 자동 재시작", ok, detail, true);
        }

        try
        {
            // 재부팅 뒤와 같은 자동 실행 작업으로 걸어 실제 실행과 권한을 확인한다.
            if (!ResumeTask.Register(ProbeName, exePath, "--probe-elevation \"" + marker + "\"",
                                     DateTime.Now))
                return new ReadinessCheck("재부팅 후 자동 재시작", false,
                    "작업 등록에 실패했습니다 — 재부팅 뒤 검사가 이어지지 않습니다 (관리자 권한으로 실행했는지 확인하세요)",
                    true);
            if (!ResumeTask.RunNow(ProbeName))
                return Finish("등록은 됐지만 시험 실행에 실패했습니다 — 재부팅 뒤 검사가 이어지지 않을 수 있습니다", false);

            var answer = WaitForMarker(marker, TimeSpan.FromSeconds(20));
            // Null (a timeout) and any unexpected text both fall to the last arm and fail.
            return answer switch
            {
                "ELEVATED" => Finish("등록·실행·권한 확인됨 (재부팅 없이 실증)", true),
                "LIMITED" => Finish("실행은 됐지만 관리자 권한이 아니었습니다 — 온도를 읽지 못해 재부팅 뒤 검사가 멈춥니다", false),
                _ => Finish("시험 실행이 응답하지 않았습니다 — 재부팅 뒤 검사가 이어지지 않을 수 있습니다 (백신이 막았을 수 있습니다)", false),
            };
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return Finish($"작업 스케줄러에 접근하지 못했습니다: {ex.Message}", false);
        }
    }

    /// <summary>
    /// Polls every 250 ms, about 80 tries for 20 seconds. It returns the first non-empty trimmed
    /// content and retries on IOException, which can happen while the probe is still writing the
    /// file.
    /// </summary>
    private static string? WaitForMarker(string path, TimeSpan limit)
    {
        var until = DateTime.UtcNow + limit;
        while (DateTime.UtcNow < until)
        {
            try
            {
                if (File.Exists(path))
                {
                    var text = File.ReadAllText(path).Trim();
                    if (text.Length > 0) return text;
                }
            }
            catch (IOException) { }
            Thread.Sleep(250);
        }
        return null;
    }

    private static ReadinessCheck CheckWakeTimer()
    {
        // Detail may come back null; the default message replaces it.
        var ok = SleepControl.CanScheduleWakeup(out var detail);
        return new ReadinessCheck("절전 복귀 타이머", ok, ok ? "설정 가능" : $"{detail ?? "기상 타이머를 사용할 수 없습니다"} — 절전 복귀 검사는 건너뛰고 성적서에 미실시로 적습니다", false);
    }

    private static ReadinessCheck CheckSleepSupport()
    {
        var caps = PowerCapabilityProbe.Read();
        // 절전을 지원하지 않을 때만 실패로 적고, 확인하지 못했으면 실제로 시도할 때 판단한다.
        // 어느 쪽이든 시작은 막지 않는다.
        var blocking = caps.CanSuspend is false;
        // For example, CanSuspend true with ModernStandby still passes, but the detail warns that
        // the sleep test will be recorded as not run.
        var detail = caps.CanSuspend switch
        {
            true => caps.ModernStandby
                ? "최신 대기 모드라 프로그램이 명령으로 재울 수 없습니다 — 절전 복귀는 미실시로 기록됩니다"
                : "절전 가능" + (caps.CanHibernate == true ? " · 최대절전도 가능" : ""),
            false => caps.Reason ?? "절전을 지원하지 않습니다",
            _ => "확인하지 못했습니다 — 실제로 시도할 때 판단합니다",
        };
        return new ReadinessCheck("절전 지원", !blocking, detail, false);
    }

    private static ReadinessCheck CheckJournalWritable(string journalDir)
    {
        try
        {
            Directory.CreateDirectory(journalDir);
            var probe = Path.Combine(journalDir, ".readiness_probe");
            // The check writes, reads back and deletes the file. A mismatch fails the item, and an
            // IO error from any step, including the delete, is reported as unwritable.
            AtomicFile.WriteAllText(probe, "ok");
            var back = File.ReadAllText(probe);
            File.Delete(probe);
            return back == "ok"
                ? new ReadinessCheck("검사 기록 저장", true, journalDir, true)
                : new ReadinessCheck("검사 기록 저장", false, "쓴 내용과 읽은 내용이 다릅니다 — 저장 장치를 확인해야 합니다", true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return new ReadinessCheck("검사 기록 저장", false,
                $"기록 폴더에 쓸 수 없습니다: {ex.Message}", true);
        }
    }
}
