using TalveLor.Core;
using TalveLor.Core.Update;

namespace TalveLor.Cli;

partial class Program
{
    internal static int Main(string[] args)
    {
        ConsoleQuickEdit.Disable();

        // 오탈자가 조용히 지나가면 그 옵션의 효과가 사라진다 — 하나라도 모르면 아무것도 하지 않는다.
        var unknown = CommandLine.Unknown(args);
        if (unknown.Count > 0)
        {
            foreach (var u in unknown)
                Console.WriteLine($"  모르는 옵션입니다: {u}");
            Console.WriteLine("  옵션 목록은 --help 로 봅니다.");
            return 2;
        }

        if (Elevation.RelaunchIfNeeded(args) is int relaunched)
            return relaunched;

        int code = Dispatch(args);
        // The probe is started unseen by the task scheduler, so it never waits for a key.
        ConsoleOwnership.PauseIfLaunchedByDoubleClick(suppress: Has(args, "--no-pause") || Has(args, "--probe-elevation"));
        return code;
    }

    /// <summary>옵션에 맞는 작업 하나를 돌리고 종료 코드를 돌려준다.</summary>
    internal static int Dispatch(string[] args)
    {
        if (Has(args, "--version"))
        {
            Console.WriteLine(AppVersion.Current);
            return 0;
        }
        if (Has(args, "--gpus")) return ListGpus();
        if (Has(args, "--serials")) return ShowSerials();
        if (Has(args, "--security")) return CheckSecurity();
        if (Has(args, "--dumps")) return ListDumps();
        if (Has(args, "--preview-report")) return PreviewReport(args);
        if (Has(args, "--changelog-page")) return WriteChangelogPage(args);
        if (Has(args, "--probe-elevation")) return ProbeElevation(args);
        if (Has(args, "--ready")) return ShowReadiness();
        if (Has(args, "--cleanup")) return Cleanup();
        // The resume entry relaunches with the same arguments plus --resumed, so a resumed run lands here too.
        if (Has(args, "--cycle-test") || Has(args, "--sleep-only") || Has(args, "--resumed")) return CycleTest(args);
        // --help 와, 아직 작업이 붙지 않은 호출(옵션 없음 포함)은 사용법을 보여 준다.
        Console.Write(Usage);
        return 0;
    }

    internal static bool Has(string[] args, string name)
        => args.Contains(name, StringComparer.OrdinalIgnoreCase);

    internal static readonly string Usage = $"""
        TalveLor {AppVersion.Current} — PC 점검·번인·벤치마크 (콘솔)

        사용법: TalveLor.Cli [옵션]

        [도움말]
          --help, -h, /?         이 안내
          --version              프로그램 버전
          --no-pause             끝난 뒤 키를 기다리지 않음

        [이 PC 확인]
          --gpus                 그래픽 어댑터 목록
          --serials              부품 시리얼 대장 (저장해 둔 판과 합쳐 남김)
          --security             소프트웨어 상태 (백신·정품 인증·부팅 보호·자동 실행)

        [고장 기록]
          --dumps                이 PC 에 남은 블루스크린 덤프 (날짜·코드·원인)

        [보고서]
          --preview-report       합성값으로 성적서·요약본 미리보기 (--layout classic|a4, --pdf | --no-pdf)
          --changelog-page [경로]  패치 노트 웹 페이지를 파일로 씀 (기본 changelog.html)

        [재부팅·절전 검사]
          --cycle-test           부하 없이 재부팅·절전 사이클만 도는 검사 (--grade 등급, 기본 출고 인증)
          --with-sleep           절전 복귀도 더함
          --sleep-only           절전 복귀만
          --allow-power-cycle    실제로 재부팅·절전함 (없으면 건너뛰고 미실시로 기록)
          --resumed              재부팅 뒤 자동 시작이 붙임 — 끊긴 검사를 이어 끝냄
          --finish-reboot        끝나면 식힌 뒤 재시작 (--finish-shutdown 은 종료)
          --finish-uninstall     끝나면 프로그램 삭제 예약
          --ready                사전 점검 (권한·자동 재시작·자동 로그인·절전)
          --probe-elevation 파일  사전 점검의 시험 실행 — 권한을 파일에 씀
          --cleanup              끊긴 검사가 남긴 자동 재시작·자동 로그인·임시 파일 정리

        """;
}
