/*
 * Decides whether a certification run may start given the machine's auto-logon state, and supplies
 * the notice shown before such a run plus a one-line consent record. Required reads the tier's
 * profile through CertPlan.ToProfile and takes its RebootCycle flag; Check(tier, ...) feeds that
 * flag into Check(bool, ...). Items turns a profile's name and total text into six heading/body
 * pairs. Record.Line formats an agreed consent, including the auto-logon state seen at that
 * moment.
 */
using System;
using System.Collections.Generic;
using TalveLor.Core.Certification;

namespace TalveLor.Core.Certification;

public static class CertAutoLogon
{
    public const int Version = 1;
    public const string Title = "이 등급은 자동 로그인이 켜져 있어야 합니다";

    public sealed record Item(string Head, string Body);
    public sealed record Answer(bool CanStart, bool MustWarn, string Reason);
    /// <summary>
    /// WasOn is three-valued: null means the setting could not be read, and Line prints a separate
    /// label for that case.
    /// </summary>
    public sealed record Record(CertTier Tier, DateTime At, string By, int Version, bool? WasOn)
    {
        /// <summary>
        /// Minute-precision timestamp, then the tier's display name from CertTiers, who agreed, the
        /// wording version and the state at the time.
        /// </summary>
        public string Line => $"{At:yyyy-MM-dd HH:mm} · {CertTiers.For(Tier).Name} 등급 자동 로그인 안내 동의 "
            + $"({By} · 문구 v{Version} · 그때 상태 "
            + (WasOn is null ? "읽지 못함" : WasOn.Value ? "켜짐" : "꺼짐") + ")";
    }

    /// <summary>
    /// True only for tiers whose profile includes a reboot cycle; every other tier skips the
    /// auto-logon gate entirely.
    /// </summary>
    public static bool Required(CertTier tier) => CertPlan.ToProfile(tier).RebootCycle;

    public static IReadOnlyList<Item> Items(CertTierProfile tier) => Items(tier.Name, tier.TotalText);

    public static IReadOnlyList<Item> Items(string name, string totalText) =>
    [
        new("왜 필요한가",
            $"{name}({totalText})은 검사 중에 PC 를 다시 시작합니다. 재시작 뒤 자동으로 로그인되지 않으면 잠금 화면에서 멈추고, 그대로 아침을 맞습니다."),
        new("무엇이 바뀌나",
            "윈도우 자동 로그인이 켜지면 전원을 켤 때 암호를 묻지 않습니다. 그 PC 앞에 앉는 사람은 누구나 바로 들어갑니다. 암호는 윈도우가 저장해 둡니다."),
        new("우리가 켜 드리지 않습니다",
            "보안을 낮추는 설정이라 저희가 대신 바꾸지 않습니다. 검사를 맡기시는 분이 직접 켜 주셔야 합니다."),
        new("켜는 법",
            "실행창(Win+R)에 netplwiz 를 입력 → 사용자 계정을 고르고 「사용자 이름과 암호를 입력해야 함」 체크를 해제 → 암호를 한 번 입력."),
        new("검사가 끝나면",
            "반드시 다시 켜 주십시오 — 같은 창에서 체크를 되돌리면 됩니다. 저희가 자동으로 되돌리지 않습니다."),
        new("안 켜고 하시려면",
            "골드 이하 등급은 재시작이 없어 자동 로그인이 필요 없습니다. 또는 재시작 시점에 사람이 PC 앞에서 로그인해 주셔도 됩니다.")
    ];

    /// <summary>시작 가능 여부 + 경고 필요 여부. 재시작 없는 등급은 무조건 통과.</summary>
    public static Answer Check(CertTier tier, bool? autoLogonOn) => Check(Required(tier), autoLogonOn);
    /// <summary>
    /// With a reboot planned: on starts silently, off blocks the run with a warning, and null
    /// (unreadable) lets it start but still warns.
    /// </summary>
    public static Answer Check(bool rebootPlanned, bool? autoLogonOn)
    {
        // Tiers without a reboot pass with no warning even when auto-logon is off or unknown.
        if (!rebootPlanned) return new(true, false, "");
        return autoLogonOn switch
        {
            true => new(true, false, ""),
            false => new(false, true, "자동 로그인이 꺼져 있습니다. 이 등급은 검사 중에 PC 를 다시 시작하므로, 켜지 않으면 그 지점에서 멈춥니다."),
            null => new(true, true, "자동 로그인 설정을 읽지 못했습니다. 켜져 있는지 먼저 확인해 주십시오 — 꺼져 있으면 재시작 지점에서 멈춥니다.")
        };
    }
}
