namespace TalveLor.Core;

/// <summary>The user-visible wording of each edition. The free edition and the paid edition each have their own strings.</summary>
public static class EditionBrand
{
    /// <summary>The product's name as the user reads it.</summary>
    public static string Name => FeatureGate.Current == Edition.Free ? "럭스체크" : "TalveLor";

    /// <summary>The one-line tagline.</summary>
    public static string Tagline => FeatureGate.Current == Edition.Free
        ? "무료 PC 점검 — 판정은 하지 않습니다."
        : "조립 PC 출고 검사 — 시작하기 전에 확인합니다.";

    /// <summary>The main rail entry. On the free edition it is the display name of the free quick-check profile.</summary>
    public static string RailMain => FeatureGate.Current == Edition.Free
        ? GradeProfile.FreeQuick().DisplayName
        : "출고검사";

    /// <summary>
    /// On the free edition this reuses the rail label, so the title follows the free profile's
    /// display name.
    /// </summary>
    public static string NowDoingTitle => FeatureGate.Current == Edition.Free ? RailMain : "출고 전 검사";
    public static string NowDoing => FeatureGate.Current == Edition.Free
        ? "PC 의 상태를 10분 안에 확인해 드립니다."
        : "한 판을 통째로 돌리고 성적서를 냅니다.";
    public static string NowDoingSub => FeatureGate.Current == Edition.Free
        ? "판정이나 서류는 내지 않습니다."
        : "하나만 돌려 보시려면 왼쪽의 「개별 검사」로 가십시오.";

    public static string StartHeading => FeatureGate.Current == Edition.Free ? "PC 점검 시작" : "출고 전 검사";

    /// <summary>Why the room temperature, the cooler and the thermal paste are asked for.</summary>
    public static string CondWhy => FeatureGate.Current == Edition.Free
        ? "실내온도·쿨러·써멀그리스를 적으면 records.example 기준선 통계에 쌓입니다. " +
          "같은 CPU 라도 번들 쿨러의 88°C 와 수냉의 88°C 는 다른 이야기라, 조건을 모르면 견줄 수가 없습니다. " +
          "안 적어도 점검은 그대로 진행됩니다."
        : "이 셋을 적지 않으면 이 검사의 CPU 온도·성능 자료가 405 기준선에 쌓이지 않습니다 — " +
          "같은 CPU 라도 번들 쿨러의 88°C 와 수냉의 88°C 는 다른 이야기라, 조건을 모르면 견줄 수가 없습니다. " +
          "성적서 발급에는 영향이 없습니다.";

    /// <summary>The note on the stage where parts are picked for checking.</summary>
    public static string StagePickWhy => FeatureGate.Current == Edition.Free
        ? "빼신 항목은 검사하지 않습니다. 안전 점검은 뺄 수 없습니다."
        : "빼신 항목은 성적서에 「검사하지 않았습니다」로 남습니다. " +
          "안전 점검과 성적서 발급은 뺄 수 없습니다.";

    /// <summary>The done stage's explanation of what finishing produced.</summary>
    public static string FinishFlow => FeatureGate.Current == Edition.Free
        ? "결과는 화면에 나오고, 측정값은 records.example 에 익명으로 쌓입니다."
        : "성적서 만들기 → PDF 만들기 → 405 에 보관";

    /// <summary>The rule shown above the check list: do not use the PC while it is being checked.</summary>
    public static string DontTouchWhy => FeatureGate.Current == Edition.Free
        ? "검사 중에는 이 PC 로 다른 작업을 하지 마십시오. 측정값이 흔들립니다."
        : "검사 중에는 이 PC 로 다른 작업을 하지 마십시오. " +
          "측정값이 흔들려 판정을 신뢰할 수 없습니다.";

    /// <summary>
    /// This follows Name, so it changes with the edition.
    /// </summary>
    public static string UninstallLabel => Name + " 지우기";

    /// <summary>Shown while the result is being written.</summary>
    public static string MakingReport => FeatureGate.Current == Edition.Free ? "결과 파일을 만드는 중" : "성적서를 만드는 중";

    /// <summary>What happens when a run is stopped midway.</summary>
    public static string StopMidway => FeatureGate.Current == Edition.Free
        ? "도중에 멈추면 결과를 못 얻고 처음부터 다시 해야 합니다."
        : "중간에 멈추면 성적서가 나오지 않고 처음부터 다시 해야 합니다.";

    public static string StoppedAfterDone => FeatureGate.Current == Edition.Free
        ? "검사를 마친 뒤 중단했습니다 — 결과 파일은 이미 나왔습니다"
        : "검사를 마친 뒤 중단했습니다 — 성적서는 이미 나왔습니다";
    public static string StoppedAfterDoneBand => FeatureGate.Current == Edition.Free
        ? "중단했습니다 — 결과 파일은 이미 나왔습니다"
        : "중단했습니다 — 성적서는 이미 나왔습니다";
    public static string StoppedAfterDoneDialog => FeatureGate.Current == Edition.Free
        ? "중단했습니다.\n\n결과 파일은 이미 만들어졌으니 다시 검사하지 않아도 됩니다."
        : "중단했습니다.\n\n성적서는 이미 만들어졌습니다 — 다시 검사하지 않아도 됩니다.";

    public static string StoppedBeforeReport => FeatureGate.Current == Edition.Free
        ? "사용자가 검사를 중단했습니다 — 결과 파일을 만들기 전입니다"
        : "사용자가 검사를 중단했습니다 — 성적서를 만들기 전입니다";
    public static string StoppedBeforeReportBand => FeatureGate.Current == Edition.Free
        ? "검사를 중단했습니다 — 결과 파일을 만들지 않습니다"
        : "검사를 중단했습니다 — 성적서를 만들지 않습니다";
    public static string StoppedBeforeReportWhy => FeatureGate.Current == Edition.Free
        ? "사람이 중단해 결과 파일을 만들지 않았습니다. 중단한 검사는 안 한 항목이 섞여 있어 다시 돌려야 합니다."
        : "사람이 중단해 성적서를 만들지 않았습니다. " +
          "중단한 검사는 안 한 항목이 섞여 있어 손님에게 드릴 수 없습니다.";

    public static string WatchNotACheck => FeatureGate.Current == Edition.Free
        ? "검사가 아닙니다 — 좋다·나쁘다를 판정하지 않고 결과 파일도 만들지 않습니다."
        : "검사가 아닙니다 — 합격·불량을 판정하지 않고 성적서도 발급하지 않습니다.";
    public static string WatchNotACheckFoot => FeatureGate.Current == Edition.Free
        ? "이 화면은 검사가 아닙니다 — 결과 파일을 만들지 않습니다."
        : "이 화면은 검사가 아닙니다 — 성적서를 발급하지 않습니다.";

    /// <summary>
    /// The version suffix is the same for both editions. Only the name in front of it changes.
    /// </summary>
    public static string WindowTitle => Name + " 0.1.2608377";

    /// <summary>The free edition does not update itself and says so; the paid edition shows no hint.</summary>
    public static string? UpdateHint => FeatureGate.Current == Edition.Free
        ? "이 프로그램은 스스로 갱신하지 않습니다. 새 판은 records.example/luxcheck 에서 받으십시오."
        : null;
}
