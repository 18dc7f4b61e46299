namespace TalveLor.Core.Account;

/// <summary>점검 시작 시 입력받는 점검자 및 매장 정보.</summary>
public sealed record InspectionContext(string Operator, ShopInfo Shop)
{
    /// <summary>입력값이 하나도 없을 때 쓰는 문맥.</summary>
    public static InspectionContext Anonymous { get; } = new("(미입력)", ShopInfo.None);
}
