/*
 * Holds the fixed Korean sentences shown to the user for stutter results, each cause having a
 * "What" line describing the symptom and a "Next" line suggesting a step. For turns a Cause into
 * one such pair, and All exposes the paired sentences as one flat list. Everything is a
 * compile-time constant or built once, so no state changes after the type is initialized.
 */
using System;

namespace TalveLor.Core.Stutter;

public static class StutterText
{
    /// <summary>
    /// Constants go in pairs sharing a prefix, with the What line first and its matching Next line
    /// after it.
    /// </summary>
    public const string NetworkWhat = "서버와 주고받는 시간이 들쭉날쭉합니다.";
    public const string NetworkNext = "네트워크 연결 상태를 확인해 보세요.";
    public const string DriverWhat = "특정 장치의 드라이버가 컴퓨터를 잠깐 붙듭니다.";
    public const string DriverNext = "해당 장치의 드라이버를 최신 버전으로 업데이트해 보세요.";
    public const string ThermalPowerWhat = "컴퓨터가 뜨겁거나 전력이 부족해 순간적으로 느려집니다.";
    public const string ThermalPowerNext = "통풍구를 막고 있는지, 전원 연결이 안정적인지 확인해 보세요.";
    public const string MemoryWhat = "메모리가 부족해 저장장치를 대신 사용 중입니다.";
    public const string MemoryNext = "메모리를 많이 쓰는 다른 프로그램을 닫아 보십시오.";
    public const string StorageWhat = "특정 파일에서 저장장치가 오래 걸립니다.";
    public const string StorageSlowNext = "그 프로그램을 더 빠른 저장장치로 옮겨 보십시오.";
    public const string StorageQueueNext = "동시에 파일을 읽는 프로그램을 줄여 보십시오.";
    public const string StorageNext = "해당 파일이 있는 저장장치 상태를 점검해 보세요.";
    public const string GpuWhat = "화면을 그리는 데 오래 걸리는 순간이 있습니다.";
    public const string GpuNext = "그래픽 드라이버를 최신 버전으로 업데이트해 보세요.";
    public const string OtherAppWhat = "백신 검사 같은 작업이 중간에 끼어듭니다.";
    public const string OtherAppNext = "백신 검사 시간을 게임 시간대 밖으로 미뤄 보세요.";
    public const string NarrowedWhat = "원인이 두 가지로 좁혀졌습니다.";
    public const string NarrowedNext = "연습 모드나 로딩 화면에서도 끊김이 있는지 확인해 보세요.";
    public const string SelfCpuWhat = "멈춘 순간에 바깥에서 방해한 것은 없었습니다.";
    public const string SelfCpuNext = "어디가 한계인지는 위 「어디가 한계인가」를 보십시오.";
    public const string NotSeenWhat = "재는 동안 증상이 나타나지 않았습니다.";
    public const string NotSeenNext = "증상이 나타나는 시간대에 다시 측정해 보세요.";

    /// <summary>
    /// Only six Cause values have a case here. Any other value throws ArgumentOutOfRangeException,
    /// so a new Cause member without a case fails at run time instead of showing blank text.
    /// </summary>
    public static (string What, string Next) For(Cause cause) => cause switch
    {
        Cause.Driver => (DriverWhat, DriverNext),
        Cause.Memory => (MemoryWhat, MemoryNext),
        Cause.Storage => (StorageWhat, StorageNext),
        Cause.OtherApp => (OtherAppWhat, OtherAppNext),
        Cause.SelfCpu => (SelfCpuWhat, SelfCpuNext),
        Cause.Unknown => (NotSeenWhat, NotSeenNext),
        _ => throw new ArgumentOutOfRangeException(nameof(cause), cause,
            "이 판정에 손님께 드릴 말이 없습니다 — StutterText 에 문안을 더하십시오"),
    };

    /// <summary>
    /// Created once with twenty entries: ten What/Next pairs, each What directly followed by its
    /// Next.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<string> All { get; } = new[]
    {
        NetworkWhat, NetworkNext, DriverWhat, DriverNext, ThermalPowerWhat, ThermalPowerNext,
        MemoryWhat, MemoryNext, StorageWhat, StorageNext, GpuWhat, GpuNext,
        OtherAppWhat, OtherAppNext, NarrowedWhat, NarrowedNext,
        SelfCpuWhat, SelfCpuNext, NotSeenWhat, NotSeenNext,
    };
}
