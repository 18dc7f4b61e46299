using Microsoft.Win32;
using System.Security.Principal;

namespace TalveLor.Core.Setup;
/// <summary>검사 전제: 센서 드라이버 설치 여부, Edge, 관리자 권한</summary>
public sealed record Prerequisite(string Name, bool? Ok, string Why, string HowToFix);
public static class Prerequisites {
  /// <summary>이 프로그램과 하드웨어를 다투는 프로그램.</summary>
  public const string RivalName = "다른 하드웨어 감시 프로그램";
  /// <summary>
  /// The order is fixed, and AlreadyInstalled finds the driver entry by "PawnIO" in its name, so
  /// renaming that entry breaks the install check.
  /// </summary>
  public static IReadOnlyList<Prerequisite> Check() => new[] { CheckPawnIo(), CheckEdge(), CheckAdmin(), CheckRivalMonitors() };
  /// <summary>
  /// 전제 미충족 항목이 있는지, 한 자리로 판단한다. null(판정 보류)은 실패로 세지 않는다—
  /// 판정할 수 없는 것을 충족으로도 봐선 안 되지만, 실패로 단정해서도 안 된다.
  /// </summary>
  public static bool HasMissing(IReadOnlyList<Prerequisite> list) => list.Any(p => p.Ok == false);
  /// <summary>센서 드라이버</summary>
  private static Prerequisite CheckPawnIo() {
    try {
      var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "PawnIO");
      // The library file in Program Files counts as installed on its own; the service key is
      // consulted only when the file is absent.
      if (File.Exists(Path.Combine(dir, "PawnIOLib.dll")))
        return new("센서 드라이버 (PawnIO)", true, "온도·전압을 읽는 데 필요합니다. 없으면 부하 검사를 시작할 수 없습니다.", "화면의 「센서 드라이버 설치」 단추를 먼저 눌러 주십시오.\n         안 되면 winget install namazso.PawnIO 를 실행하십시오.\n         그래도 안 되면 github.com/namazso/PawnIO.Setup/releases");
      // Off Windows LocalMachine is null: no registry to ask, so undecided like an unreadable one.
      using var k = (Registry.LocalMachine ?? throw new PlatformNotSupportedException()).OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
      // The key merely existing counts as installed; none of its values are read.
      return new("센서 드라이버 (PawnIO)", k is not null, "온도·전압을 읽는 데 필요합니다. 없으면 부하 검사를 시작할 수 없습니다.", "화면의 「센서 드라이버 설치」 단추를 먼저 눌러 주십시오.\n         안 되면 winget install namazso.PawnIO 를 실행하십시오.\n         그래도 안 되면 github.com/namazso/PawnIO.Setup/releases");
    } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Security.SecurityException
                                 or PlatformNotSupportedException) {
      // When files or registry cannot be read, Ok is null (undecided), and HasMissing does not
      // count that as missing.
      return new("센서 드라이버 (PawnIO)", null, "온도·전압을 읽는 데 필요합니다. 없으면 부하 검사를 시작할 수 없습니다.", "화면의 「센서 드라이버 설치」 단추를 먼저 눌러 주십시오.\n         안 되면 winget install namazso.PawnIO 를 실행하십시오.\n         그래도 안 되면 github.com/namazso/PawnIO.Setup/releases");
    }
  }
  /// <summary>Edge (PDF 성적서)</summary>
  private static Prerequisite CheckEdge() {
    var edge = TalveLor.Core.Report.PdfExport.FindEdge();
    return new("Microsoft Edge", edge is not null, "성적서를 PDF 로 만드는 데 씁니다. 없어도 검사와 HTML 성적서는 정상입니다.", "윈도우 10·11 에는 기본 설치돼 있습니다. 지워졌다면 다시 설치하세요.");
  }
  /// <summary>관리자 권한</summary>
  private static Prerequisite CheckAdmin() {
    bool admin;
    // Any failure to get the identity is treated as not administrator.
    try { using var id = WindowsIdentity.GetCurrent(); admin = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); } catch { admin = false; }
    return new("관리자 권한", admin, "센서를 읽으려면 필요합니다.", "프로그램을 오른쪽 클릭 → '관리자 권한으로 실행'.");
  }
  /// <summary>실행 중인 경쟁 하드웨어 감시 프로그램 — 없으면 충족.</summary>
  private static Prerequisite CheckRivalMonitors() {
    var found = TalveLor.Core.Safety.RivalMonitors.Running();
    // HowToFix is empty because nothing needs fixing when no rival is running.
    if (found.Count == 0) return new(RivalName, true, "이런 프로그램은 온도·전압을 읽는 통로를 붙잡습니다. 그러면 우리 쪽 값이 갱신되지 않아, 안전장치가 부하를 멈추고 검사가 중단됩니다.", "");
    var names = string.Join(" · ", found);
    return new($"{RivalName} 실행 중 — {names}", false, "이런 프로그램은 온도·전압을 읽는 통로를 붙잡습니다. 그러면 우리 쪽 값이 갱신되지 않아, 안전장치가 부하를 멈추고 검사가 중단됩니다.",
      $"{names} 을(를) 끄고 「다시 확인」을 눌러 주세요.\n         작업 표시줄 오른쪽 아래 숨은 아이콘에 들어 있는 경우가 많습니다.\n         끄기 어려우면 「그래도 진행」으로 검사할 수 있습니다 — 다만 도중에 멈출 수 있습니다.");
  }
}
