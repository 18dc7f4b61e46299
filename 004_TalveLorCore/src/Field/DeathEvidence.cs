using System.Diagnostics.Eventing.Reader;
using TalveLor.Core.Safety;

namespace TalveLor.Core.Field
{
    // ── The REASON for a missed beacon — proof, not a theory.
    //
    // This tells the CAUSE, and only from facts a Windows event log recorded
    // outside the missing window:
    //   - We died: an Application Error (1000) / .NET Runtime (1026) record
    //     naming our own exe at the death moment — WE proved it, from inside,
    //     while the machine stayed up.
    //   - The machine died: a BugCheck (WER 1001), or a kernel-power loss
    //     (41) near the next boot.
    //   - Still nothing standing → None. The interval keeps the honest words
    //     ("before next beacon") and no cause is invented.
    //
    // The class is PURE: facts are injected and classified on normalized
    // inputs; DeathEvidenceReader below is the only place that touches the
    // event log, always inside a wall-clock budget, failing to nothing.

    public sealed record DeathSign(DeathKind Kind, DateTime At, string Detail);

    // Everything the reader found inside the search horizon, already reduced
    // to pure records — times are LOCAL DateTimes. Rows arrive in no
    // promised order.
    public sealed record DeathFacts(
        IReadOnlyList<DateTime> Boots,
        IReadOnlyList<(DateTime At, string Detail)> PowerLosses,
        IReadOnlyList<(DateTime At, string Detail)> BlueScreens,
        IReadOnlyList<(DateTime At, string Detail)> AppCrashes)
    {
        public static readonly DeathFacts None = new(
            Array.Empty<DateTime>(),
            Array.Empty<(DateTime, string)>(),
            Array.Empty<(DateTime, string)>(),
            Array.Empty<(DateTime, string)>());
    }

    public static class DeathEvidence
    {
        // Tighter than clock-gap slack on purpose: a multi-MINUTE beacon gap
        // is the signal itself, and only an event close to the death moment
        // is evidence of OUR termination.
        public static readonly TimeSpan AppCrashBefore = TimeSpan.FromMinutes(2);
        public static readonly TimeSpan AppCrashAfter = TimeSpan.FromMinutes(10);

        // A boot/crash this close to the next boot explains the gap.
        public static readonly TimeSpan NearBoot = TimeSpan.FromMinutes(5);

        // lastAlive: the last beacon at or before the missing window's start.
        // Priority: app crash (we proved it while standing) → blue screen →
        // power loss.
        public static DeathSign? Classify(DeathFacts facts, DateTime lastAlive)
        {
            // The window is asymmetric around lastAlive. With lastAlive at 14:00 it spans 13:58 to
            // 14:10, because the crash record is written after the last beacon, not before it.
            var appStart = lastAlive - AppCrashBefore;
            var appEnd = lastAlive + AppCrashAfter;
            var appHit = facts.AppCrashes.Where(c => c.At >= appStart && c.At <= appEnd)
                                         .OrderBy(c => c.At).FirstOrDefault();
            // A tuple field's default is DateTime.MinValue, so an empty match reads as At ==
            // default; an event stamped exactly at MinValue would be treated as no match.
            if (appHit.At != default)
            {
                // Nearby duplicates (1000 then 1026 for one crash) merge into
                // ONE fact — a culprit displayed twice reads as two findings.
                var details = facts.AppCrashes
                    .Where(c => Math.Abs((c.At - appHit.At).TotalSeconds) <= 10)
                    .OrderBy(c => c.At).Select(c => c.Detail);
                // The earliest hit sets the reported time; details from records within 10 seconds
                // of it are merged in time order.
                return new DeathSign(DeathKind.AppCrash, appHit.At, DeathEvidenceReader.MergeDetails(details));
            }

            // Only a boot strictly after lastAlive can close the gap; with no such boot the
            // machine never came back up inside the horizon, so no machine-level cause is claimed.
            var nextBoot = facts.Boots.Where(b => b > lastAlive).OrderBy(b => b)
                             .FirstOrDefault();
            if (nextBoot == default) return null;
            var bootStart = nextBoot - NearBoot;
            var bootEnd = nextBoot + NearBoot;

            // The window reaches NearBoot on both sides of the boot: a bugcheck report is written
            // after the restart, while a crash can land just before it. With a 10:00 boot, 09:55
            // through 10:05 counts.
            var bs = facts.BlueScreens.Where(b => b.At >= bootStart && b.At <= bootEnd)
                                      .OrderBy(b => b.At).FirstOrDefault();
            if (bs.At != default)
                return new DeathSign(DeathKind.BlueScreen, bs.At, bs.Detail);

            // This is checked only after no blue screen matched, so a bugcheck that also left a
            // kernel-power 41 is reported as a blue screen, not a plain power loss.
            var pl = facts.PowerLosses.Where(p => p.At >= bootStart && p.At <= bootEnd)
                                      .OrderBy(p => p.At).FirstOrDefault();
            if (pl.At != default)
                return new DeathSign(DeathKind.PcDown, pl.At, pl.Detail);

            return null;
        }

