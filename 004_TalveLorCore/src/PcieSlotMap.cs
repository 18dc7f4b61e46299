namespace TalveLor.Core;

/// <summary>PCIe 장치 ↔ 보드가 이름 붙인 확장 슬롯.</summary>
public static class PcieSlotMap
{
    /// <summary>
    /// 장치(InstanceId)마다 꽂힌 슬롯. 슬롯 표의 PCI 주소가 장치 자신이나 그 위 포트의 주소와 같으면 그 칸이다.
    /// </summary>
    public static IReadOnlyDictionary<string, SmbiosSlot> Resolve(
        IReadOnlyList<PcieLink> links, IReadOnlyList<SmbiosSlot> slots, Func<string, DevicePlace> locate)
    {
        var map = new Dictionary<string, SmbiosSlot>();
        foreach (var l in links)
        {
            if (string.IsNullOrEmpty(l.InstanceId) || map.ContainsKey(l.InstanceId)) continue;
            var place = locate(l.InstanceId);
            // Boards fill a slot's address with either the card in it or the port above the card.
            var hit = slots.FirstOrDefault(s => s.Address is { } a && (a == place.Self || a == place.Parent));
            if (hit != null) map[l.InstanceId] = hit;
        }
        return map;
    }

    /// <summary>카드마다 하나 — 같은 연결의 여러 기능 중 첫 기능만.</summary>
    public static IEnumerable<PcieLink> OnePerCard(IEnumerable<PcieLink> links) =>
        links.Where(l => l.IsPrimaryFunction).DistinctBy(l => l.LinkKey);

    /// <summary>예: "PCIEX16_1 (x16 슬롯)". 폭을 모르면 이름만.</summary>
    public static string Describe(SmbiosSlot slot) =>
        slot.Width.Length > 0 ? $"{slot.Designation} ({slot.Width} 슬롯)" : slot.Designation;
}
