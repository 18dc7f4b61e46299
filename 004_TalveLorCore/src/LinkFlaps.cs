using System;
using System.Collections.Generic;

namespace TalveLor.Core;

/// <summary>랜카드에 쌓인 링크 이벤트(횟수·날짜).</summary>
/// <param name="Kind">종류.</param>
/// <param name="Device">장치명.</param>
/// <param name="Events">횟수.</param>
/// <param name="LastAt">가장 최근 이벤트 시각.</param>
public sealed record LinkFlap(string Kind, string Device, int Events, DateTime? LastAt)
{
    /// <summary>제출·이력 문구 — 한 줄.</summary>
    public string Describe() =>
        Kind + " — " + Device + " · " + Events + "회" +
        (LastAt is { } d ? $" (마지막 {d:MM-dd HH:mm})" : "");
}

/// <summary>
/// 관찰 결과 한 벌. <b>못 읽은 칸(<see cref="Unreadable"/>)과 0건은 다르다.</b>
/// </summary>
/// <param name="BootsExcluded">걸러 낸 건수.</param>
public sealed record LinkScan(IReadOnlyList<LinkFlap> Flaps, IReadOnlyList<string> Unreadable, int BootsExcluded)
{
    /// <summary>못 읽은 자리가 있는가.</summary>
    public bool AnyUnreadable => Unreadable.Count > 0;
}
