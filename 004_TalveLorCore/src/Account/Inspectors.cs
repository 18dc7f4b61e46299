using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core.Account;

/// <summary>
/// 점검자 = 이 PC를 점검·조작하고 동의서·보고서에 존함이 찍히는 사람.
/// </summary>
public sealed record Inspector(string Name, bool Active = true, DateTime? LastUsedAt = null)
{
    /// <summary>
    /// Names are matched by trimmed, lower-cased invariant key, so "Kim " and "kim" are the same
    /// person; null counts as an empty key.
    /// </summary>
    public static string Key(string name) => (name ?? "").Trim().ToLowerInvariant();
    public string Id => Key(Name);
}

/// <summary>
/// 점검자 목록. 목록은 줄지 않는다 — 떠나면 Active=false로 숨길 뿐이다.
/// </summary>
public sealed record Inspectors
{
    public const int Max = 200;          // 목록 상한 — 차면 더 추가하지 않는다
    public const int MaxNameLen = 40;    // 꼬리표 — 이름 칸에 문장이 들어가면 카드가 망가진다

    public static Inspectors Empty { get; } = new();

    public IReadOnlyList<Inspector> List { get; init; } = Array.Empty<Inspector>();
    public string LastPicked { get; init; } = "";

    /// <summary>보일 사람들 — 돌아오면 Active만 세우면 되니 목록을 지우지 않는다(이력이 이어진다)</summary>
    public IReadOnlyList<Inspector> Working => List.Where(i => i.Active).ToArray();

    /// <summary>기본값 — 직전에 고른 사람, 없으면 마지막에 쓴 사람, 그도 없으면 첫 사람</summary>
    public string Preferred
    {
        get
        {
            var k = Inspector.Key(LastPicked);
            var hit = Working.FirstOrDefault(i => i.Id == k);
            if (hit is not null) return hit.Name;
            // The retired are skipped here too; never-used people sort as DateTime.MinValue, and a
            // stable sort leaves them in list order, so the first listed wins.
            return Working.OrderByDescending(i => i.LastUsedAt ?? DateTime.MinValue).FirstOrDefault()?.Name ?? "";
        }
    }

    public bool Has(string name)
    {
        var k = Inspector.Key(name);
        // A blank name is never "present", even if an entry somehow has an empty key.
        return k.Length > 0 && Working.Any(i => i.Id == k);
    }

    /// <summary>직접 적어 넣은 이름 — 목록에 없으면 추가하고, 쉬는 사람이면 되살린다</summary>
    public Inspectors Add(string name)
    {
        var n = Clean(name);
        if (n.Length == 0) return this;
        var k = Inspector.Key(n);
        var list = List.ToList();
        var at = list.FindIndex(i => i.Id == k);
        // A re-entered name revives a retired person and takes the new spelling, without counting
        // toward Max.
        if (at >= 0) { list[at] = list[at] with { Name = n, Active = true }; return this with { List = list }; }
        // A full list silently ignores a new name, returning this instance unchanged.
        if (list.Count >= Max) return this;
        list.Add(new Inspector(n));
        return this with { List = list };
    }

    /// <summary>쉬는 사람 — 동의서·보고서에서 자동으로 기본값이 되지 않는다(고르면 다시 뜬다)</summary>
    public Inspectors Retire(string name)
    {
        var k = Inspector.Key(name);
        if (k.Length == 0) return this;
        var list = List.ToList();
        var at = list.FindIndex(i => i.Id == k);
        if (at < 0) return this;
        list[at] = list[at] with { Active = false };
        return this with { List = list };
    }

    public Inspectors Used(string name, DateTime at)
    {
        var n = Clean(name);
        if (n.Length == 0) return this;
        // Adding first means a name typed in for the first time also gets recorded, revived and
        // timestamped; if Max is reached it stays unlisted but still becomes LastPicked.
        var self = Add(n);
        var k = Inspector.Key(n);
        var list = self.List.ToList();
        var i = list.FindIndex(x => x.Id == k);
        if (i >= 0) list[i] = list[i] with { LastUsedAt = at };
        return self with { List = list, LastPicked = n };
    }

    /// <summary>줄바꿈·앞뒤 공백 제거 + MaxNameLen자. 붙여넣기로 문장·줄바꿈이 들어와도 꼬리표엔 한 줄만.</summary>
    public static string Clean(string name)
    {
        var s = (name ?? "").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        while (s.Contains("  ", StringComparison.Ordinal)) s = s.Replace("  ", " ", StringComparison.Ordinal);
        // Trimming after the cut removes a space left at position MaxNameLen, so the result can be
        // shorter than 40.
        return s.Length <= MaxNameLen ? s : s[..MaxNameLen].Trim();
    }
}
