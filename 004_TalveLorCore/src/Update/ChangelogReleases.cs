namespace TalveLor.Core.Update;

public static partial class Changelog
{
    // Only what the first commit states about its versions: 0.1.2608377 is the running build
    // (AppVersion.Current); the 0.1.2608338 and 0.1.2608328 lines repeat what ChangelogFigures
    // draws for them; the 0.1.2608377 lines are the summary notes marked v26.8.35 and v26.8.23
    // (SummaryHtml). No release date is stated, so each set carries the date of the commit that
    // holds it (2026-08-01).

    /// <summary>배포한 버전들, 최신이 맨 앞.</summary>
    public static IReadOnlyList<ChangeSet> All { get; } =
    [
        new("0.1.2608377", new DateOnly(2026, 8, 1), "요약본에 성적서와 같은 판정 도장",
        [
            new(ChangeKind.Added, "요약본 첫 장에 성적서와 같은 판정 도장을 찍습니다 — 글자만으로는 장식처럼 보였습니다"),
            new(ChangeKind.Fixed, "업체 정보를 등록하지 않았으면 요약본 머리에 기준 명칭을 찍습니다"),
        ]),
        new("0.1.2608338", new DateOnly(2026, 8, 1), "요약 성적서 구성",
        [
            new(ChangeKind.Added, "첫 장 상단에 큼지막한 합격 도장"),
            new(ChangeKind.Added, "부품 카드 7장 — 그림·이름·모델·판정 한 줄씩"),
            new(ChangeKind.Added, "부품마다 상태를 요약한 한 줄 설명 — 일반 손님이 10초면 읽을 수 있는 첫 장"),
        ]),
        new("0.1.2608328", new DateOnly(2026, 8, 1), "랜 연결 상태 판정",
        [
            new(ChangeKind.Fixed, "랜이 1Gbps 이상으로 연결되면 녹색 「연결됨」, 아니면 노란 「속도 확인」 — 2.5G 랜이 1Gbps 로 붙어도 정상으로 처리합니다"),
        ]),
    ];
}
