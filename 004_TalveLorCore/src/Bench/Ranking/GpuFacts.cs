/*
 * Builds the facts recorded for one GPU benchmark result from a GpuContext, keyed by the part key
 * that PartKeys.Gpu derives from the GPU name. Of pairs that key with a fixed list of facts, each
 * tagged Key, Note or Disqualify. Small helper methods turn raw readings such as byte counts, link
 * state, driver strings and nullable flags into short labels. A helper returns null when its
 * reading is missing or zero, so that fact carries no value rather than a guessed one.
 */
#nullable enable

using System;
using System.Collections.Generic;

namespace TalveLor.Core.Bench.Ranking
{
    public static class GpuFacts
    {
        public static FactSet? Of(GpuContext c)
        {
            var p = PartKeys.Gpu(c.Gpu.Name);
            // A name that PartKeys.Gpu cannot key yields no FactSet at all, so no facts are built
            // for it.
            if (p is null) return null;

            var f = new List<Fact>
            {
                new("vram", "전용 메모리", VramBucket(c.Gpu.VramBytes), FactRole.Key,
                    "같은 칩이라도 8GB 판과 16GB 판은 무거운 장면에서 갈린다. 메모리가 모자라면 시스템 메모리로 넘어가 확 느려진다"),
                new("form", "장착 형태", FormBucket(c), FactRole.Key,
                    "노트북판은 전력 한계가 데스크톱의 절반 안팎이다. 이름이 같아도 다른 물건이라 한 표에 넣을 수 없다"),
                new("link", "연결 속도", LinkBucket(c.Link), FactRole.Key,
                    "x16 카드가 x4 로 붙어 있는 PC 가 흔하다. M.2 를 더 꽂으면 레인을 뺏기는 보드가 많다"),
                new("rebar", "Resizable BAR", Yes(c.ResizableBar), FactRole.Key,
                    "켜면 CPU 가 VRAM 전체를 한 번에 볼 수 있어 장면에 따라 한 자릿수 퍼센트가 오른다"),
                new("batt", "전원 공급", BatteryBucket(c.OnBattery), FactRole.Key,
                    "배터리로 돌면 전력 한계가 크게 내려간다"),
                // 전력 등급 — 같은 이름이 아니라 같은 한계에서 돌린 결과만 비교한다. 이름까지 같아도 한계가 3배 갈라진다
                new("ppt", "전력 등급", PowerClass.Of(c.PeakPowerW), FactRole.Key,
                    "같은 이름의 카드가 전력 한계로 다른 물건이 된다. RTX 4060 노트북판은 노트북 모델에 따라 35W 부터 115W 까지 가고, "
                    + "데스크톱도 파트너 바이오스에 따라 한 자릿수~두 자릿수 퍼센트가 갈린다. 「노트북인가」(<c>form</c>)만으로는 "
                    + "그 안의 3배 차이를 못 가른다"),
                new("power", "전원 계획", CpuFacts.PowerBucket(c.PowerPlan), FactRole.Key,
                    "절전 계획은 그래픽 부스트도 함께 막는다"),

                new("board", "메인보드", CpuFacts.Blank(c.Board), FactRole.Note,
                    "슬롯 레인 배분과 전원 공급이 보드마다 다르다. 나중에 보드끼리 견주려면 이 칸이 있어야 한다"),
                new("bios", "바이오스", CpuFacts.Blank(c.BiosVersion), FactRole.Note,
                    "보드 바이오스가 Resizable BAR·레인 배분·PCIe 세대를 정한다"),
                new("drv", "드라이버", DriverBucket(c.Gpu.DriverVersion), FactRole.Note,
                    "드라이버 판에 따라 같은 카드가 몇 퍼센트씩 오르내린다. 줄을 나눌 만큼은 아니지만 값이 갈릴 때 근거가 된다"),
                new("clock", "최고 클럭", c.PeakClockMhz is > 0 ? $"{c.PeakClockMhz:0}MHz" : null, FactRole.Note,
                    "같은 카드라도 보드 파트너에 따라 공장 오버 폭이 다르다"),
                new("watt", "최고 전력", c.PeakPowerW is > 0 ? $"{c.PeakPowerW:0}W" : null, FactRole.Note,
                    "전력 한계가 낮게 잡힌 카드는 그만큼 덜 나온다"),
                new("temp", "최고 온도", c.PeakTempC is { } t ? $"{t:0.#}°C" : null, FactRole.Note,
                    "한계에 얼마나 가까웠는지를 보여 준다"),
                new("display", "화면 출력 겸용", Yes(c.SharedWithDisplay), FactRole.Note,
                    "화면을 함께 그리면 그만큼 성능을 나눠 쓴다"),

                new("dq.throttle", "온도 제한 걸림", c.ThrottledDuringRun ? "재는 도중 온도로 속도가 깎였습니다" : null,
                    FactRole.Disqualify, "케이스 통풍 문제지 그 카드의 실력이 아니다"),
                new("dq.err", "장치 오류 상태", c.Gpu.DeviceErrorCode != 0
                    ? $"장치 관리자가 오류 {c.Gpu.DeviceErrorCode}번을 보고했습니다" : null,
                    FactRole.Disqualify, "드라이버가 제대로 안 올라온 상태의 값은 그 카드의 값이 아니다"),
            };
            return new FactSet(p, f);
        }

