/*
 * Maps a release version string to a ready-made HTML fragment that the changelog page places above
 * that version's list of changes. Each fragment is a figure box holding an inline SVG. For looks
 * the version up in ByVersion and returns an empty string when there is no entry, and
 * ChangelogPage.Render treats that as "no figure". The fragments are stored as finished markup and
 * appended to the page without escaping, so each must already be valid HTML. Lookup is an exact
 * ordinal match against ChangeSet.Version, and a null version throws from the dictionary lookup
 * instead of returning empty.
 */
namespace TalveLor.Core.Update;

/// <summary>
/// 패치 노트 페이지에서 버전 묶음 위에 붙는 그림(SVG) — 버전 문자열로 찾는다.
/// </summary>
public static class ChangelogFigures
{
    /// <summary>그 버전의 그림 HTML. 없으면 빈 문자열.</summary>
    public static string For(string version) =>
        ByVersion.TryGetValue(version, out string? html) ? html : "";

    /// <summary>
    /// Each value pairs a data-fig attribute with an SVG drawing of the same content. The attribute
    /// holds the figure as JSON, with its quotes written as &amp;quot; so it fits inside the
    /// double-quoted attribute. The SVG title id must match aria-labelledby, and each text carries
    /// its own data-i18n key. In the steps figure the dots are 92 units apart (cy 62, 154, 246),
    /// and each number sits 6 units lower. In the tree figure the question box is centred at 320,
    /// and both edges split at y 100 toward the answer-box centres, 30+280/2=170 and 330+280/2=470.
    /// A repeated key in this initializer silently replaces the earlier entry.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ByVersion { get; } =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["0.1.2608338"] =
                "<div class=\"figbox\" data-fig=\"{&quot;kind&quot;: &quot;steps&quot;, &quot;제목&quot;: &quot;요약 성적서 구성&quot;, "
                + "&quot;단계들&quot;: [{&quot;제목&quot;: &quot;합격 도장&quot;, &quot;설명&quot;: &quot;첫 장 상단에 큼지막한 통과 표시&quot;}, "
                + "{&quot;제목&quot;: &quot;부품 카드 7장&quot;, &quot;설명&quot;: &quot;그림·이름·모델·판정 한 줄씩&quot;}, "
                + "{&quot;제목&quot;: &quot;한 줄 설명&quot;, &quot;설명&quot;: &quot;각 부품 상태 요약 문구&quot;}], "
                + "&quot;캡션&quot;: &quot;일반 손님이 10초면 읽을 수 있는 첫 장&quot;}\">\n"
                + "<svg viewBox=\"0 0 640 310\" class=\"fig fig-steps\" role=\"img\" aria-labelledby=\"fig-cdf917e8\">\n"
                + "<title id=\"fig-cdf917e8\">요약 성적서 구성</title>\n"
                + "<text x=\"0\" y=\"18\" class=\"fig-title\" data-i18n=\"fig_cdf917e8_1\">요약 성적서 구성</text>\n"
                + "<line x1=\"28\" y1=\"34\" x2=\"28\" y2=\"270\" class=\"fig-rail\"/>\n"
                + "<circle cx=\"28\" cy=\"62\" r=\"15\" class=\"fig-dot\"/>\n"
                + "<text x=\"28\" y=\"68\" class=\"fig-num\" text-anchor=\"middle\" data-i18n=\"fig_cdf917e8_2\">1</text>\n"
                + "<text x=\"62\" y=\"62\" class=\"fig-step-t\" data-i18n=\"fig_cdf917e8_3\">합격 도장</text>\n"
                + "<text x=\"62\" y=\"88\" class=\"fig-step-d\" data-i18n=\"fig_cdf917e8_4\">첫 장 상단에 큼지막한 통과 표시</text>\n"
                + "<circle cx=\"28\" cy=\"154\" r=\"15\" class=\"fig-dot\"/>\n"
                + "<text x=\"28\" y=\"160\" class=\"fig-num\" text-anchor=\"middle\" data-i18n=\"fig_cdf917e8_5\">2</text>\n"
                + "<text x=\"62\" y=\"154\" class=\"fig-step-t\" data-i18n=\"fig_cdf917e8_6\">부품 카드 7장</text>\n"
                + "<text x=\"62\" y=\"180\" class=\"fig-step-d\" data-i18n=\"fig_cdf917e8_7\">그림·이름·모델·판정 한 줄씩</text>\n"
                + "<circle cx=\"28\" cy=\"246\" r=\"15\" class=\"fig-dot\"/>\n"
                + "<text x=\"28\" y=\"252\" class=\"fig-num\" text-anchor=\"middle\" data-i18n=\"fig_cdf917e8_8\">3</text>\n"
                + "<text x=\"62\" y=\"246\" class=\"fig-step-t\" data-i18n=\"fig_cdf917e8_9\">한 줄 설명</text>\n"
                + "<text x=\"62\" y=\"272\" class=\"fig-step-d\" data-i18n=\"fig_cdf917e8_10\">각 부품 상태 요약 문구</text>\n"
                + "<text x=\"0\" y=\"298\" class=\"fig-cap\" data-i18n=\"fig_cdf917e8_11\">일반 손님이 10초면 읽을 수 있는 첫 장</text>\n"
                + "</svg>\n"
                + "</div>",
            ["0.1.2608328"] =
                "<div class=\"figbox\" data-fig=\"{&quot;kind&quot;: &quot;tree&quot;, &quot;제목&quot;: &quot;랜 연결 상태 판정&quot;, "
                + "&quot;물음&quot;: &quot;1Gbps 이상으로 연결되었나요?&quot;, "
                + "&quot;가지들&quot;: [{&quot;답&quot;: &quot;예&quot;, &quot;결과&quot;: &quot;녹색 &#x27;연결됨&#x27;&quot;, &quot;색&quot;: &quot;ok&quot;}, "
                + "{&quot;답&quot;: &quot;아니오&quot;, &quot;결과&quot;: &quot;노란 &#x27;속도 확인&#x27;&quot;, &quot;색&quot;: &quot;warn&quot;}], "
                + "&quot;캡션&quot;: &quot;2.5G 랜이 1Gbps로 붙어도 정상 처리&quot;}\">\n"
                + "<svg viewBox=\"0 0 640 210\" class=\"fig fig-tree\" role=\"img\" aria-labelledby=\"fig-d104bf35\">\n"
                + "<title id=\"fig-d104bf35\">랜 연결 상태 판정</title>\n"
                + "<text x=\"0\" y=\"14\" class=\"fig-title\" data-i18n=\"fig_d104bf35_1\">랜 연결 상태 판정</text>\n"
                + "<rect x=\"170\" y=\"26\" width=\"300\" height=\"48\" rx=\"8\" class=\"fig-node fig-node-q\"/>\n"
                + "<text x=\"320\" y=\"56\" class=\"fig-node-t\" text-anchor=\"middle\" data-i18n=\"fig_d104bf35_2\">1Gbps 이상으로 연결되었나요?</text>\n"
                + "<path d=\"M 320 74 L 320 100 L 170 100 L 170 126\" class=\"fig-edge\"/>\n"
                + "<text x=\"170\" y=\"120\" class=\"fig-edge-t\" text-anchor=\"middle\" data-i18n=\"fig_d104bf35_3\">예</text>\n"
                + "<rect x=\"30\" y=\"126\" width=\"280\" height=\"56\" rx=\"8\" class=\"fig-node fig-node-ok\"/>\n"
                + "<text x=\"170\" y=\"158\" class=\"fig-node-t\" text-anchor=\"middle\" data-i18n=\"fig_d104bf35_4\">녹색 &#x27;연결됨&#x27;</text>\n"
                + "<path d=\"M 320 74 L 320 100 L 470 100 L 470 126\" class=\"fig-edge\"/>\n"
                + "<text x=\"470\" y=\"120\" class=\"fig-edge-t\" text-anchor=\"middle\" data-i18n=\"fig_d104bf35_5\">아니오</text>\n"
                + "<rect x=\"330\" y=\"126\" width=\"280\" height=\"56\" rx=\"8\" class=\"fig-node fig-node-warn\"/>\n"
                + "<text x=\"470\" y=\"158\" class=\"fig-node-t\" text-anchor=\"middle\" data-i18n=\"fig_d104bf35_6\">노란 &#x27;속도 확인&#x27;</text>\n"
                + "<text x=\"0\" y=\"202\" class=\"fig-cap\" data-i18n=\"fig_d104bf35_7\">2.5G 랜이 1Gbps로 붙어도 정상 처리</text>\n"
                + "</svg>\n"
                + "</div>",
        };
}