        // The cause line shown to the customer.
        public static string Why(DeathSign sign)
        {
            // A blank detail still leaves one space, so the dash that follows keeps its spacing in
            // every message.
            var tail = string.IsNullOrWhiteSpace(sign.Detail) ? " " : $"({sign.Detail}) ";
            return sign.Kind switch
            {
                DeathKind.AppCrash =>
                    $"검사 중에 프로그램이 윈도우 수준 오류로 죽었습니다{tail}— 프로그램이 다음에 켜지며 스스로 신고했습니다",
                DeathKind.BlueScreen =>
                    $"검사 중에 PC 가 파란 화면으로 멈췄습니다{tail}— 윈도우가 다음에 켜지며 기록했습니다",
                DeathKind.PcDown =>
                    $"검사 중에 PC 가 갑자기 꺼졌습니다{tail}— 윈도우가 예기치 않은 종료로 기록했습니다",
                _ => throw new ArgumentOutOfRangeException(nameof(sign)),
            };
        }
    }

    public static partial class DeathEvidenceReader
    {
        // The whole event-log read must finish within this much wall-clock
        // time, or nothing is reported.
        public static readonly TimeSpan Budget = TimeSpan.FromSeconds(8);

        // Our own exe names; a record naming any other exe is someone
        // else's crash.
        private static readonly string[] OurExes = { "TalveLor.exe", "LuxCheck.exe" };

        public static DeathFacts Read(DateTime since) => Read(since, Budget);

        public static DeathFacts Read(DateTime since, TimeSpan budget)
        {
            if (!OperatingSystem.IsWindows()) return DeathFacts.None;

            var boots = new List<DateTime>();
            var power = new List<(DateTime, string)>();
            var blue = new List<(DateTime, string)>();
            var app = new List<(DateTime, string)>();

            // The read runs on its own background thread because an event-log query can block past
            // the budget. A thread that overruns is abandoned, not joined, and the process can
            // still exit.
            var done = new ManualResetEventSlim(false);
            var thread = new Thread(() =>
            {
                try
                {
                    // timediff(@SystemTime) counts milliseconds back from now:
                    // the span since `since`, with a floor of one minute that
                    // guards a clock set backward (since would otherwise sit
                    // in the future).
                    long ms = (long)Math.Max(60000, (DateTime.Now - since).TotalMilliseconds);

                    string XPath(string provider, string ids) =>
                        $"*[System[Provider[@Name='{provider}'] and ({ids}) and TimeCreated[timediff(@SystemTime)<={ms}]]]";

                    Query("System", XPath("Microsoft-Windows-Kernel-General", "EventID=12"),
                        (at, _) => boots.Add(at));
                    Query("System", XPath("Microsoft-Windows-Kernel-Power", "EventID=41"),
                        (at, rec) => power.Add((at, CrashHistory.PowerKind(rec))));
                    Query("System", XPath("Microsoft-Windows-WER-SystemErrorReporting", "EventID=1001"),
                        (at, rec) => blue.Add((at, CrashHistory.Safe(rec))));
                    Query("Application", XPath("Application Error", "EventID=1000"),
                        (at, rec) => { if (AppErrorDetail(rec) is { } d) app.Add((at, d)); });
                    Query("Application", XPath(".NET Runtime", "EventID=1026"),
                        (at, rec) => { if (DotNetDetail(rec) is { } d) app.Add((at, d)); });
                }
                catch (Exception ex) when (CrashHistory.Survivable(ex)) { /* nothing standing */ }
                finally { done.Set(); }
            }) { IsBackground = true, Name = "death-evidence" };
            thread.Start();

            // The lists are handed over only after done is set. On timeout the worker may still be
            // writing to them, so they are never returned and the result is None.
            return done.Wait(budget)
                ? new DeathFacts(boots, power, blue, app)
                : DeathFacts.None;   // budget out — the interval has its floor
        }