        /// <summary>VRAM 전용 메모리는 같은 칩이라도 8G 판과 16G 판을 갈라야 무거운 장면에서의 낙폭이 갈린다.</summary>
        internal static string? VramBucket(ulong bytes)
        {
            // Zero bytes is treated as an unknown size rather than a tiny card.
            if (bytes == 0) return null;
            // Converts bytes to GiB. For example, 8589934592 bytes is exactly 8.0, which falls
            // under 9.5 and becomes "8g".
            var gb = bytes / 1024d / 1024 / 1024;
            // Each cutoff sits between two common sizes, so a reported size slightly below its
            // nominal value still lands in the right bucket. For example, 7.9 GiB gives "8g", 11.5
            // GiB gives "12g", and anything from 26 up gives "32g+".
            return gb switch
            {
                < 1.5 => "1g",
                < 2.5 => "2g",
                < 3.5 => "3g",
                < 5 => "4g",
                < 7 => "6g",
                < 9.5 => "8g",
                < 11.5 => "10g",
                < 14 => "12g",
                < 18 => "16g",
                < 26 => "24g",
                _ => "32g+",
            };
        }

        /// <summary>
        /// Checks run in a fixed order: an integrated-graphics name wins over the IsLaptop flag,
        /// and the flag wins over name markers. With none of these, the result is null rather than
        /// "desktop".
        /// </summary>
        internal static string? FormBucket(GpuContext c)
        {
            if (IsIntegrated(c.Gpu.Name)) return "igpu";
            if (c.IsLaptop is { } lap) return lap ? "laptop" : "desktop";
            // 이름으로 짐작
            var n = c.Gpu.Name.ToLowerInvariant();
            // Lowercasing first makes these marker checks case-insensitive, so "Max-Q" still
            // matches.
            return n.Contains("laptop", StringComparison.Ordinal)
                   || n.Contains("max-q", StringComparison.Ordinal)
                   || n.Contains("mobile", StringComparison.Ordinal)
                ? "laptop" : null;
        }

        /// <summary>
        /// 이름에 든 글자로 내장 그래픽인지 가른다.
        /// </summary>
        internal static bool IsIntegrated(string name)
        {
            // A null name becomes empty and is never counted as integrated.
            var n = (name ?? "").ToLowerInvariant();
            if (n.Length == 0) return false;
            if (n.Contains("uhd", StringComparison.Ordinal)  // Intel UHD Graphics
                || n.Contains("iris", StringComparison.Ordinal)
                || n.Contains("hd graphics", StringComparison.Ordinal)) return true;
            // AMD APU 의 Vega 내장 그래픽
            if (n.Contains("vega", StringComparison.Ordinal) && n.Contains("radeon", StringComparison.Ordinal)
                && !n.Contains("rx vega 5", StringComparison.Ordinal)   // RX Vega 56/64 와 가른다
                && !n.Contains("vega frontier", StringComparison.Ordinal)) return true;
            // Matches names like "radeon 780m": three digits directly followed by m and a word
            // boundary.
            if (System.Text.RegularExpressions.Regex.IsMatch(n, @"radeon\s+\d{3}m\b")) return true;
            // 「Radeon Graphics」 — 이름이 이것뿐이면 내장으로 본다
            return n.Trim() is "amd radeon graphics" or "radeon graphics";
        }

        internal static string? LinkBucket(PcieLink? l)
        {
            // If the link is null, the first test is already true and returns null before
            // l.CurrentWidth is read. Otherwise both generation and width must be positive, so gen
            // 4 at width 8 gives "g4x8".
            if (l?.CurrentSpeedGen is not > 0 || l.CurrentWidth is not > 0) return null;
            return $"g{l.CurrentSpeedGen}x{l.CurrentWidth}";
        }

        /// <summary>"32.0.15.6094" 같은 긴 버전에서 <c>32.0</c> 까지만 남긴다 — 줄을 가르지 않고 칸에만 쓴다.</summary>
        internal static string? DriverBucket(string? v)
        {
            // A null or whitespace-only driver string gives null.
            var t = (v ?? "").Trim();
            if (t.Length == 0) return null;
            var parts = t.Split('.');
            // "32.0.15.6094" becomes "32.0", and a single-part string like "551" is returned
            // unchanged.
            return parts.Length >= 2 ? $"{parts[0]}.{parts[1]}" : t;
        }

        /// <summary>
        /// Keeps three states: null stays null (unknown), while true and false become "on" and
        /// "off".
        /// </summary>
        internal static string? Yes(bool? v) => v is null ? null : (v.Value ? "on" : "off");

        /// <summary>
        /// Same three-state mapping: unknown stays null, otherwise "battery" or "wall".
        /// </summary>
        internal static string? BatteryBucket(bool? onBattery) =>
            onBattery is null ? null : (onBattery.Value ? "battery" : "wall");
    }
}
