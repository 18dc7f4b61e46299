/*
 * Reads the local security state of a Windows machine and turns it into a list of findings for one
 * report. Read runs six checks in a fixed order through a local Run helper that shares one
 * findings list and one deadline. Each check adds its own entries, and a check that is skipped or
 * throws still leaves an Unknown entry. The hosts and autorun checks test their text against regex
 * rules from the rule pack through Match, and the fake-update check uses SignerName to shorten
 * certificate subjects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Threading;
using TalveLor.Core.Persistence;
using Microsoft.Win32;

namespace TalveLor.Core.Security;

/// <summary>소프트웨어 상태 — 백신 · 인증 · 부팅 보안 · 자동 실행 · hosts · 위장 파일.</summary>
/// <remarks>
/// <para>전부 로컬에서 WMI · 레지스트리 · 파일만 읽으며 HTTP 왕복은 없습니다. 90 초 예산은
/// 조회가 오래 멈춰 있을 때를 대비한 상한이지 목표 시간이 아닙니다.</para>
/// </remarks>
public static class SoftwareIntegrity
{
    /// <summary>예산입니다.</summary>
    public static readonly TimeSpan Budget = TimeSpan.FromSeconds(90);

    /// <summary>규칙 팩을 써서 소프트웨어 상태를 읽습니다. 윈도우가 아니면 항목 없는 보고서를 돌려줍니다.</summary>
    public static IntegrityReport Read(RulePack? pack = null, CancellationToken ct = default)
    {
        // With no pack given, the store's current rules are used, so the report carries a rule
        // version even when it returns early on a non-Windows system.
        var rules = pack ?? RulePackStore.Current();
        var found = new List<IntegrityFinding>();
        if (!OperatingSystem.IsWindows())
        {
            return new IntegrityReport(found, rules.Version, "윈도우가 아닙니다");
        }

        // The deadline is checked only before each check starts, so a check that is already
        // running is never interrupted and can still run past it.
        var until = DateTime.UtcNow + Budget;

        void Run(string kind, Action<List<IntegrityFinding>> body)
        {
            // A skipped check still gets an Unknown finding labelled with its kind, so every one
            // of the six kinds shows up in the report.
            if (ct.IsCancellationRequested || DateTime.UtcNow > until)
            {
                found.Add(new IntegrityFinding(kind, kind, "시간이 모자라 보지 못했습니다", FindingLevel.Unknown));
                return;
            }
            try
            {
                // Checks add to the shared list directly, so if one throws partway through, the
                // findings it already added stay, and an Unknown entry is added after them.
                body(found);
            }
            catch (Exception e)
            {
                // Only the exception type name goes into the text, not its message.
                found.Add(new IntegrityFinding(kind, kind, "읽지 못했습니다 — " + e.GetType().Name, FindingLevel.Unknown));
            }
        }

        // The order of these calls sets the order of findings in the report.
        Run("defender", Defender);
        Run("activation", Activation);
        Run("boot", BootTrust);
        // These lambdas capture the resolved rules so the two rule-based checks fit the
        // single-argument signature.
        Run("hosts", f => Hosts(f, rules));
        Run("autorun", f => Autoruns(f, rules));
        Run("fakeupdate", FakeUpdates);

        return new IntegrityReport(found, rules.Version, null);
    }

    private static void Defender(List<IntegrityFinding> f)
    {
        // The product names are gathered first because the real-time protection wording below
        // depends on whether any other antivirus is registered.
        var names = new List<string>();
        try
        {
            // A failure here is swallowed, which leaves names empty, so the Unknown finding below
            // covers both "none registered" and "could not query".
            using var searcher = new ManagementObjectSearcher("root\\SecurityCenter2", "SELECT displayName FROM AntiVirusProduct");
            foreach (var o in searcher.Get().Cast<ManagementBaseObject>())
            {
                using (o)
                {
                    if (o["displayName"] is string name && name.Length > 0)
                    {
                        names.Add(name.Trim());
                    }
                }
            }
        }
        catch
        {
        }

        f.Add(names.Count > 0
            ? new IntegrityFinding("defender", "백신 프로그램", string.Join(" · ", names), FindingLevel.Ok)
            : new IntegrityFinding("defender", "백신 프로그램", "어떤 백신이 있는지 읽지 못했습니다", FindingLevel.Unknown));

        try
        {
            using var searcher = new ManagementObjectSearcher("root\\Microsoft\\Windows\\Defender", "SELECT * FROM MSFT_MpComputerStatus");
            var any = false;
            foreach (var o in searcher.Get().Cast<ManagementBaseObject>())
            {
                using (o)
                {
                    any = true;
                    // The pattern match needs the value boxed as uint; any other type adds no
                    // finding. An age of 7 days counts as current and Ok, while 8 gives a Note.
                    if (o["AntivirusSignatureAge"] is uint age)
                    {
                        f.Add(age <= 7
                            ? new IntegrityFinding("defender", "바이러스 정의 파일", $"{age}일 전 갱신 — 최신입니다", FindingLevel.Ok)
                            : new IntegrityFinding("defender", "바이러스 정의 파일", $"{age}일 전 갱신 — 오래됐습니다. 검사 결과의 신뢰도가 그만큼 낮습니다", FindingLevel.Note));
                    }
                    if (o["RealTimeProtectionEnabled"] is bool realtime)
                    {
                        // Defender being off is reported as Ok when another product was named
                        // above, and as a Note only when none was.
                        f.Add(realtime
                            ? new IntegrityFinding("defender", "실시간 보호", "켜져 있습니다", FindingLevel.Ok)
                            : new IntegrityFinding("defender", "실시간 보호",
                                names.Count > 0 ? "윈도우 디펜더는 꺼져 있습니다 — 다른 백신이 맡고 있습니다" : "꺼져 있습니다",
                                names.Count > 0 ? FindingLevel.Ok : FindingLevel.Note));
                    }
                }
            }
            // A query that succeeds but returns no instances is also treated as unreadable.
            if (!any)
            {
                f.Add(new IntegrityFinding("defender", "윈도우 보안 상태", "읽지 못했습니다", FindingLevel.Unknown));
            }
        }
        catch
        {
            f.Add(new IntegrityFinding("defender", "윈도우 보안 상태", "읽지 못했습니다", FindingLevel.Unknown));
        }

        try
        {
            using var searcher = new ManagementObjectSearcher("root\\Microsoft\\Windows\\Defender", "SELECT ThreatName FROM MSFT_Threat");
            var threats = new List<string>();
            foreach (var o in searcher.Get().Cast<ManagementBaseObject>())
            {
                using (o)
                {
                    if (o["ThreatName"] is string threat && threat.Length > 0)
                    {
                        threats.Add(threat);
                    }
                }
            }
            // The count includes duplicates, but at most five distinct names are listed, so 7
            // records with 3 names read as "7건" followed by those 3 names.
            f.Add(threats.Count == 0
                ? new IntegrityFinding("defender", "윈도우가 잡아 둔 기록", "없습니다", FindingLevel.Ok)
                : new IntegrityFinding("defender", "윈도우가 잡아 둔 기록", $"{threats.Count}건 — {string.Join(" · ", threats.Distinct().Take(5))}", FindingLevel.Note));
        }
        catch
        {
            f.Add(new IntegrityFinding("defender", "윈도우가 잡아 둔 기록", "읽지 못했습니다", FindingLevel.Unknown));
        }
    }

    private static void Activation(List<IntegrityFinding> f)
    {
        try
        {
            // Only licensing products with an installed partial key and this application id are
            // returned, and the Name check below narrows them to entries whose name contains
            // "Windows".
            using var searcher = new ManagementObjectSearcher("SELECT Name, LicenseStatus, ProductKeyChannel, GracePeriodRemaining FROM SoftwareLicensingProduct WHERE PartialProductKey IS NOT NULL AND ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f'");
            var any = false;
            foreach (var o in searcher.Get().Cast<ManagementBaseObject>())
            {
                using (o)
                {
                    if (!((o["Name"] as string) ?? "").Contains("Windows", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    any = true;

                    // A missing or non-uint status becomes 99, which falls through to the generic
                    // "상태 코드 99" text.
                    var status = (o["LicenseStatus"] as uint?) ?? 99u;
                    var channel = ((o["ProductKeyChannel"] as string) ?? "").Trim();
                    var text = status switch
                    {
                        1 => "정품 인증됨",
                        0 => "인증되지 않음",
                        2 => "유예 기간",
                        5 => "알림 상태(인증 필요)",
                        _ => $"상태 코드 {status}",
                    };
                    if (channel.Length > 0)
                    {
                        text = text + " · 키 종류 " + channel;
                    }

                    // 볼륨 키(KMS 포함)는 기업용 배포 방식입니다.
                    var volume = channel.Contains("Volume", StringComparison.OrdinalIgnoreCase) || channel.Contains("KMS", StringComparison.OrdinalIgnoreCase);
                    // Only a licensed status (1) with a non-volume channel is Ok. A licensed
                    // machine whose channel contains "Volume" is still a Note, with the volume
                    // remark appended.
                    f.Add(new IntegrityFinding("activation", "윈도우 정품 인증",
                        volume ? text + " — 기업용 볼륨 키입니다. 개인 구매 PC 에서는 드문 방식입니다" : text,
                        status == 1 && !volume ? FindingLevel.Ok : FindingLevel.Note));
                }
            }
            // More than one matching product gives one finding each, and none at all gives a
            // single Unknown.
            if (!any)
            {
                f.Add(new IntegrityFinding("activation", "윈도우 정품 인증", "읽지 못했습니다", FindingLevel.Unknown));
            }
        }
        catch
        {
            f.Add(new IntegrityFinding("activation", "윈도우 정품 인증", "읽지 못했습니다", FindingLevel.Unknown));
        }
    }

    private static void BootTrust(List<IntegrityFinding> f)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\SecureBoot\\State");
            // Anything other than an int value of 1 or 0, including a missing key, takes the
            // Unknown branch.
            var enabled = key?.GetValue("UEFISecureBootEnabled") as int?;
            f.Add(enabled switch
            {
                1 => new IntegrityFinding("boot", "보안 부팅", "켜져 있습니다", FindingLevel.Ok),
                0 => new IntegrityFinding("boot", "보안 부팅", "꺼져 있습니다 — 부팅 단계에서 서명 검사를 하지 않습니다", FindingLevel.Note),
                _ => new IntegrityFinding("boot", "보안 부팅", "읽지 못했습니다 (레거시 부팅일 수 있습니다)", FindingLevel.Unknown),
            });
        }
        catch
        {
            f.Add(new IntegrityFinding("boot", "보안 부팅", "읽지 못했습니다", FindingLevel.Unknown));
        }

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\CI");
            var audit = key?.GetValue("UMCIAuditMode") as int?;
            // The blocklist counts as off only when the value exists and is exactly 0. A missing
            // key or value is reported as on.
            var blocklistOff = Environment.GetEnvironmentVariable("SystemRoot") != null
                && (Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Control\\CI\\Config")?.GetValue("VulnerableDriverBlocklistEnable") as int?) == 0;

            f.Add(blocklistOff
                ? new IntegrityFinding("boot", "취약 드라이버 차단 목록", "꺼져 있습니다 — 알려진 위험 드라이버가 올라올 수 있습니다", FindingLevel.Note)
                : new IntegrityFinding("boot", "취약 드라이버 차단 목록", "켜져 있습니다", FindingLevel.Ok));
            // The audit-mode finding appears only when the value is 1, and nothing is added
            // otherwise.
            if (audit == 1)
            {
                f.Add(new IntegrityFinding("boot", "드라이버 서명 감사 모드", "켜져 있습니다 — 서명 검사가 느슨한 상태입니다", FindingLevel.Note));
            }
        }
        catch
        {
            f.Add(new IntegrityFinding("boot", "드라이버 서명 설정", "읽지 못했습니다", FindingLevel.Unknown));
        }
    }

    private static void Hosts(List<IntegrityFinding> f, RulePack rules)
    {
        // The path is built from the system folder rather than a fixed drive letter.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");
        if (!File.Exists(path))
        {
            f.Add(new IntegrityFinding("hosts", "hosts 파일", "읽지 못했습니다", FindingLevel.Unknown));
            return;
        }

        // Blank lines and comment lines are dropped, so any line left counts as an added entry,
        // and a file with any such line is a Note whether or not a rule matches.
        var lines = AtomicFile.ReadAllLinesShared(path)
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith('#'))
            .ToList();
        if (lines.Count == 0)
        {
            f.Add(new IntegrityFinding("hosts", "hosts 파일", "기본 상태입니다", FindingLevel.Ok));
            return;
        }

        var hits = Match(rules, "hosts", lines);
        // Labels are deduplicated because several rules can share one label.
        f.Add(hits.Count > 0
            ? new IntegrityFinding("hosts", "hosts 파일", $"{lines.Count}줄이 손대어져 있습니다 — " + string.Join(" · ", hits.Select(h => h.Label).Distinct()), FindingLevel.Note)
            : new IntegrityFinding("hosts", "hosts 파일", $"{lines.Count}줄이 추가돼 있습니다 (알려진 차단 목록에는 없습니다)", FindingLevel.Note));
    }

    private static void Autoruns(List<IntegrityFinding> f, RulePack rules)
    {
        var entries = new List<string>();
        // Each hive is opened in its own try, so failing to read one still keeps the entries from
        // the other.
        foreach (var (hive, path) in new[]
        {
            (Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"),
            (Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run"),
        })
        {
            try
            {
                using var key = hive.OpenSubKey(path);
                if (key is null)
                {
                    continue;
                }
                foreach (var name in key.GetValueNames())
                {
                    // The value name and its command are joined into one string so a rule pattern
                    // can match either part.
                    entries.Add($"{name} {key.GetValue(name)}");
                }
            }
            catch
            {
            }
        }

        // An empty result also covers the case where both keys failed to open.
        if (entries.Count == 0)
        {
            f.Add(new IntegrityFinding("autorun", "자동 시작 프로그램", "등록된 것이 없습니다", FindingLevel.Ok));
            return;
        }

        // Rules marked Expected still match but are dropped here, so only unexpected labels turn
        // the finding into a Note.
        var notable = Match(rules, "autorun", entries)
            .Where(h => !h.Expected)
            .Select(h => h.Label)
            .Distinct()
            .ToList();
        f.Add(notable.Count > 0
            ? new IntegrityFinding("autorun", "자동 시작 프로그램", $"{entries.Count}개 중 알아 둘 것 — {string.Join(" · ", notable)}", FindingLevel.Note)
            : new IntegrityFinding("autorun", "자동 시작 프로그램", $"{entries.Count}개 · 알려진 문제 없음", FindingLevel.Ok));
    }

    private static void FakeUpdates(List<IntegrityFinding> f)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // If the Windows folder has no root, the drive root falls back to "C:\\".
        var folders = new List<string>
        {
            Path.GetPathRoot(windows) ?? "C:\\",
            Path.Combine(windows, "Temp"),
            Path.GetTempPath(),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup),
            Environment.GetFolderPath(Environment.SpecialFolder.Startup),
        };
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty placeholder is added when there is no profile and is filtered out before
        // scanning.
        folders.Add(!string.IsNullOrEmpty(profile) ? Path.Combine(profile, "Downloads") : "");

        var hits = new List<string>();
        var opened = 0;
        // Distinct uses the default case-sensitive string comparison.
        foreach (var dir in folders.Where(x => x.Length > 0).Distinct())
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    continue;
                }
                // A folder counts as opened once it exists, even if listing its files then fails.
                opened++;
                foreach (var file in Directory.EnumerateFiles(dir, "*.exe", SearchOption.TopDirectoryOnly))
                {
                    var name = Path.GetFileName(file);
                    // Only file names that look like update files are passed to the slower
                    // signature check.
                    if (!SignedFile.LooksLikeUpdateName(name))
                    {
                        continue;
                    }
                    var sig = SignedFile.Verify(file);
                    // Files signed by Microsoft are never reported, so only unsigned or
                    // other-signed files count.
                    if (!sig.IsMicrosoft)
                    {
                        // Signed files show the signer's common name, and unsigned ones show the
                        // verifier's reason or a default text.
                        hits.Add(sig.Signed
                            ? name + " (서명: " + SignerName(sig.Signer) + ")"
                            : name + " (" + (sig.Why ?? "서명 없음") + ")");
                    }
                }
            }
            catch (Exception e) when (e is UnauthorizedAccessException or IOException)
            {
            }
        }

        // Unknown is used only when none of the listed folders existed.
        if (opened == 0)
        {
            f.Add(new IntegrityFinding("fakeupdate", "윈도우 업데이트 위장 파일", "확인할 폴더를 열지 못했습니다", FindingLevel.Unknown));
            return;
        }

        // The count covers every hit, but only the first five names are listed.
        f.Add(hits.Count > 0
            ? new IntegrityFinding("fakeupdate", "윈도우 업데이트 위장 파일",
                $"{hits.Count}개 발견 — {string.Join(" · ", hits.Take(5))}. " + "진짜 윈도우 업데이트는 .exe 파일로 배포되지 않습니다.",
                FindingLevel.Note)
            : new IntegrityFinding("fakeupdate", "윈도우 업데이트 위장 파일", "없습니다", FindingLevel.Ok));
    }

    /// <summary>해당 종류의 규칙 가운데 어느 한 줄에라도 맞는 것을 돌려줍니다. 잘못된 패턴은 건너뜁니다.</summary>
    internal static List<IntegrityRule> Match(RulePack rules, string kind, IReadOnlyList<string> lines)
    {
        // Rules are returned, not lines, and each matching rule appears at most once however many
        // lines it matches.
        var matched = new List<IntegrityRule>();
        foreach (var rule in rules.Rules)
        {
            // The rule kind is compared ignoring case.
            if (!string.Equals(rule.Kind, kind, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            try
            {
                // A new regex is built for every rule on every call, and each single match is
                // limited to one second.
                var re = new Regex(rule.Pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1));
                // Any one matching line is enough for the rule to count.
                if (lines.Any(l => re.IsMatch(l)))
                {
                    matched.Add(rule);
                }
            }
            catch (Exception e) when (e is ArgumentException or RegexMatchTimeoutException)
            {
            }
        }
        // An invalid pattern or a timed-out match drops only that rule, and the other rules are
        // still tested.
        return matched;
    }

    /// <summary>인증서 주체에서 CN 부분만 꺼냅니다. CN 이 없으면 주체 전체를 돌려줍니다.</summary>
    internal static string SignerName(string? subject)
    {
        if (string.IsNullOrWhiteSpace(subject))
        {
            // Blank or null subjects get a fixed placeholder instead of an empty name.
            return "알 수 없음";
        }

        // The subject is split on commas and the first part whose trimmed start is "CN=" is used.
        // For "O=Example, CN=Example Signer" that part is " CN=Example Signer".
        var cn = subject.Split(',').FirstOrDefault(x => x.TrimStart().StartsWith("CN=", StringComparison.OrdinalIgnoreCase));
        var text = (cn ?? subject).Trim();
        // After trimming, the three characters of "CN=" are cut off, giving "Example Signer". With
        // no CN part nothing is cut and the whole trimmed subject is returned.
        var skip = cn is null ? 0 : 3;
        return text.Substring(skip).Trim();
    }
}
