/*
 * Supplies the check grades shown to the user, either four paid tiers or a single free tier. Both
 * lists are built once, and For returns one of them whole.
 */
using System.Collections.Generic;

namespace TalveLor.Core;

public readonly record struct GradeItem(
    CheckGrade Grade,
    string Name,
    string? Builds,
    IReadOnlyList<string> Adds,
    string? Note);

public static class GradeCatalog
{
    /// <summary>무료 검사만 하는 장치에서 유료 나열을 노출하면 수집하지도 않은 항목을 내세우는 문구가 된다.
    /// 개별 항목이 아니라 층 전체를 가른다.</summary>
    public static IReadOnlyList<GradeItem> For(bool canRunCertTiers) =>
        canRunCertTiers ? Paid : Free;

    /// <summary>
    /// Paid tiers run from basic to shipping certification, and each entry's Builds text names the
    /// tier it extends.
    /// </summary>
    private static IReadOnlyList<GradeItem> Build(bool canRunCertTiers)
    {
        if (canRunCertTiers)
        {
            return new List<GradeItem>
            {
                new(CheckGrade.Basic, "기본", null,
                    new[] { "부품 인식·연결 속도", "명백한 초기 불량", "저장장치 상태" }, null),
                new(CheckGrade.Standard, "표준", "기본 검사 전부에 더해",
                    new[] { "코어별 순차 부하" }, "특정 코어 하나만 불량인 경우를 잡습니다."),
                new(CheckGrade.Precision, "정밀", "표준 검사 전부에 더해",
                    new[] { "메모리 정밀 검사", "CPU·그래픽카드 동시 최대 부하" }, null),
                new(CheckGrade.Certified, "출고 인증", "정밀 검사 전부에 더해",
                    new[] { "성능 실측" }, "고객에게 성적서를 드릴 때 씁니다."),
            }.AsReadOnly();
        }

        // The single free entry takes its name from GradeProfile.FreeQuick, and its note says no
        // verdict is given.
        return new List<GradeItem>
        {
            new(CheckGrade.Basic, GradeProfile.FreeQuick().DisplayName, null,
                new[] { "부품 인식·연결 속도", "메모리", "CPU·그래픽카드", "저장장치" }, "판정은 하지 않습니다."),
        }.AsReadOnly();
    }

    private static readonly IReadOnlyList<GradeItem> Paid = Build(true);

    /// <summary>
    /// Build(false) calls GradeProfile.FreeQuick during type initialization.
    /// </summary>
    private static readonly IReadOnlyList<GradeItem> Free = Build(false);
}
