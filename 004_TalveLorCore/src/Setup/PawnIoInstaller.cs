/*
 * Installs the bundled sensor driver setup only after checking it against a pinned size and
 * SHA-256 hash, then confirms the result by asking Prerequisites again. EnsureInstalled works in a
 * fixed order: it returns early if the driver is already present, stops off Windows, verifies the
 * setup and runs it silently. It then re-checks at once and again after waits of 1, 2 and 4
 * seconds. Its optional delegates let tests replace the run, the check, the setup lookup and the
 * wait. RunSetupVisible runs the setup interactively with a five-minute limit.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security.Cryptography;

namespace TalveLor.Core.Setup;
public static class PawnIoInstaller {
  public const string SetupFileName = "PawnIO_setup.exe";
  public const string PinnedVersion = "2.2.0";
  /// <summary>
  /// Compared ignoring case against Convert.ToHexString output, which is uppercase.
  /// </summary>
  public const string PinnedSha256 = "1F519A22E47187F70A1379A48CA604981C4FCF694F4E65B734AAA74A9FBA3032";
  /// <summary>
  /// Size is checked before hashing, so a file of the wrong length is rejected without being read.
  /// </summary>
  public const long PinnedSize = 3410960;
  /// <summary>
  /// Installed is an alias with InstalledSilently's value, so the two compare equal and one switch
  /// cannot list both.
  /// </summary>
  public enum Outcome { AlreadyInstalled, InstalledSilently, Installed = InstalledSilently, SetupMissing, SetupTampered, InstallFailed, CannotRun }
  public sealed record InstallReport(Outcome Outcome, string Message);
  public static string? BundledSetupPath() {
    try {
      var p = Path.Combine(AppContext.BaseDirectory, SetupFileName);
      // Null means no setup file beside the executable; an unusable base path also yields null
      // rather than an exception.
      return File.Exists(p) ? p : null;
    } catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException) { return null; }
  }
  public static string? Sha256Of(string path) {
    // Hashes the whole file; a read or permission failure returns null, which IsTrustedSetup
    // treats as untrusted.
    try { using var s = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(s)); }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
  }
  public static bool IsTrustedSetup(string path) {
    try { var fi = new FileInfo(path); if (!fi.Exists || fi.Length != PinnedSize) return false; }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; }
    var h = Sha256Of(path);
    return h is not null && string.Equals(h, PinnedSha256, StringComparison.OrdinalIgnoreCase);
  }
  /// <summary>
  /// Seconds to wait before each extra check after a run: up to three more checks, about 7 seconds
  /// in total.
  /// </summary>
  private static readonly int[] RetryWaits = { 1, 2, 4 };
  /// <summary>
  /// True only when the driver's prerequisite reports Ok as true; an undecided null counts as not
  /// installed.
  /// </summary>
  public static bool AlreadyInstalled()
    => Prerequisites.Check().Any(p => p.Name.Contains("PawnIO") && p.Ok == true);
  /// <param name="trustedSetupPath">검증된 설치본의 경로 또는 실패(Outcome). null = 함께 담긴 설치본을 검증(테스트가 경로만 주입)</param>
  /// <param name="wait">설치 직후 드라이버 확인 대기 — 테스트는 가짜로 대체</param>
  public static InstallReport EnsureInstalled(Func<string, bool>? run = null,
      Func<bool>? alreadyInstalled = null, Func<(string? Setup, Outcome? Failure)>? trustedSetupPath = null,
      Action<TimeSpan>? wait = null) {
    wait ??= Thread.Sleep;
    alreadyInstalled ??= AlreadyInstalled;
    // Checked before the platform test, so an injected check can report the driver as installed on
    // any OS.
    if (alreadyInstalled()) return new InstallReport(Outcome.AlreadyInstalled, "센서 드라이버가 이미 설치돼 있습니다.");
    if (!OperatingSystem.IsWindows()) return new InstallReport(Outcome.CannotRun, "윈도우에서만 설치할 수 있습니다.");

    // A non-null trustedSetupPath replaces the bundled lookup entirely; its Setup is used only
    // when Failure is null.
    var (setup, failure) = trustedSetupPath is not null ? trustedSetupPath() : DefaultTrustedSetup();
    if (failure is { } fail) {
      // Failures other than missing or tampered get a generic message, but the report still
      // carries the supplied outcome.
      string msg = fail switch {
        Outcome.SetupMissing => "함께 담긴 센서 드라이버 설치본을 찾지 못했습니다 — github.com/namazso/PawnIO.Setup/releases 에서 직접 받아 설치하세요.",
        Outcome.SetupTampered => "센서 드라이버 설치본이 우리가 담은 파일과 다릅니다 — 안전을 위해 실행하지 않았습니다. 프로그램을 다시 받아 주세요.",
        _ => "설치본을 준비하지 못했습니다."
      };
      return new InstallReport(fail, msg);
    }
    run ??= RunSetup;
    bool ran;
    // Only I/O, Win32 and permission errors become InstallFailed; other exceptions propagate to
    // the caller.
    try { ran = run(setup!); } catch (Exception ex) when (ex is IOException or Win32Exception or UnauthorizedAccessException) {
      return new InstallReport(Outcome.InstallFailed, "설치본을 실행하지 못했습니다 — " + ex.Message); }
    // Checked whether or not run reported success, since a setup that timed out or exited nonzero
    // may still have installed the driver.
    if (alreadyInstalled()) return new InstallReport(Outcome.InstalledSilently, "센서 드라이버를 설치했습니다.");
    // The retry waits happen only when run returned true; a false run gets one check and then the
    // cancelled message.
    if (ran)
      foreach (var w in RetryWaits) { wait(TimeSpan.FromSeconds(w)); if (alreadyInstalled()) return new InstallReport(Outcome.InstalledSilently, "센서 드라이버를 설치했습니다."); }
    return new InstallReport(Outcome.InstallFailed, ran
      ? "설치를 시도했지만 드라이버가 확인되지 않습니다 — 설치 창이 끝까지 진행됐는지 확인해 주십시오."
      : "설치가 취소됐습니다.");
  }
  /// <summary>검증된 경로 또는 실패.</summary>
  public static (string? Setup, Outcome? Failure) DefaultTrustedSetup() {
    var p = BundledSetupPath();
    if (p is null) return (null, Outcome.SetupMissing);
    return IsTrustedSetup(p) ? (p, null) : (null, Outcome.SetupTampered);
  }
  public static bool RunSetup(string setupPath) {
    // Runs the setup unattended with /S, without the shell and without a console window.
    var psi = new ProcessStartInfo { FileName = setupPath, Arguments = "/S", UseShellExecute = false, CreateNoWindow = true };
    using var p = Process.Start(psi);
    if (p is null) return false;
    // 3분 상한 — 앱이 타이밍을 통제
    return p.WaitForExit((int)TimeSpan.FromMinutes(3).TotalMilliseconds) ? p.ExitCode == 0 : true; // 시간 초과면 설치 여부는 이후 확인에서
  }
  /// <summary>보이는 창으로 인터랙티브 실행 — '/S' 자동화가 조용히 실패했을 때 사용자가 직접 설치. 성공 여부(창이 끝남)만 반환.</summary>
  public static bool RunSetupVisible(string setupPath, CancellationToken ct = default) {
    // Started through the shell with no arguments, so the setup shows its own interface.
    var psi = new ProcessStartInfo { FileName = setupPath, UseShellExecute = true }; // 보임(기본)
    using var p = Process.Start(psi);
    if (p is null) return false;
    // 5분 상한 — 인터랙티브 설치가 응답 없어도 앱이 무기한 매달리지 않음
    var cap = TimeSpan.FromMinutes(5);
    var sw = Stopwatch.StartNew();
    // Polls every 500 ms, so cancellation is noticed within about half a second; cancelling or
    // timing out returns false without stopping the setup process.
    while (sw.Elapsed < cap) {
      if (p.WaitForExit(500)) return p.ExitCode == 0;
      if (ct.IsCancellationRequested) return false;
    }
    return false; // 시간 초과
  }
}
