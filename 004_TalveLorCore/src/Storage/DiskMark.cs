namespace TalveLor.Core.Storage;

/// <summary>
/// 디스크 측정 한 줄의 모양 — 이름, 한국어 설명, 블록 크기, 한 번에 겹쳐 던지는 건수(큐 깊이), 흩어 짚는지.
/// </summary>
public sealed record DiskMarkTest(string Label, string Korean, int BlockBytes, int QueueDepth, bool Random);

/// <summary>디스크 측정 한 줄의 결과(MB/s). 재지 못한 칸은 null, 까닭은 <see cref="Note"/>.</summary>
public sealed record DiskMarkRow(DiskMarkTest Test, double? ReadMbps, double? WriteMbps, string Note,
    LatencySummary? ReadLatency = null)
{
    /// <summary>초당 읽기 건수 — 처리량을 블록 크기로 나눈 값.</summary>
    public double? ReadIops => ReadMbps * 1e6 / Test.BlockBytes;
    public double? WriteIops => WriteMbps * 1e6 / Test.BlockBytes;
}

/// <summary>디스크 측정의 기본 네 줄과 공통 셈.</summary>
public static class DiskMark
{
    /// <summary>
    /// 기본 네 줄. 이름은 부품 순위가 찾는 이름이다 — 「순차 읽기」 줄의 읽기, 「순차 쓰기」 줄의 쓰기,
    /// 「임의 읽기」 줄의 읽기, 「임의 쓰기」 줄의 쓰기가 순위에 오른다. 줄마다 읽기와 쓰기를 다 잰다.
    /// </summary>
    public static IReadOnlyList<DiskMarkTest> Default { get; } =
    [
        new("순차 읽기", "1MiB 블록을 8건씩 겹쳐 차례로 읽고 씁니다 — 큰 파일을 옮길 때의 최고 속도", 1 << 20, 8, false),
        new("순차 쓰기", "1MiB 블록을 한 건씩 차례로 읽고 씁니다 — 파일 하나를 저장할 때의 속도", 1 << 20, 1, false),
        new("임의 읽기", "4KiB 블록을 32건씩 겹쳐 흩어 읽고 씁니다 — 여러 프로그램이 한꺼번에 디스크를 쓸 때", 4096, 32, true),
        new("임의 쓰기", "4KiB 블록을 한 건씩 흩어 읽고 씁니다 — 프로그램 실행·부팅의 체감 속도", 4096, 1, true),
    ];

    /// <summary>옮긴 바이트와 걸린 시간 → MB/s(10진 MB). 옮긴 것이 없거나 시간이 0 이하면 null.</summary>
    public static double? Mbps(long bytes, TimeSpan elapsed)
        => bytes > 0 && elapsed > TimeSpan.Zero ? bytes / 1e6 / elapsed.TotalSeconds : null;

    /// <summary>쓰기 판정이 실제로 쓸 양을 허락했는지.</summary>
    public static bool MayWrite(WriteVerdict verdict) => verdict.Allowed && verdict.BudgetMb > 0;
}

/// <summary>한 가지만 바꿔 가며 훑는 측정 계획.</summary>
public static class DiskSweep
{
    /// <summary>블록 크기를 512B 부터 64MB 까지 두 배씩 — 한 건씩 차례로.</summary>
    public static IReadOnlyList<DiskMarkTest> BlockPlan()
        => Enumerable.Range(0, 18).Select(i => 512 << i)
            .Select(b => new DiskMarkTest($"{Size(b)} 순차", $"{Size(b)} 블록을 한 건씩 차례로 읽고 씁니다", b, 1, false))
            .ToList();

    /// <summary>4KiB 흩어 짚기의 큐 깊이를 1 부터 32 까지 두 배씩.</summary>
    public static IReadOnlyList<DiskMarkTest> QueuePlan()
        => Enumerable.Range(0, 6).Select(i => 1 << i)
            .Select(q => new DiskMarkTest($"Q{q} 4KiB", $"4KiB 블록을 {q}건씩 겹쳐 흩어 읽고 씁니다", 4096, q, true))
            .ToList();

    private static string Size(int bytes)
        => bytes >= 1 << 20 ? $"{bytes >> 20}MB" : bytes >= 1024 ? $"{bytes >> 10}KB" : $"{bytes}B";
}
