using TalveLor.Core.Bench;

namespace TalveLor.Core.Report;

/// <summary>
/// 메모리 슬롯에 붙이는 라벨.
///
/// 그림에서는 보드가 보고한 채널을 우선하고, 채널이 없으면 그 장치의 뱅크에서 채널을 따온다.
/// 슬롯을 못 읽었거나 비었거나 중복이면 읽은 순서(`#N`)를 쓰고 <see cref="Ambiguous"/> 로 표시한다.
/// </summary>
/// <param name="Short">그림 글머리 — 채널과 번호(`A1`), 또는 읽은 순서(`#1`).</param>
/// <param name="Full">보드가 보고한 슬롯 이름, 또는 읽은 순서를 적은 설명.</param>
/// <param name="ChannelKnown">채널까지 읽었나.</param>
/// <param name="Ambiguous">어느 슬롯에 꽂혔는지 알 수 없어 읽은 순서로 이름을 붙였다.</param>
public sealed record SlotLabel(
    string Short, string Full, bool ChannelKnown, bool Ambiguous,
    ChannelSource Source = ChannelSource.None,
    int? Controller = null, char? Channel = null, int? Index = null);

public static class SlotLabels
{
    /// <summary>계획에 적는 한 자리의 이름.</summary>
    public static string PartLabel(SlotLabel l) => "메모리 [" + l.Full + "]";

    public static IReadOnlyList<SlotLabel> For(IReadOnlyList<MemoryModule> mem)
    {
        // Null or empty input yields an empty list; Legend and LegendNote then return an empty
        // string.
        if (mem == null || mem.Count == 0) return Array.Empty<SlotLabel>();
        var raw = mem.Select(m => (m.Slot ?? "").Trim()).ToArray();
        // Slot names that occur more than once, ignoring case; blank names are excluded here
        // because they are flagged separately as unreadable.
        var dup = raw.Where(r => r.Length > 0)
            .GroupBy(r => r, StringComparer.OrdinalIgnoreCase)
            .Where(g => g.Count() > 1).Select(g => g.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);

        var labels = new List<SlotLabel>(mem.Count);
        for (int i = 0; i < mem.Count; i++)
        {
            var s = MemoryTheory.ParseSlot(mem[i].Slot);
            char? ch = s.Channel; int? idx = s.Index;
            var src = ch.HasValue ? ChannelSource.Device : ChannelSource.None;
            // `{채널}{번호}` — 채널이 없으면 뱅크(`BANK 0`)에서 따온다.
            if (ch is null)
            {
                // Bank text is only used for its channel letter; any number it carries is dropped,
                // so a bank-derived label shows the letter alone, e.g. "BANK 0" never yields a
                // slot number.
                var bank = MemoryTheory.ParseSlot(mem[i].Bank).Channel;
                if (bank is char b) { ch = b; idx = null; src = ChannelSource.Bank; }
            }
            string code = ch is char c ? c + (idx is int n ? n.ToString() : "") : (idx is int q ? q.ToString() : "");
            // A label falls back to read order when the slot text is blank, repeats another
            // module's slot text (case-insensitive), or parses to neither channel nor number.
            bool ambiguous = raw[i].Length == 0 || dup.Contains(raw[i]) || code.Length == 0;
            string full;
            if (ambiguous)
            {
                // 슬롯을 못 읽었거나 비었거나 중복이면 읽은 순서를 이름표로 쓴다.
                code = "#" + (i + 1);
                // Read order is 1-based, so the third module becomes "#3" whether or not its raw
                // name is kept in the full text.
                full = raw[i].Length > 0 ? $"{raw[i]} (읽은 순서 {i + 1}번째)" : $"{i + 1}번";
                // Parsed channel and index are cleared so a read-order label never claims a
                // channel, which keeps Legend and LegendNote in their "#번호" branch.
                ch = null; src = ChannelSource.None; idx = null;
            }
            else
            {
                full = raw[i];
            }
            // `s` 는 `ParseSlot` 이 내놓은 값이다 — 뱅크에서 채널을 보강해도 컨트롤러는 그대로.
            labels.Add(new SlotLabel(code, full, ch.HasValue, ambiguous, src, s.Controller, ch, idx));
        }
        return labels;
    }

    /// <summary>슬롯 이름을 구별할 수 없는 보드에 붙이는 설명.
    /// 그런 이름표가 없으면 `null`.</summary>
    public static string? AmbiguityNote(IReadOnlyList<SlotLabel> labels)
        => labels != null && labels.Any(l => l.Ambiguous)
            ? "이 보드는 메모리 슬롯을 서로 다른 이름으로 보고하지 않아, 어느 슬롯에 꽂혔는지 <b>알 수 없습니다</b>. 그림의 「#1·#2」는 <b>읽은 순서</b>이며 보드의 슬롯 번호가 아닙니다."
            : null;

    public static string Legend(IReadOnlyList<SlotLabel> labels)
    {
        if (labels.Count == 0) return "";
        // Any read-order label overrides the rest, since a single "#N" makes the whole picture's
        // numbers mean order rather than slots.
        if (labels.Any(l => l.Ambiguous)) return "#번호 = 읽은 순서";
        if (labels.All(l => l.Source == ChannelSource.Bank)) return "글자 = 채널(뱅크 표기)";
        if (labels.All(l => l.ChannelKnown))
            return labels.Any(l => l.Index.HasValue) ? "글자 = 채널 · 숫자 = 보드 보고값" : "글자 = 채널";
        // With mixed rows, some labels are digits only, so the key must explain both letters and
        // numbers.
        if (labels.Any(l => l.ChannelKnown)) return "글자 = 채널 · 숫자 = 보드 보고값";
        return "숫자 = 보드 보고값";
    }

    /// <summary>
    /// 범례(`Legend`)의 뒤에 덧붙이는 **주의** 한 줄.
    /// </summary>
    public static string LegendNote(IReadOnlyList<SlotLabel> labels)
    {
        if (labels.Count == 0) return "";
        if (labels.Any(l => l.Ambiguous))
            return "그림의 「#번호」는 우리가 읽은 순서입니다 — <b>보드에 인쇄된 슬롯 번호가 아닙니다.</b>";
        if (labels.All(l => l.Source == ChannelSource.Bank))
            return "채널은 보드의 <b>뱅크 표기</b>에서 읽었습니다. 슬롯 번호는 보드가 보고하지 않아 적지 않았습니다.";
        if (labels.All(l => l.ChannelKnown && !l.Index.HasValue))
            return "글자는 채널입니다. <b>슬롯 번호는 이 보드가 보고하지 않습니다.</b>";
        return "글자는 채널, 숫자는 <b>보드가 보고한 번호</b>입니다. 0 부터 세는 보드가 있어 <b>케이스·기판에 인쇄된 번호와 다를 수 있습니다.</b>";
    }
}
