using TalveLor.Core.Account;
using TalveLor.Core.Bench;
using TalveLor.Core.Engines;
using TalveLor.Core.Gpu;
using TalveLor.Core.Safety;
using TalveLor.Core.Persistence;
using TalveLor.Core.Storage;
using TalveLor.Core.Thermal;

namespace TalveLor.Core.Report;

/// <summary>
/// 점검 한 번의 양끝 상태를 담는다. 오케스트레이터에서 끊어 두어야,
/// 차트·점수·저장·보고서가 같은 숫자를 다시 계산하지 않고 읽을 수 있다.
/// 표시 문자열은 여기 두지 않는다 — 랜더러마다 단위가 달라지기 때문.
/// </summary>
public sealed partial record ReportData(
    string Serial,
    string CertNo,
    GradeProfile Grade,
    RunMode Mode,
    DateTime StartedAt,
    DateTime FinishedAt,
    string Operator,
    string ProgramVersion,
    Verdict Verdict,
    string Headline,
    SystemSnapshot System,
    IReadOnlyList<StageOutcome> Stages,
    IReadOnlyList<string> Findings,
    IReadOnlyList<TempSample> Temps,
    int WheaFatal,
    int WheaCorrected,
    IReadOnlyList<string> Unmeasured,
    bool LoadWasRun,
    (DateTime Start, DateTime End)? Soak = null,
    SoakDecision.Verdict? SoakVerdict = null,
    IReadOnlyList<SoakRun>? Soaks = null,
    SerialSheet? Serials = null,
    BenchSnapshot? Bench = null,
    IReadOnlyDictionary<string, BaselineExpectation>? Expected = null,
    bool IsInjectedTest = false,
    IReadOnlyDictionary<string, IReadOnlyList<MediaCodec>>? Codecs = null,
    IReadOnlyList<WheaTally>? WheaByPart = null,
    IReadOnlyList<NpuDevice>? Npus = null,
    ShopInfo? Shop = null,
    TestConditions? Conditions = null,
    ReportTemplate? Template = null,
    string LookupCode = "",
    IReadOnlyList<SmartLife>? Disks = null,
    GameFpsResult? Games = null,
    IReadOnlyList<GpuCapabilities>? GpuCaps = null,
    IReadOnlyList<string>? Observations = null,
    IReadOnlyList<CrashEvent>? Crashes = null,
    string? CrashNote = null,
    DateTime? CrashOldestSeen = null,
    int RailsRead = 0,
    IReadOnlyList<string>? RailsSeen = null,
    int FansRead = 0,
    int CpuFansRead = 0,
    IReadOnlyList<PcieFinding>? PcieFindings = null,
    PcieVerdict.SpeedJudgement? PcieSpeed = null,
    IReadOnlyList<MemoryFinding>? MemoryFindings = null,
    IReadOnlyList<StorageSpeed>? StorageSpeeds = null,
    IReadOnlyList<DiskSelfTest>? SelfTests = null,
    IReadOnlyList<DiskErrorLog>? ErrorLogs = null,
    IReadOnlyList<(int Disk, string Model, NvmeController)>? Controllers = null,
    IReadOnlyList<(string Model, AtaHealth)>? AtaHealths = null,
    IReadOnlyList<StorageChange>? StorageChanges = null,
    IReadOnlyList<SurfaceScanResult>? SurfaceScans = null,
    GradeProfile.CycleDone CycleDone = default,
    int RepeatRounds = 0,
    int RepeatPassed = 0,
    IReadOnlyList<SpecMatch>? SpecMatches = null,
    string OrderNo = "",
    IReadOnlyList<NetworkPort>? Networks = null,
    IReadOnlyList<DisplayInfo>? Displays = null,
    IReadOnlyList<UsbController>? UsbControllers = null,
    IReadOnlyList<AudioDevice>? AudioDevices = null,
    IReadOnlyList<WirelessDevice>? Wireless = null,
    IReadOnlyList<FaultyDevice>? FaultyDevices = null,
    IReadOnlyList<MonitorEdid>? MonitorEdids = null,
    TpmState? Tpm = null,
    IReadOnlyList<PowerItem>? PowerItems = null,
    IReadOnlyList<string>? PowerNotCounted = null,
    string? PowerSpinUpNote = null,
    IReadOnlyList<(int Disk, string Model, SataLink)>? SataLinks = null,
    WriteSpeed? WriteSpeed = null,
    IReadOnlyList<MemorySpd>? MemorySpds = null,
    AudioEndpointScan? AudioOut = null,
    IReadOnlyDictionary<string, SmbiosSlot>? PcieSlots = null,
    IReadOnlyList<UsbHubScan>? UsbLinks = null,
    IReadOnlyList<string>? SensorFlakes = null,
    IReadOnlyList<string>? EnvironmentNotes = null,
    IReadOnlyList<(string Slot, float Peak)>? MemoryModulePeaks = null)
{
}
