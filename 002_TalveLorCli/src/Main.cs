/*
 * Entry point of the console tool. It first rejects any option it does not recognize, then may
 * hand the run to an elevated relaunch, and otherwise runs one job. The job is picked by the first
 * matching flag in Dispatch's fixed chain, and with no job flag the full check runs. Has matches
 * whole arguments without regard to case. Usage is the help text, built once with the current
 * version.
 */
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
        // Every unknown option is listed before exiting. Exit code 2 sets a usage error apart from
        // the 0 and 1 that the jobs here return.
        if (unknown.Count > 0)
        {
            foreach (var u in unknown)
                Console.WriteLine($"  모르는 옵션입니다: {u}");
            Console.WriteLine("  옵션 목록은 --help 로 봅니다.");
            return 2;
        }

        // A non-null value ends this process at once and becomes its exit code. Null means the
        // work carries on in this process.
        if (Elevation.RelaunchIfNeeded(args) is int relaunched)
            return relaunched;

        // The job's code is kept rather than returned at once, so the double-click pause below
        // still happens whatever the job returned.
        int code = Dispatch(args);
        // The probe is started unseen by the task scheduler, so it never waits for a key.
        ConsoleOwnership.PauseIfLaunchedByDoubleClick(suppress: Has(args, "--no-pause") || Has(args, "--probe-elevation"));
        return code;
    }

    /// <summary>옵션에 맞는 작업 하나를 돌리고 종료 코드를 돌려준다.</summary>
    internal static int Dispatch(string[] args)
    {
        // Being first in the chain, --version wins over every other flag given with it.
        if (Has(args, "--version"))
        {
            Console.WriteLine(AppVersion.Current);
            return 0;
        }
        // Only the first matching flag runs. For example, "--gpus --serials" lists adapters and
        // never shows serials.
        if (Has(args, "--gpus")) return ListGpus();
        if (Has(args, "--serials")) return ShowSerials();
        if (Has(args, "--security")) return CheckSecurity();
        if (Has(args, "--sensors")) return ListSensors();
        if (Has(args, "--intensity")) return ShowIntensity(args);
        if (Has(args, "--load-compare")) return CompareLoads(args);
        if (Has(args, "--install-sensor")) return InstallSensor();
        if (Has(args, "--dumps")) return ListDumps();
        if (Has(args, "--bench")) return RunBench(args);
        if (Has(args, "--render-test")) return RunRenderTest(args);
        if (Has(args, "--write-bench")) return RunWriteBench(args);
        if (Has(args, "--preview-report")) return PreviewReport(args);
        if (Has(args, "--changelog-page")) return WriteChangelogPage(args);
        // Main is synchronous, so async jobs are blocked on here. GetAwaiter().GetResult()
        // rethrows the job's own exception rather than an AggregateException.
        if (Has(args, "--login")) return LogIn(args).GetAwaiter().GetResult();
        if (Has(args, "--logout")) return LogOut().GetAwaiter().GetResult();
        if (Has(args, "--whoami")) return WhoAmI().GetAwaiter().GetResult();
        if (Has(args, "--upload")) return Upload().GetAwaiter().GetResult();
        if (Has(args, "--send-report")) return SendFieldReports().GetAwaiter().GetResult();
        if (Has(args, "--as")) return SendAs(args).GetAwaiter().GetResult();
        if (Has(args, "--trade")) return Trade(args).GetAwaiter().GetResult();
        if (Has(args, "--probe-elevation")) return ProbeElevation(args);
        if (Has(args, "--ready")) return ShowReadiness();
        if (Has(args, "--cleanup")) return Cleanup();
        // The resume entry relaunches with the same arguments plus --resumed, so a resumed run goes back to the job that began it.
        if (Has(args, "--cycle-test") || Has(args, "--sleep-only")) return CycleTest(args);
        // Help is checked after every job flag, so "--gpus --help" lists adapters instead of
        // printing this text.
        if (Has(args, "--help") || Has(args, "-h") || Has(args, "/?"))
        {
            Console.Write(Usage);
            return 0;
        }
        // 작업 옵션이 없으면(옵션 없음, --run 포함) 점검을 한다.
        return RunCheck(args);
    }

    /// <summary>
    /// Only whole arguments are compared, ignoring case: "--VERSION" matches, but "--version=1"
    /// does not.
    /// </summary>
    internal static bool Has(string[] args, string name)
        => args.Contains(name, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// In this raw string the indentation up to the closing quotes is stripped. The blank line
    /// before them leaves the text ending in a newline, which Console.Write does not add itself.
    /// </summary>
    internal static readonly string Usage = $"""
        TalveLor {AppVersion.Current} — PC 점검·번인·벤치마크 (콘솔)

        사용법: TalveLor.Cli [옵션]

        [도움말]
          --help, -h, /?         이 안내
          --version              프로그램 버전
          --no-pause             끝난 뒤 키를 기다리지 않음

        [점검]  옵션 없이 또는 --run — 사전 건강검진부터 성적서까지 (로그인 필요)
          --grade 등급           basic·standard·precision·certified, 인증 bronze·silver·gold·platinum·diamond
                                 (없으면 계정 설정의 기본 등급)
          --quick                개발용 빠른 확인
          --repeat N             N회 반복
          --check cpu,memory     고른 단계만 (필수 단계는 늘 함)
          --order 경로           주문서(order.json)와 실물 대조
          --remote               원격 모드 (온도 한계를 10°C 낮춤)
          --inject cpu|memory    불합격 경로 확인용 오류 주입 (성적서가 아님)
          --ambient °C --cooler 제품명 --paste 제품명   검사 조건 (없으면 묻는다)
          --with-sleep           절전 복귀 검사 포함
          --allow-power-cycle    재부팅·절전을 실제로 함
          --no-pdf               PDF 를 만들지 않음
          --finish-reboot | --finish-shutdown | --finish-uninstall   끝난 뒤 처리
          --resumed              재부팅 뒤 이어서 (로그인을 다시 묻지 않음)

        [이 PC 확인]
          --gpus                 그래픽 어댑터 목록
          --serials              부품 시리얼 대장 (저장해 둔 판과 합쳐 남김)
          --security             소프트웨어 상태 (백신·정품 인증·부팅 보호·자동 실행)

        [센서·부하]
          --sensors              센서 값 전부 (온도·클럭·부하·전력·팬·전압)
          --intensity            CPU 에 부하를 걸어 규격 대비 부하 강도 판정 (--seconds N, 기본 15)
                                 규격 전력(W)은 환경변수 TALVELOR_CPU_RATED_W · TALVELOR_GPU_RATED_W
          --load-compare         검사의 CPU 부하 커널별 최고 온도·전력·클럭 (--seconds N 기본 30, --rounds N, --raw 표본 전부)
          --install-sensor       센서 드라이버(PawnIO) 설치

        [벤치마크]
          --bench                CPU 레이트레이싱 (한 코어·전체 코어, 「빠르게」 한 판) — 보낼 줄에 남기고 같은 구성과 견줌
          --bench --gpu N        N번 그래픽 어댑터의 레이트레이싱
          --render-test          그래픽 렌더링 검사 — 그린 화면을 픽셀마다 맞춰 봄 (--seconds N, 기본 30)
          --write-bench [폴더]   시스템 디스크에 써도 되는지 판단한 뒤 그 폴더(기본 데이터 폴더)에 써서 쓰기 속도 곡선

        [고장 기록]
          --dumps                이 PC 에 남은 블루스크린 덤프 (날짜·코드·원인)

        [보고서]
          --preview-report       합성값으로 성적서·요약본 미리보기 (--layout classic|a4, --pdf | --no-pdf)
          --changelog-page [경로]  패치 노트 웹 페이지를 파일로 씀 (기본 changelog.html)

        [계정·보내기]
          --login [아이디]       계정 로그인 (비밀번호는 화면에 찍지 않고 물음)
          --logout               로그아웃
          --whoami               로그인한 계정·마지막 직원, 서버의 검사 허가·인증 검사 등급
          --upload               밀린 순위 기록·벤치 기록·성적서를 서버로 보냄
          --send-report          밀린 현장 보고를 보냄
          --as 코드 [--yes]      원격 AS 진단 — 이 PC 의 구성·오류 기록을 접수 코드로 보냄 (--yes: 묻지 않음)
          --trade                거래 성적서 발급 (--target pc|gpu|ssd|ram, --dry-run: 보낼 내용만 출력)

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
