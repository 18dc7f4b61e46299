using System.Text.Json;
using TalveLor.Core.Power;
using TalveLor.Core.Report;

namespace TalveLor.Core.Persistence;

/// <summary>직전 검사 기록의 판정 — 이어받을 수 있는 끊김인지.</summary>
public sealed record JournalVerdict(ResumeKind Kind);

/// <summary>
/// 검사 폴더 하나의 기록. 재부팅을 넘어 남는다: state.json(상태 — 바뀔 때마다 통째로 안전하게
/// 다시 쓴다), run.log(한 줄씩 붙이는 로그), temps.jsonl(온도 표본 한 줄에 하나).
/// </summary>
public sealed class CheckJournal
{
    private const string StateFile = "state.json";
    private const string LogFile = "run.log";
    private const string TempsFile = "temps.jsonl";
    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    private readonly string _dir;

    /// <summary>폴더를 만들고 상태를 곧바로 적는다 — 상태 파일이 있어야 다음 시작이 이 검사를 찾는다.</summary>
    public CheckJournal(string dir, JournalState state)
    {
        ArgumentException.ThrowIfNullOrEmpty(dir);
        ArgumentNullException.ThrowIfNull(state);
        _dir = dir;
        State = state;
        Directory.CreateDirectory(dir);
        Save();
    }

    public JournalState State { get; }

    /// <summary>run.log 에 한 줄. 기록 실패가 검사를 끊지 않는다.</summary>
    public void Log(string level, string tag, string msg)
        => AtomicFile.TryAppendLine(Path.Combine(_dir, LogFile),
            $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {tag}: {msg}", out _);

    /// <summary>temps.jsonl 에 온도 표본 한 줄.</summary>
    public void Sample(TempSample sample)
        => AtomicFile.TryAppendLine(Path.Combine(_dir, TempsFile), JsonSerializer.Serialize(sample), out _);

    /// <summary>살아 있다는 표시 — 상태를 지금 시각으로 다시 적는다 (State 를 고친 뒤에도 이것으로 적는다).</summary>
    public void Heartbeat() => Save();

    public void BeginStage(string id)
    {
        var stage = StageOf(id);
        stage.Status = StageStatus.Running;
        stage.StartedAt = DateTime.Now;
        stage.EndedAt = null;
        Save();
    }

    public void EndStage(string id, StageStatus status, string? note = null)
    {
        var stage = StageOf(id);
        stage.Status = status;
        stage.EndedAt = DateTime.Now;
        stage.Note = note;
        Save();
    }

    /// <summary>예고한 재부팅에서 돌아왔다.</summary>
    public void MarkBooted()
    {
        State.BootCount++;
        State.RebootExpected = false;
        Save();
    }

    public void ExpectReboot()
    {
        State.RebootExpected = true;
        Save();
    }

    public void ExpectSleep()
    {
        State.SleepExpected = true;
        State.SleepAttempted = true;
        Save();
    }

    public void MarkRebootSkipped(string why)
    {
        State.RebootExpected = false;
        Log("WARN", "power", "재부팅 검사 미실시 — " + why);
        Save();
    }

    public void MarkSleepSkipped(string why)
    {
        State.SleepExpected = false;
        Log("WARN", "power", "절전 복귀 미실시 — " + why);
        Save();
    }

    public void MarkWokeUp()
    {
        State.SleepExpected = false;
        State.SleepCycleDone = true;
        Save();
    }

    /// <summary>자동 로그인을 되돌릴 기록을 남긴다.</summary>
    public void RememberAutoLogon(AutoLogonRestore restore)
    {
        State.AutoLogon = restore;
        Save();
    }

    /// <summary>상태를 적고 로그 파일을 놓는다. 닫은 뒤에 적어도 다시 열어 붙인다.</summary>
    public void Close()
    {
        Save();
        AtomicFile.CloseAppend(Path.Combine(_dir, LogFile));
        AtomicFile.CloseAppend(Path.Combine(_dir, TempsFile));
    }

    /// <summary>폴더의 상태를 읽는다. 없거나 망가졌으면 null.</summary>
    public static JournalState? Load(string dir)
    {
        var text = AtomicFile.ReadAllTextSafe(Path.Combine(dir, StateFile));
        if (text is null) return null;
        try { return JsonSerializer.Deserialize<JournalState>(text); }
        catch (JsonException) { return null; }
    }

    /// <summary>예고한 재부팅을 기다리던 기록만 이어받을 수 있다.</summary>
    public static JournalVerdict Inspect(JournalState? state)
        => new(state is { RebootExpected: true } ? ResumeKind.PlannedReboot : ResumeKind.None);

    /// <summary>runs 안에서 로그가 가장 최근에 쓰인 검사의 마지막 <paramref name="max"/> 줄.</summary>
    public static IReadOnlyList<string> TailLogIn(string runsRoot, int max = 5000)
    {
        if (!Directory.Exists(runsRoot)) return [];
        var latest = Directory.EnumerateDirectories(runsRoot)
            .Where(d => File.Exists(Path.Combine(d, LogFile)))
            .OrderByDescending(d => File.GetLastWriteTimeUtc(Path.Combine(d, LogFile)))
            .FirstOrDefault();
        return latest is null ? [] : TailRunLog(latest, max);
    }

    /// <summary>이 검사 폴더 로그의 마지막 <paramref name="max"/> 줄.</summary>
    public static IReadOnlyList<string> TailRunLog(string runDir, int max = 5000)
    {
        var path = Path.Combine(runDir, LogFile);
        return File.Exists(path) ? AtomicFile.ReadAllLinesShared(path).TakeLast(max).ToArray() : [];
    }

    private StageRecord StageOf(string id)
    {
        var stage = State.Stages.FirstOrDefault(s => s.Id == id);
        if (stage is null) State.Stages.Add(stage = new StageRecord { Id = id });
        return stage;
    }

    private void Save()
    {
        State.LastHeartbeat = DateTime.Now;
        AtomicFile.WriteAllText(Path.Combine(_dir, StateFile), JsonSerializer.Serialize(State, Indented));
    }
}
