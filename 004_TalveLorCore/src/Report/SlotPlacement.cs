using TalveLor.Core.Bench;

namespace TalveLor.Core.Report;

/// <summary>
/// 메모리 슬롯을 실제 기판에서 차지하는 <b>위치대로</b> 그릴 수 있는지, 그리지 못한다면 어떤 근거로 그리는지를 정한다.
///
/// 근거는 세 가지이고 <b>셋은 같은 가치가 아니다</b>.
///   1. <see cref="SlotCoord"/> <b>기판이 알려 줌(Positioned)</b> — 채널·칸이 그대로 위치다.
///   2. <see cref="SlotCoord.IsGrouped"/> <b>채널만 알려 줌(Grouped)</b> — 어느 채널에 꽂혔는지는 진짜다.
///      다만 그림의 <b>좌우 순서</b>는 실제 기판 순서가 아니다.
///   3. 둘 다 없으면 <b>읽은 순서(ReadOrder)</b> — 도면 위치가 아니다.
/// </summary>
public static class SlotPlacement
{
    /// <summary>A4 한 장에 담을 최대 칸 수. 넘치면 앞쪽만 그리고, 그 사실을 캡션에 적는다.</summary>
    public const int MaxDrawn = 8;

    /// <summary>커넥터 수만 알고 몇 번에 꽂혔는지 모를 때 그리는 칸의 <b>명사구식 캡션</b>(필드 라벨 다음에 놓인다).</summary>
    public const string UnplacedCaption = "빈 자리(위치 미상)";

