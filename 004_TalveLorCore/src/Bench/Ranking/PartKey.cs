#nullable enable

namespace TalveLor.Core.Bench.Ranking
{
    /// <summary>
    /// 나눠 담기의 칸막이. <c>태그:제조사/모델</c> 한 줄로 적힌다.
    /// </summary>
    public sealed record PartKey(RankKind Kind, string Vendor, string Model)
    {
        /// <summary>태그·제조사·모델을 한 줄로 적은 값.</summary>
        public string Value => $"{Tag(Kind)}:{Vendor}/{Model}";

        public override string ToString() => Value;

        /// <summary>
        /// Any kind not listed here shares the "etc" tag, so two such keys differ only by vendor
        /// and model.
        /// </summary>
        internal static string Tag(RankKind k) => k switch
        {
            RankKind.Cpu => "cpu",
            RankKind.Gpu => "gpu",
            RankKind.Storage => "ssd",
            _ => "etc",
        };
    }
}
