using System.Runtime.InteropServices;

namespace TalveLor.Core;

/// <summary>
/// GetLogicalProcessorInformationEx(RelationProcessorCore)로 물리 코어별 하드웨어 스레드와
/// 코어 종류(EfficiencyClass)를 조회해 P-core/E-core 구조를 파악합니다.
/// </summary>
/// <remarks>
/// 비-하이브리드 CPU에서는 모든 코어가 같은 EfficiencyClass로 묶이므로 <see cref="IsHybrid"/>가 false입니다.
/// </remarks>
public sealed class CpuTopology
{
    private const int RelationProcessorCore = 0;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relationshipType, IntPtr buffer, ref uint returnedLength);

    public IReadOnlyList<LogicalCore> Cores { get; }
    public bool IsHybrid { get; }
    public byte MaxEfficiencyClass { get; }

    private CpuTopology(List<LogicalCore> cores)
    {
        Cores = cores;
        // An empty list yields 0 so Max is never called on an empty sequence, which would throw.
        MaxEfficiencyClass = cores.Count == 0 ? (byte)0 : cores.Max(c => c.EfficiencyClass);
        // Any two distinct efficiency classes make the topology hybrid; a single class, or no
        // cores at all, gives false.
        IsHybrid = cores.Select(c => c.EfficiencyClass).Distinct().Count() > 1;
    }

    /// <summary>P-core(가장 높은 EfficiencyClass) 하드웨어 스레드.</summary>
    public IReadOnlyList<LogicalCore> PerformanceCores => [.. Cores.Where(c => c.EfficiencyClass == MaxEfficiencyClass)];

    /// <summary>E-core 하드웨어 스레드.</summary>
    public IReadOnlyList<LogicalCore> EfficiencyCores => [.. Cores.Where(c => c.EfficiencyClass < MaxEfficiencyClass)];

    /// <summary>
    /// 외부에서 구성한 코어 목록으로 만든다.
    /// </summary>
    public static CpuTopology FromCores(IEnumerable<LogicalCore> cores) => new(cores.ToList());

    /// <summary>P-core의 서로 다른 물리 코어(`PhysicalGroup`) 개수 — 스레드 개수(SMT 포함)가 아니다.</summary>
    public int PerformancePhysicalCount => PerformanceCores.Select(c => c.PhysicalGroup).Distinct().Count();

    /// <summary>E-core의 서로 다른 물리 코어 개수.</summary>
    public int EfficiencyPhysicalCount => EfficiencyCores.Select(c => c.PhysicalGroup).Distinct().Count();

    /// <summary>
    /// 하이브리드 구성을 사람이 읽을 수 있는 한 줄로 요약한다(예: "고성능 코어 6개 · 효율 코어 8개"). 물리 코어 개수와
    /// 스레드 개수가 다르면(SMT) 괄호로 스레드 개수를 함께 표시한다.
    /// </summary>
    public string DescribeHybrid()
    {
        var performanceCount = PerformancePhysicalCount;
        var efficiencyCount = EfficiencyPhysicalCount;
        var performanceThreads = PerformanceCores.Count != performanceCount ? $"({PerformanceCores.Count}스레드)" : "";
        var efficiencyThreads = EfficiencyCores.Count != efficiencyCount ? $"({EfficiencyCores.Count}스레드)" : "";
        return $"고성능 코어 {performanceCount}개{performanceThreads} · 효율 코어 {efficiencyCount}개{efficiencyThreads}";
    }

    /// <summary>
    /// 물리 코어당 하드웨어 스레드 1개씩만 골라 반환한다(SMT가 있으면 첫 스레드만). SMT가 없는 CPU에서는
    /// `Cores`와 동일하다.
    /// </summary>
    public IReadOnlyList<LogicalCore> OnePerPhysicalCore() =>
        [.. Cores.GroupBy(c => c.PhysicalGroup).Select(g => g.First())];

    /// <summary>
    /// 논리 프로세서 수가 Windows 처리기 그룹당 64개 한계를 초과하는지 여부.
    /// </summary>
    public static bool ExceedsSingleGroup(int logicalProcessorCount) => logicalProcessorCount > 64;

    public static CpuTopology Detect()
    {
        var cores = new List<LogicalCore>();

        // The fallback below runs if the query returns no cores or fails, not only on non-Windows
        // systems.
        if (OperatingSystem.IsWindows() && TryQueryCoreRelationships(cores))
            return new CpuTopology(cores);

        // 폴백: 세분화 정보를 얻지 못함 — 모든 코어를 같은 등급으로 간주
        for (var i = 0; i < Environment.ProcessorCount; i++)
            cores.Add(new LogicalCore(i, 0, i));
        return new CpuTopology(cores);
    }

    // 반환된 블럽은 SYSTEM_LOGICAL_PROCESSOR_INFORMATION_EX 레코드의 연속이며, 각 레코드는
    //   DWORD Relationship (0 오프셋), DWORD Size (4), BYTE EfficiencyClass (9),
    //   WORD GroupCount (30), 32바이트 이후 Mask(KAFFINITY) + Group(WORD) 구조 GroupCount개
    // 로 구성된다. 정렬 문제를 피하려 Marshal.Read*로 읽는다.
    private static bool TryQueryCoreRelationships(List<LogicalCore> into)
    {
        uint len = 0;
        // The first call passes no buffer only to learn the required size in len; its failure is
        // expected here.
        GetLogicalProcessorInformationEx(RelationProcessorCore, IntPtr.Zero, ref len);
        if (len == 0) return false;

        // len is the size just reported; the second call below may still fail if the topology
        // changed in between.
        var buffer = Marshal.AllocHGlobal((int)len);
        try
        {
            if (!GetLogicalProcessorInformationEx(RelationProcessorCore, buffer, ref len)) return false;
            int offset = 0, physIdx = 0;
            while (offset < len)
            {
                var rec = buffer + offset;
                int recSize = Marshal.ReadInt32(rec, 4);
                // A zero or negative size would stop the offset from advancing and loop forever,
                // so parsing stops there.
                if (recSize <= 0) break;
                var flags = Marshal.ReadByte(rec, 9);
                var groupCount = (ushort)Marshal.ReadInt16(rec, 30);
                for (int gi = 0; gi < groupCount; gi++)
                {
                    // Each GROUP_AFFINITY entry is a pointer-sized mask plus 8 bytes; on 64-bit
                    // the second entry starts at 32 + 16 = 48.
                    int bitmaskOffset = 32 + gi * (IntPtr.Size + 8);
                    var mask = Marshal.ReadIntPtr(rec, bitmaskOffset);
                    for (int bi = 0; bi < IntPtr.Size * 8; bi++)
                    {
                        // bi is the bit position within its group's mask, so processors in
                        // different groups can share the same index.
                        if ((mask & (1L << bi)) != 0)
                            into.Add(new LogicalCore(bi, flags, physIdx));
                    }
                }
                // physIdx advances once per record, so all threads of one physical core share a
                // PhysicalGroup.
                physIdx++;
                offset += recSize;
            }
            return into.Count > 0;
        }
        catch (Exception ex) when (ex is AccessViolationException or ArgumentException)
        {
            // A malformed record can read outside the buffer; such failures fall back to the
            // uniform layout.
            return false;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }
}
