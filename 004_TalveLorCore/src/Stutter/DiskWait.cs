using System;

namespace TalveLor.Core.Stutter;

/// <summary>
/// 디스크 입출력 한 건의 대기 시간 (밀리초).
///
///     TotalMs   : 전체 대기 시간
///     ServiceMs : 그 가운데 저장장치가 처리한 시간
/// </summary>
public readonly record struct DiskWait(double TotalMs, double ServiceMs)
{
    /// 저장장치에 보내기 전 대기열에 머문 시간
    public double QueueMs => Math.Max(0, TotalMs - ServiceMs);

    /// 대기열 대기가 장치 시간보다 길면 대기열 쪽으로 본다.
    public bool IsQueueBound => QueueMs > ServiceMs;
}
