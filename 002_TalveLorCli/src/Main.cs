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
        ConsoleOwnership.PauseIfLaunchedByDoubleClick(suppress: Has(args, "--no-pause"));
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
        if (Has(args, "--help") || Has(args, "-h") || Has(args, "/?"))
        {
            Console.Write(Usage);
            return 0;
        }
        // 작업 옵션이 없으면(옵션 없음, --run 포함) 점검을 한다.
        return RunCheck(args);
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

        [고장 기록]
          --dumps                이 PC 에 남은 블루스크린 덤프 (날짜·코드·원인)

        [보고서]
          --preview-report       합성값으로 성적서·요약본 미리보기 (--layout classic|a4, --pdf | --no-pdf)
          --changelog-page [경로]  패치 노트 웹 페이지를 파일로 씀 (기본 changelog.html)

        """;
}
