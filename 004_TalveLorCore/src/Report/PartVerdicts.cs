/*
 * Builds the per-part verdict table for the report from one ReportData. Each row lists only the
 * checks that were actually run, along with a display name, a note and a PartState. For most parts
 * the state comes from the local helpers: Find locates the matching stage outcome, HasFinding
 * scans the findings text for keywords, and Worst combines the two. Power, cooling and
 * power-state-transition rows instead take their state from sensor counts and cycle results.
 * Label, Pill and Tone turn a state into cell text, CSS pill class and card border tone, and Count
 * reduces the rows to the cover summary.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using TalveLor.Core.Persistence;
using TalveLor.Core.Bench;
using TalveLor.Core.Storage;
using TalveLor.Core.Engines;

namespace TalveLor.Core.Report;

/// <summary>
/// 본문 상단의 '부품별 판정표' 한 행.
///
/// 발견 항목을 정해진 상태 문구에 억지로 끼워 맞추지 않는다. 부품별로 단계 결과를
/// 합치고, 사람이 읽는 상태는 PartState 한 곳에서만 정한다.
/// </summary>
public sealed record PartRow(
    string Kind,
    string Part,
    IReadOnlyList<string> Items,
    PartState State,
    string Note);

public static class PartVerdicts
{
    /// <summary>부품별 행을 만든다.</summary>
    public static IReadOnlyList<PartRow> Build(ReportData d)
    {
        ArgumentNullException.ThrowIfNull(d);
        var s = d.System;
        var rows = new List<PartRow>();

        // Looks for the stage with the exact id first. Failing that, it takes a stage whose id is
        // empty and whose title contains the given text (ordinal). If neither exists it returns
        // null, which Worst reports as Unmeasured.
        StageOutcome? Find(string id, string titleFallback)
            => d.Stages.FirstOrDefault(x => x.Id == id)
               ?? d.Stages.FirstOrDefault(x => x.Id.Length == 0 && x.Title.Contains(titleFallback, StringComparison.Ordinal));

        // 이 부품과 관련된 발견이 있으면 단계 결과와 따로 '이상'으로 본다.
        PartState Worst(StageOutcome? st, bool anyFinding)
        {
            // Order matters here. A missing stage wins even over a finding, so a finding without a
            // stage still gives Unmeasured. A finding overrides a Passed stage: a Passed cpu stage
            // plus a finding containing "코어" gives Failed.
            if (st is null) return PartState.Unmeasured;
            if (anyFinding) return PartState.Failed;
            return st.Status switch
            {
                StageStatus.Passed => PartState.Passed,
                StageStatus.Failed or StageStatus.Aborted => PartState.Failed,
                StageStatus.Skipped => PartState.Unmeasured, // 못 잰 것을 이상으로 치지 않는다
                _ => PartState.Unmeasured,
            };
        }
        // Does an ordinal, case-sensitive substring test, so "CPU" also hits any finding that
        // merely mentions CPU, while "cpu" would not match.
        bool HasFinding(params string[] words)
            => d.Findings.Any(f => words.Any(w => f.Contains(w, StringComparison.Ordinal)));

        // 점검 항목: 등급이 고른 것만. 돌리지 않은 것을 돌린 것처럼 쓰지 않는다.
        var cpuItems = new List<string>();
        // The first CPU item reflects whichever load mode the grade chose.
        cpuItems.Add(d.Grade.CpuPerCoreSequential ? "코어별 순차 부하" : "전체 동시 부하");
        var verified = CpuFeatures.Verified();
        // The instruction-check count is listed only when at least one feature was verified.
        if (verified.Count > 0) cpuItems.Add($"명령어 검산 {verified.Count}종");
        cpuItems.Add("온도·클럭 감시");
        if (d.Grade.ComboPeak) cpuItems.Add("그래픽과 동시 부하");

        // The CPU row is always added. It becomes Unmeasured only when no cpu stage is found.
        rows.Add(new PartRow("CPU", s.Cpu.Name, cpuItems, Worst(Find("cpu", "CPU 부하"), HasFinding("CPU", "코어")),
            $"{s.Cpu.PhysicalCores}코어 {s.Cpu.LogicalCores}스레드 · {s.Cpu.Socket}"));

        // A null module list is treated as empty, which makes the row Unmeasured below.
        var mods = s.Memory ?? Array.Empty<MemoryModule>();
        var memItems = new List<string> { "무결성 패턴 검사", "채널 구성 확인", "프로파일 적용 확인" };
        if (d.Grade.MemoryWalkingOnes) memItems.Add("비트 이동 패턴");
        // Memory counts as abnormal when MemoryTheory reports a fixable finding or a general
        // finding mentions memory or DIMM.
        var anyMemFail = MemoryTheory.AnyFixable(d.MemoryFindings) || HasFinding("메모리", "DIMM");
        // Any memory finding at all, fixable or not, makes notes present.
        var hasNotes = (d.MemoryFindings?.Count ?? 0) > 0;
        // 단계가 Passed여도 메모리 발견이 있으면 참고 사항으로 올린다.
                    var memState = mods.Count == 0 ? PartState.Unmeasured : Worst(Find("memory", "메모리"), anyMemFail) == PartState.Passed && hasNotes ? PartState.Noted : Worst(Find("memory", "메모리"), anyMemFail);
        // The first module's configured clock stands in for all modules.
        rows.Add(new PartRow("메모리", mods.Count > 0
            ? $"{s.TotalMemoryGb:0.#}GB · {mods.Count}개 · {mods[0].ConfiguredClockMhz}MHz"
            : "확인하지 못했습니다",
            memItems, memState, "윈도우가 쓰는 영역은 원리상 검사할 수 없습니다"));

        var gpus = s.Gpus ?? Array.Empty<GpuInfo>();
        var gpuItems = new List<string> { "메모리(VRAM) 패턴", "연산 정확성", "렌더링 정확성" };

        // Matches only a non-null, non-empty codec list.
        if (d.Codecs is { Count: > 0 })
        {
            gpuItems.Add("영상 코덱 지원 확인");
        }
        // With one GPU its own name is shown. With several, the first is named plus the rest as a
        // count: three GPUs give "A 외 2개".
        rows.Add(new PartRow("그래픽", gpus.Count > 0 ? (gpus.Count == 1 ? gpus[0].DisplayName : $"{gpus[0].DisplayName} 외 {gpus.Count - 1}개") : "확인하지 못했습니다",
            gpuItems, gpus.Count == 0 ? PartState.Unmeasured : Worst(Find("gpu", "그래픽"), HasFinding("그래픽", "VRAM", "렌더")),
            gpus.Count > 1 ? "여러 개 중 고른 것만 검사했습니다" : ""));

        var disks = s.Storage ?? Array.Empty<StorageInfo>();
        // SMART counts as readable when at least one disk returned any data.
        var smartOk = (d.Disks ?? Array.Empty<SmartLife>()).Any(k => k.HasAnyData);
        var stoItems = new List<string>();
        if (smartOk)
        {
            stoItems.Add("SMART 상태·수명");
            stoItems.Add("통전시간·기록량(신품 확인)");
        }
        stoItems.Add("읽기 속도");
        // The write test is listed only when SMART was readable and the grade's write budget is
        // above zero.
        if (smartOk && WriteBudget.BudgetMbFor(d.Grade.Grade) > 0) stoItems.Add("쓰기 속도·곡선");
        if (d.Grade.Grade is CheckGrade.Verify or CheckGrade.Nas) stoItems.Add("전 영역 읽기");
        // SMART를 하나도 못 읽었으면 '이상 없음'으로 기울지 않게 한다.
        var storageState = disks.Count == 0 ? PartState.Unmeasured : Worst(Find("storage", "저장장치"), HasFinding("저장장치", "섹터", "SMART", "드라이브"));
        // This check runs before the observation check, and both require Passed. So unreadable
        // SMART plus an unrecoverable read error ends as PassedWithGaps, not Noted.
        if (storageState == PartState.Passed && !smartOk) storageState = PartState.PassedWithGaps;
        if (storageState == PartState.Passed && d.Observations is { } observations
            && observations.Any(o => o.Contains("복구 불가 오류", StringComparison.Ordinal)))
            storageState = PartState.Noted; // 읽기 중 복구 불가 오류가 나면 이상 없음으로 판정하지 않음
        rows.Add(new PartRow("저장장치",
            disks.Count == 0 ? "확인하지 못했습니다"
            : disks.Count == 1 ? $"{disks[0].Model} · {disks[0].SizeGb:0}GB"
            : $"{disks[0].Model} 외 {disks.Count - 1}개",
            stoItems, storageState, smartOk ? "" : "이 컨트롤러가 사용 이력을 내주지 않아 신품 여부는 확인하지 못했습니다"));

        // The board row is always added, and its state comes from the link stage and PCIe or lane
        // findings.
        var linkItems = new[] { "부품 인식·연결 속도(레인)", "전압 감시", "주변장치 연결" };
        rows.Add(new PartRow("메인보드", $"{s.Board.Manufacturer} {s.Board.Product}".Trim(), linkItems,
            Worst(Find("link", "부품 연결"), HasFinding("PCIe", "레인", "보드")),
            "BIOS " + s.Board.BiosVersion));

        var railItems = new List<string>();
        var rails = d.RailsSeen ?? Array.Empty<string>();
        // 찍혔다고 검사한 것은 아니다.
        if (rails.Count > 0) railItems.Add(string.Join("·", rails) + " 전압 감시");
        else if (d.RailsRead > 0) railItems.Add("전압 감시"); // 센서는 읽었다 — 어느 전원 레일인지는 특정하지 못함
        if (d.LoadWasRun) railItems.Add("부하 중 피크 전력");
        // Power is never Passed. With any rail or load item it is Partial; otherwise it is
        // Unmeasured.
        var powerState = railItems.Count == 0 ? PartState.Unmeasured : PartState.Partial;
        // An empty item list is replaced by one explanatory item, so the row never shows no items.
        rows.Add(new PartRow("전원", "직접 검사할 수 없습니다", railItems.Count > 0 ? railItems.ToArray() : ["이 보드에서는 확인하지 못했습니다"], powerState,
            d.RailsRead > 0
                ? "파워 자체를 검사하는 것이 아니라, 부하를 걸었을 때 보드가 읽은 전압이 흔들리는지를 봅니다"
                : "어느 센서가 어느 레일인지 특정하지 못해 전압은 보지 못했습니다"));

        var coolItems = new List<string> { "부하 중 온도 추이", "열평형 도달 여부" };
        if (d.CpuFansRead > 0) coolItems.Add("쿨러 회전 확인");
        else if (d.FansRead > 0) coolItems.Add("그래픽카드 팬 회전 확인");
        // CPU 쿨러 팬을 못 읽으면 '이상 없음 · 일부 조회 불가'로 둔다.
        var coolState = !d.LoadWasRun ? PartState.Unmeasured : d.CpuFansRead > 0 ? PartState.Passed : PartState.PassedWithGaps;
        // The note starts with the peak CPU temperature when one is known. The gap explanation is
        // appended to it with a separator.
        var coolNote = d.PeakCpu is { } p ? $"CPU 최고 {p:0.0}°C" : "";
        if (coolState == PartState.PassedWithGaps)
            coolNote = (coolNote.Length > 0 ? coolNote + " · " : "") + "어느 헤더가 CPU 쿨러인지 특정하지 못해 회전수는 확인하지 못했습니다";
        rows.Add(new PartRow("냉각", d.Conditions?.CoolerModel is { Length: > 0 } c ? c : "입력하지 않았습니다", coolItems, coolState, coolNote));

        var npuExpected = NpuDevices.ExpectedByCpu(s.Cpu.Name);
        var npus = d.Npus ?? Array.Empty<NpuDevice>();
        // The row is added when the CPU is expected to have an NPU or the answer is unknown (not
        // false), or when any device was found.
        if (npuExpected != false || npus.Count > 0)
        {
            // 있어야 할 장치가 인식되지 않았거나 상태가 나쁘면 이상으로 친다.
            var npuState = npus.Count == 0
                ? (npuExpected == true ? PartState.Failed : PartState.Unmeasured)
                : npus.All(x => x.Ok) ? PartState.Passed : PartState.Failed;
            rows.Add(new PartRow("신경망 가속기", npus.Count > 0 ? string.Join(" · ", npus.Select(x => x.Name)) : (npuExpected == true ? "인식되지 않았습니다" : "확인하지 못했습니다"),
                new[] { "장치 인식 · 드라이버 상태" }, npuState, npus.Count > 0 ? "인식까지만 확인했고 계산을 시켜 보지는 않았습니다" : ""));
        }

        // This row exists only when the grade asked for a reboot or sleep cycle.
        if (d.Grade.RebootCycle || d.Grade.SleepCycle)
        {
            var items = new List<string>();
            if (d.Grade.RebootCycle) items.Add("재시작 뒤 부품이 그대로 인식되는가");
            if (d.Grade.SleepCycle) items.Add("절전에서 깨어난 뒤 정상인가");
            var cycleChecks = new List<bool>();
            // The reboot check passes only after at least two reboots.
            if (d.Grade.RebootCycle) cycleChecks.Add(d.CycleDone.Reboots >= 2);
            if (d.Grade.SleepCycle) cycleChecks.Add(d.CycleDone.Sleep);
            // All requested checks done gives Passed, some gives Partial, and none gives
            // Unmeasured. For example, both flags with one reboot and a good sleep give [false,
            // true], which is Partial.
            var state = cycleChecks.All(x => x) ? PartState.Passed
                : cycleChecks.Any(x => x) ? PartState.Partial : PartState.Unmeasured;
            // When the state is not Passed, the note reuses the text after the prefix of the first
            // matching Unmeasured entry. If there is none, it falls back to a fixed sentence.
            var cycNote = state != PartState.Passed
                ? (d.Unmeasured ?? Array.Empty<string>())
                    .FirstOrDefault(u => u.StartsWith("재부팅·절전 사이클 — ", StringComparison.Ordinal))?[
                        "재부팅·절전 사이클 — ".Length..]
                    ?? "이번 검사에서 하지 못했습니다"
                : $"재시작 {d.CycleDone.Reboots}회 · 절전 복귀 확인";
            rows.Add(new PartRow("전원 상태 전환", "재시작 · 절전 복귀", items.ToArray(), state,
                cycNote));
        }

        // The row count varies because the NPU and cycle rows are optional.
        return rows;
    }

    /// <summary>칸에 쓰는 판정 문구.</summary>
    public static string Label(PartState s) => s switch
    {
        PartState.Passed => "이상 없음",
        PartState.Failed => "확인 필요",
        PartState.Noted => "이상 없음 · 참고 사항",
        PartState.Partial => "일부만 확인",
        PartState.Unmeasured => "확인하지 못함",
        PartState.PassedWithGaps => "이상 없음 · 일부 조회 불가",
        _ => "해당 없음",
    };

    /// <summary>칸의 CSS 색 — pass/fail/warn/neutral.</summary>
    public static string Pill(PartState s) => s switch
    {
        PartState.Passed => "pass",
        PartState.Failed => "fail",
        PartState.Noted => "warn",
        PartState.Partial => "neutral",
        _ => "neutral",
    };

    /// <summary>카드 테두리 강조색. 해당 없음은 강조하지 않는다.</summary>
    public static string Tone(PartState s) => s switch
    {
        PartState.Passed => "ok",
        PartState.Failed => "bad",
        PartState.Noted => "mid",
        PartState.Partial => "",
        _ => "",
    };

    /// <summary>겉면 요약 — 해당 없음은 전체에서 뺀다.</summary>
    public static (int Checked, int All) Count(IReadOnlyList<PartRow> rows)
        => (rows.Count(r => r.State == PartState.Passed || r.State == PartState.Failed || r.State == PartState.Partial
            || r.State == PartState.PassedWithGaps), rows.Count(r => r.State != PartState.NotApplicable));
}
