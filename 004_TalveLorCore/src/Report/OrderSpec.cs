using System.Text.Json;

namespace TalveLor.Core.Report;

/// <summary>주문서 한 항목과 실물의 대조 한 줄.</summary>
public sealed record SpecMatch(string Item, string Ordered, string Detected, MatchState State)
{
    /// <summary>주문과 실물이 분명히 다르다 — 「확인 필요」는 여기에 들지 않는다.</summary>
    public bool IsMismatch => State == MatchState.Different;
}

/// <summary>
/// 주문서(order.json) — 손님이 주문한 부품. 예:
/// <c>{"orderNo":"A-1024","cpu":"Ryzen 7 7800X3D","gpu":"RTX 4070","memory":"32GB DDR5","board":"B650M","storage":"990 PRO 1TB"}</c>.
/// 비운 항목은 대조하지 않는다.
/// </summary>
public sealed record OrderSpec(string OrderNo = "", string Cpu = "", string Gpu = "", string Memory = "",
    string Board = "", string Storage = "")
{
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>주문서를 읽는다. 파일이 없으면 null, 읽지 못하거나 형식이 틀리면 IOException.</summary>
    public static OrderSpec? Load(string path)
    {
        if (!File.Exists(path)) return null;
        try { return JsonSerializer.Deserialize<OrderSpec>(File.ReadAllText(path), Json) ?? new OrderSpec(); }
        catch (JsonException ex) { throw new IOException("주문서 형식이 잘못됐습니다: " + ex.Message, ex); }
    }

    /// <summary>주문서의 항목마다 스캔에서 찾은 것과 견준다.</summary>
    public IReadOnlyList<SpecMatch> Compare(SystemSnapshot s)
    {
        var memory = s.Memory.Count == 0 ? ""
            : $"{s.TotalMemoryGb:0}GB {s.Memory.Select(m => m.GenerationName).FirstOrDefault(g => g != null)}".Trim();
        var list = new List<SpecMatch>();
        void Add(string item, string? ordered, string detected)
        {
            if (string.IsNullOrWhiteSpace(ordered)) return;
            list.Add(new SpecMatch(item, ordered.Trim(), detected, Judge(ordered, detected, item == "메모리")));
        }
        Add("CPU", Cpu, s.Cpu.Name);
        Add("그래픽카드", Gpu, string.Join(" / ", s.Gpus.Select(g => g.Name)));
        Add("메모리", Memory, memory);
        Add("메인보드", Board, $"{s.Board.Manufacturer} {s.Board.Product}".Trim());
        Add("저장장치", Storage, string.Join(" / ", s.Storage.Select(x => x.Model)));
        return list;
    }

    /// <summary>
    /// 주문한 글자가 실물 이름에 통째로 들어 있으면 일치. 모델 번호(숫자 셋 이상)가 실물 어디에도 없거나
    /// 메모리 용량이 다르면 다름. 그 밖에는 단정하지 않고 「확인 필요」.
    /// </summary>
    internal static MatchState Judge(string ordered, string detected, bool capacity)
    {
        string o = Norm(ordered), d = Norm(detected);
        if (d.Length == 0) return MatchState.Unsure;
        if (d.Contains(o, StringComparison.Ordinal)) return MatchState.Same;
        if (capacity)
            return Gb(o) is { } og && Gb(d) is { } dg && og != dg ? MatchState.Different : MatchState.Unsure;
        var numbers = ordered.Split(' ', '-', '/', '(', ')').Select(Norm).Where(t => t.Count(char.IsDigit) >= 3).ToList();
        return numbers.Count > 0 && numbers.All(n => !d.Contains(n, StringComparison.Ordinal))
            ? MatchState.Different : MatchState.Unsure;
    }

    private static string Norm(string s) => new((s ?? "").ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());

    private static int? Gb(string norm)
    {
        int at = norm.IndexOf("gb", StringComparison.Ordinal);
        int start = at;
        while (start > 0 && char.IsDigit(norm[start - 1])) start--;
        return at > start ? int.Parse(norm[start..at]) : null;
    }
}