        // At most 200 records per log; a failed read ends that log's stream.
        private static void Query(string log, string xpath,
            Action<DateTime, EventRecord> take)
        {
            try
            {
                using var reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, xpath));
                // The cap of 200 bounds each log's read inside the budget. Records past the 200th
                // are not seen, even if they fall inside the window.
                for (int i = 0; i < 200; i++)
                {
                    EventRecord? rec;
                    // A read error ends this log only; the logs queried after it still run.
                    try { rec = reader.ReadEvent(); }
                    catch (EventLogException) { break; }
                    if (rec == null) break;
                    using (rec)
                    {
                        // A record with no timestamp cannot be placed against a window, so it is
                        // skipped without counting as a failure.
                        if (rec.TimeCreated is not { } t) continue;
                        // Event times come back in UTC or another offset; they are converted to
                        // local time to match lastAlive and the boot times.
                        take(t.ToLocalTime(), rec);
                    }
                }
            }
            catch (Exception ex) when (CrashHistory.Survivable(ex)) { /* this log is unreadable — others stand */ }
        }

        // .NET Runtime 1026: the message text is the first property.
        internal static string? DotNetDetail(EventRecord rec)
        {
            try
            {
                // A missing first property or a non-string value becomes an empty string, which
                // DotNetDetailText turns into null.
                var text = rec.Properties.Count > 0 ? rec.Properties[0]?.Value as string ?? "" : "";
                return DotNetDetailText(text);
            }
            catch (Exception ex) when (CrashHistory.Survivable(ex) || ex is InvalidCastException) { return null; }
        }

        // EventID 1000: faulting module (with its version), error code and
        // offset, joined into one line; empty parts are left out.
        internal static string AppDetailText(string module, string code,
            string moduleVersion = "", string offset = "")
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(module))
                parts.Add($"모듈 {module}{(string.IsNullOrEmpty(moduleVersion) ? "" : " " + moduleVersion)}");
            if (!string.IsNullOrEmpty(code)) parts.Add($"오류 코드 {code}");
            if (!string.IsNullOrEmpty(offset)) parts.Add($"위치 {offset}");
            return string.Join(" · ", parts);
        }

        /// <summary>
        /// Trimming happens before the prefix check, so " 1a " becomes "0x1a", and "0X1A" is
        /// returned unchanged.
        /// </summary>
        internal static string Hex(string raw) =>
            string.IsNullOrWhiteSpace(raw) ? "" :
            raw.Trim().StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? raw.Trim() : "0x" + raw.Trim();

        // .NET Runtime 1026 (unhandled exception) — the MessageText shape:
        //   Application: TalveLor.exe
        //   Exception Info: System.NullReferenceException
        //      at Reader.Read(Int32 i)
        //      at Core.Read(DateTime since)
        // Exception type + first ≤3 frames. Returns null when the record does
        // not name one of our exes.
        internal static string? DotNetDetailText(string? text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var app = System.Text.RegularExpressions.Regex.Match(text, @"Application:\s*(?<exe>[^\r\n]+)");
            if (!app.Success) return null;
            var exe = FileNameOnly(app.Groups["exe"].Value);
            // The comparison uses only the file name and ignores case, so a full path or a
            // different case in the record still matches our exe.
            if (!OurExes.Any(x => string.Equals(x, exe, StringComparison.OrdinalIgnoreCase))) return null;

            // The type pattern stops at the first character that cannot be part of a name, so any
            // message after the type name is left out.
            var type = System.Text.RegularExpressions.Regex.Match(text, @"Exception Info:\s*(?<type>[A-Za-z_][A-Za-z0-9_.`]*)");
            var detail = type.Success ? $"처리 못 한 예외 {type.Groups["type"].Value}" : "처리 못 한 예외";

            var frames = new List<string>();
            // Multiline makes ^ match at each line start, so only lines that begin with "at" count
            // as frames; the frame text runs up to the opening parenthesis of the argument list.
            foreach (System.Text.RegularExpressions.Match f in
                     System.Text.RegularExpressions.Regex.Matches(text, @"^\s*at\s+(?<frame>[A-Za-z_<][^\s(]*)\(", System.Text.RegularExpressions.RegexOptions.Multiline))
            {
                frames.Add(f.Groups["frame"].Value);
                if (frames.Count == 3) break;
            }

            // With no frames the result is the exception part alone, with no trailing separator.
            return frames.Count == 0 ? detail : detail + " · 자리 " + string.Join(" ← ", frames);
        }

        // Dedup preserving order, dropping empties.
        internal static string MergeDetails(IEnumerable<string> details)
        {
            var seen = new HashSet<string>();
            var parts = new List<string>();
            foreach (var d in details)
                if (!string.IsNullOrEmpty(d) && seen.Add(d)) parts.Add(d);
            return string.Join(" · ", parts);
        }

        private static string FileNameOnly(string s)
        {
            var t = (s ?? "").Trim();
            if (t.Length == 0) return "";
            // Both separators are checked, so names with Windows and Unix paths reduce the same
            // way; a trailing separator yields an empty name.
            int i = Math.Max(t.LastIndexOf('\\'), t.LastIndexOf('/'));
            return i < 0 ? t : t[(i + 1)..];
        }
    }
}