    public static SlotPlan Plan(IReadOnlyList<MemoryModule> mem, int slotsTotal, IReadOnlyList<SlotLabel> labels)
    {
        // An empty list means nothing could be read, so the caption says the board may still have
        // faults.
        if (mem == null || mem.Count == 0)
            return new SlotPlan(SlotPlacementMode.None, Array.Empty<SlotCell>(),
                "메모리 목록을 읽지 못해 슬롯을 그리지 않았습니다 — <b>이상이 없다는 뜻이 아닙니다.</b>");

        var coords = mem.Select(m => MemoryTheory.ParseSlot(m.Slot)).ToList();

        // Positioned mode needs every module to parse to a position and no two modules to share a
        // cell; one collision or gap drops the whole list to grouped or read order.
        if (coords.All(c => c.IsPositioned) &&
            coords.Select(c => c.Cell).Distinct().Count() == coords.Count)
        {
            var groups = coords.Select((c, i) => new { c.ChannelKey, c.Controller, Ch = c.Channel!.Value, Idx = c.Index!.Value, Label = i })
                               .GroupBy(x => x.ChannelKey, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
            // The controller number is shown in captions only when more than one controller
            // appears; a missing controller counts as 0.
            bool multiCtrl = groups.Select(g => g.First().Controller ?? 0).Distinct().Count() > 1;

            // 채널마다 칸 수가 같고 칸 번호의 시작(0 또는 1)이 하나로 정해지면 빈 칸까지 채널별로 펼쳐 그린다.
            int? perCh = null;
            int? firstIdx = null;
            // Expanding every channel to the same count needs at least two channels, enough total
            // slots for all modules, and an even split; with one channel or an uneven count the
            // board's own slot list is all there is.
            if (groups.Count >= 2 && slotsTotal >= mem.Count && slotsTotal % groups.Count == 0)
            {
                int p = slotsTotal / groups.Count;
                var idxs = coords.Select(c => c.Index!.Value).ToList();
                // Only one index base may fit. With 2 channels and 4 slots each has p=2; indexes
                // {1,2} fit base 1 only, but {0,1} fit both bases, so the layout stays unexpanded.
                var basesFit = new[] { 0, 1 }.Where(b => idxs.All(v => v >= b && v <= b + p - 1)).ToList();
                // A full expansion wider than MaxDrawn would be cut off mid-channel, so it is
                // skipped and only the filled cells are drawn.
                if (basesFit.Count == 1 && p * groups.Count <= MaxDrawn)
                {
                    perCh = p;
                    firstIdx = basesFit[0];
                }
            }

            var cells = new List<SlotCell>();
            foreach (var g in groups)
            {
                string caption = Caption(g.First().Controller, g.First().Ch, multiCtrl);
                if (perCh is int per && firstIdx is int start)
                {
                    for (int n = start; n < start + per; n++)
                    {
                        // Cells with no module at that index get a null label and a caption made
                        // of channel letter plus index, so an empty position keeps its real place.
                        int? label = g.Where(x => x.Idx == n).Select(x => (int?)x.Label).FirstOrDefault();
                        cells.Add(new SlotCell(caption, label, label is int l ? labels[l].Short : $"{g.First().Ch}{n}"));
                    }
                    continue;
                }
                foreach (var x in g.OrderBy(x => x.Idx))
                    cells.Add(new SlotCell(caption, x.Label, labels[x.Label].Short));
            }

            string? caveat = null;
            // Empty cells are appended at the end only when the layout was not expanded; an
            // expanded layout already drew them in place.
            if (perCh == null && slotsTotal > mem.Count)
            {
                AddUnplaced(cells, slotsTotal - mem.Count);
                caveat = $"이 보드에는 메모리 슬롯이 {slotsTotal}자리 있고 그중 {mem.Count}자리가 채워져 있습니다. 빈 {slotsTotal - mem.Count}자리는 <b>개수만 맞고</b>, "
                       + "<b>어느 자리가 비었는지는 보드가 알려 주지 않습니다</b> — 그림의 오른쪽 끝에 모아 그렸을 뿐입니다.";
            }
            else if (perCh == null && slotsTotal == 0)
            {
                caveat = "이 보드는 슬롯 총 개수를 보고하지 않아 <b>꽂혀 있는 것만</b> 그렸습니다.";
            }

            return Trimmed(SlotPlacementMode.Positioned, cells, caveat, mem.Count);
        }

        // 채널·칸이 어긋나(구멍·충돌) 도면 위치로 그릴 수 없으면 채널별로만 묶는다 — 채널의 뜻은 정확하다.
        if (coords.All(c => c.IsGrouped))
        {
            var x = new
            {
                multiCtrl = coords.Select(c => c.Controller ?? 0).Distinct().Count() > 1,
            };
            var cells = coords.Select((c, i) => new
            {
                c.ChannelKey, c.Controller, Ch = c.Channel!.Value, Idx = i,
            }).OrderBy(r => r.ChannelKey, StringComparer.Ordinal)
                .GroupBy(r => r.ChannelKey, StringComparer.Ordinal)
                .SelectMany(g => g.Select(r => new SlotCell(Caption(r.Controller, r.Ch, x.multiCtrl), r.Idx, labels[r.Idx].Short)))
                .ToList();
            // A negative or zero count adds nothing, so an unreported total or a full board draws
            // only the filled modules.
            AddUnplaced(cells, slotsTotal - mem.Count);
            return Trimmed(SlotPlacementMode.Grouped, cells,
                "이 보드는 <b>몇 번 자리</b>에 꽂혔는지는 보고하지 않아 채널별로만 묶어 그렸습니다. 그림의 좌우 순서는 실제 기판 순서가 아닙니다." + Empties(slotsTotal, mem.Count),
                mem.Count);
        }

        // 채널도, 숫자 칸도 없다 — <b>도면 위치로 그리지 않는다</b>(읽은 순서).
        var readOrder = Enumerable.Range(0, mem.Count).Select(i => new SlotCell("", i, labels[i].Short)).ToList();
        AddUnplaced(readOrder, slotsTotal - mem.Count);
        return Trimmed(SlotPlacementMode.ReadOrder, readOrder,
            "이 보드는 메모리 슬롯을 구분해 보고하지 않아 <b>읽은 순서</b>대로 그렸습니다. <b>그림의 위치는 실제 슬롯 위치가 아닙니다.</b>" + Empties(slotsTotal, mem.Count),
            mem.Count);
    }

    private static void AddUnplaced(List<SlotCell> cells, int howMany)
    {
        // Padding stops at MaxDrawn, so empty cells alone never trigger the truncation note.
        for (int i = 0; i < howMany && cells.Count < MaxDrawn; i++)
            cells.Add(new SlotCell(UnplacedCaption, null, ""));
    }

    /// <summary>슬롯 총 개수와 채워진 개수에 따라 캡션 끝에 붙이는 문장.</summary>
    private static string Empties(int slotsTotal, int filled)
    {
        if (slotsTotal <= 0)
            return " 이 보드는 슬롯 총 개수를 보고하지 않아 <b>빈 자리가 몇 개인지 모릅니다</b> — 꽂혀 있는 것만 그렸습니다.";
        if (slotsTotal <= filled)
            return $" 슬롯 {slotsTotal}자리가 <b>모두 채워져</b> 있습니다.";
        return $" 이 보드는 슬롯이 {slotsTotal}자리이고 그중 {filled}자리가 채워져 있습니다. "
             + $"빈 {slotsTotal - filled}자리는 <b>개수만 맞고 그림의 위치는 실제 자리가 아닙니다.</b>";
    }

    private static string Caption(int? ctrl, char ch, bool multiCtrl)
        => multiCtrl ? $"컨트롤러 {ctrl ?? 0} · 채널 {ch}" : $"채널 {ch}";

    /// <summary>칸이 <see cref="MaxDrawn"/>을 넘으면 앞쪽만 남기고, 잘랐다는 사실을 캡션에 덧붙인다.</summary>
    private static SlotPlan Trimmed(SlotPlacementMode mode, List<SlotCell> cells, string? caveat, int moduleCount)
    {
        if (cells.Count <= MaxDrawn)
            return new SlotPlan(mode, cells, caveat);

        // The note reports the module count, not the cell count, because only modules are listed
        // in the parts table.
        string note = $"메모리가 {moduleCount}개라 그림에는 앞 {MaxDrawn}자리만 그렸습니다 — " + "전체는 <b>02 부품 명세</b> 표에 있습니다.";
        // An existing caveat is kept and the truncation note follows it after a line break.
        return new SlotPlan(mode, cells.Take(MaxDrawn).ToList(), caveat == null ? note : caveat + "<br>" + note);
    }
}
