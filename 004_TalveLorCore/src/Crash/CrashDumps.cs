/*
 * Maps Windows bug-check codes to a name, a cause category and a Korean explanation for the user.
 * Describe looks a code up in a fixed table and, on a miss, builds a new Unknown entry instead of
 * guessing a cause. IsHardwareVerdict then groups the four hardware-side categories apart from
 * Software and Unknown.
 */
namespace TalveLor.Core.Crash;


/// <summary>
/// WinDbg / Microsoft 공식 bugcheck 코드 해석표.
///
/// 출처: https://learn.microsoft.com/ko-kr/windows-hardware/drivers/debuggercmds/bug-check-code-reference2
///       https://learn.microsoft.com/ko-kr/windows/win32/debug/system-error-code-reference
///
/// 여기에 없는 코드는 "알 수 없음" 으로 둔다. 틀린 원인을 단정하느니 모른다고 하는 게 낫다.
/// </summary>
public sealed record BugCheckInfo(uint Code, string Name, CrashCause Cause, string Korean)
{
    /// <summary>
    /// Pads to two hex digits for codes up to 0xFF and three above, so 0xA gives "0x0A" and 0x124
    /// stays "0x124"; PadLeft never truncates, so 0x1000 still gives "0x1000".
    /// </summary>
    public string Hex => "0x" + Code.ToString("X").PadLeft(Code > 0xFFu ? 3 : 2, '0');
}

/// <summary>
/// All state is the read-only table built once at type initialization, so lookups need no setup and
/// no call order.
/// </summary>
public static class BugCheck
{
    /// <summary>
    /// ToDictionary throws on a duplicate Code, so adding an entry whose code already exists would
    /// make the type initializer fail and break every call into BugCheck; each entry's cause
    /// follows the group comment above it.
    /// </summary>
    private static readonly Dictionary<uint, BugCheckInfo> Table = new[]
    {
        // 하드웨어 — 이 코드가 나오면 진단이 아니라 영수증
        new BugCheckInfo(0x124, "WHEA_UNCORRECTABLE_ERROR", CrashCause.Hardware, "하드웨어가 복구할 수 없는 오류를 보고했습니다. CPU·메모리·전원 중 하나입니다."),
        new BugCheckInfo(0x9C,  "MACHINE_CHECK_EXCEPTION", CrashCause.Hardware, "CPU 가 자체 검사에서 오류를 보고했습니다."),
        new BugCheckInfo(0x12B, "FAULTY_HARDWARE_CORRUPTED_PAGE", CrashCause.Hardware, "메모리 내용이 하드웨어 원인으로 손상됐습니다."),

        // CPU·전압
        new BugCheckInfo(0x101, "CLOCK_WATCHDOG_TIMEOUT", CrashCause.CpuOrOverclock, "CPU 코어 하나가 응답을 멈췄습니다. 전압 부족이나 과도한 오버클럭에서 흔합니다."),
        new BugCheckInfo(0x1CA, "SYNTHETIC_WATCHDOG_TIMEOUT", CrashCause.CpuOrOverclock, "CPU 가 정해진 시간 안에 응답하지 않았습니다."),

        // 메모리
        new BugCheckInfo(0x1A,  "MEMORY_MANAGEMENT", CrashCause.MemorySuspect, "메모리 관리에서 모순이 발견됐습니다. 메모리 불안정에서 흔합니다."),
        new BugCheckInfo(0x50,  "PAGE_FAULT_IN_NONPAGED_AREA", CrashCause.MemorySuspect, "있어야 할 메모리 영역을 읽지 못했습니다."),
        new BugCheckInfo(0x4E,  "PFN_LIST_CORRUPT", CrashCause.MemorySuspect, "메모리 관리 목록이 손상됐습니다."),
        new BugCheckInfo(0x1E,  "KMODE_EXCEPTION_NOT_HANDLED", CrashCause.MemorySuspect, "커널이 처리하지 못한 예외가 났습니다. 메모리·드라이버 양쪽에서 나옵니다."),
        new BugCheckInfo(0x3B,  "SYSTEM_SERVICE_EXCEPTION", CrashCause.MemorySuspect, "시스템 호출 중 예외가 났습니다. 메모리·드라이버 양쪽에서 나옵니다."),

        // 저장장치·파일시스템
        new BugCheckInfo(0x7A,  "KERNEL_DATA_INPAGE_ERROR", CrashCause.StorageSuspect, "저장장치에서 데이터를 읽지 못했습니다."),
        new BugCheckInfo(0xF4,  "CRITICAL_OBJECT_TERMINATION", CrashCause.StorageSuspect, "필수 시스템 프로세스가 종료됐습니다. 저장장치 오류에서 흔합니다."),
        new BugCheckInfo(0x7B,  "INACCESSIBLE_BOOT_DEVICE", CrashCause.StorageSuspect, "부팅 장치에 접근하지 못했습니다."),

        // 드라이버
        new BugCheckInfo(0x0A,  "IRQL_NOT_LESS_OR_EQUAL", CrashCause.Software, "드라이버가 잘못된 수준에서 메모리에 접근했습니다."),
        new BugCheckInfo(0xD1,  "DRIVER_IRQL_NOT_LESS_OR_EQUAL", CrashCause.Software, "드라이버가 잘못된 수준에서 메모리에 접근했습니다."),
        new BugCheckInfo(0x133, "DPC_WATCHDOG_VIOLATION", CrashCause.Software, "드라이버가 너무 오래 CPU 를 붙잡고 있었습니다."),
        new BugCheckInfo(0x139, "KERNEL_SECURITY_CHECK_FAILURE", CrashCause.Software, "커널 자료구조 검사가 실패했습니다."),
        new BugCheckInfo(0xC4,  "DRIVER_VERIFIER_DETECTED_VIOLATION", CrashCause.Software, "드라이버 검사기가 위반을 검출했습니다."),
        new BugCheckInfo(0x116, "VIDEO_TDR_FAILURE", CrashCause.Software, "그래픽 드라이버가 복구에 실패했습니다. 드라이버 재설치를 먼저 확인합니다."),
        new BugCheckInfo(0x117, "VIDEO_TDR_TIMEOUT_DETECTED", CrashCause.Software, "그래픽 드라이버가 제때 응답하지 않았습니다."),
    }.ToDictionary(x => x.Code);

    /// <summary>코드를 해석한다. 모르면 Unknown — 틀린 원인을 단정하지 않는다.</summary>
    public static BugCheckInfo Describe(uint code) =>
        Table.TryGetValue(code, out var hit)
            ? hit
            : new BugCheckInfo(code, "(알려지지 않은 코드)", CrashCause.Unknown,
                "시스템이 꺼진 원인 코드를 확인했으나 해석표에 없습니다. 담당자가 확인해야 합니다.");

    /// <summary>하드웨어 판정인지.</summary>
    public static bool IsHardwareVerdict(CrashCause cause) =>
        cause is CrashCause.Hardware or CrashCause.CpuOrOverclock or CrashCause.MemorySuspect or CrashCause.StorageSuspect;

    /// <summary>
    /// Equals the number of entries, 20 here, since a duplicate code cannot get past construction;
    /// fallback entries from Describe are never added, so this count never grows.
    /// </summary>
    public static int KnownCount => Table.Count;
}
