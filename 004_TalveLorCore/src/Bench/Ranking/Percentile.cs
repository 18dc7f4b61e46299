using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core.Bench.Ranking;

/// 내 값을 백분위로 — "상위 N%" 의 안과 밖 숫자가 이 한 군데서만 나온다.
/// UI 와 제출 둘 다 여기만 부르도록, 그래서 화면이 띄운 숫자와 서버에 올라간 숫자가
/// 같은 것이 되도록.
public static class Percentile
{
    /// 전체({all}) 중 {mine} 이 몇 % 자리인지. 낮을수록 좋은 지표(방울·지연·온도)는 뒤집는다.
    /// 같은 값이 여럿이면 절반씩 나눈다 — 1000점이 수두룩한 초반부에서 0% 로 튀지 않게.
    public static double? Of(IReadOnlyList<double> all, double mine, bool lowerIsBetter = false)
    {
        // Non-finite entries are dropped before counting, so the percentile is over finite values
        // only; an empty pool or non-finite score gives null rather than a number.
        var pool = all.Where(double.IsFinite).ToList();
        if (pool.Count == 0 || !double.IsFinite(mine)) return null;

        int below   = pool.Count(v => lowerIsBetter ? v > mine : v < mine);
        int equal   = pool.Count(v => Math.Abs(v - mine) < 1e-9);
        // Ties count half: with 10 values, 3 below and 2 equal, the result is (3 + 1) / 10 * 100 =
        // 40.
        return (below + equal / 2.0) / pool.Count * 100.0;
    }
}
