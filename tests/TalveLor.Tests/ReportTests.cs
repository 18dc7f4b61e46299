/*
 * Exercises report output through its public entry points. Console runs, delivery copies and the
 * outbox write into fresh temp directories, so each run starts empty. The template, font, token,
 * changelog, graphics-output and order-sheet checks build their inputs in memory and assert on
 * returned values. The rule tests reset the static Delivery.Override in a finally block so it
 * cannot leak into later tests.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text.Json;
using TalveLor.Core;
using TalveLor.Core.Rendering;
using TalveLor.Core.Report;
using TalveLor.Core.Update;

namespace TalveLor.Tests;

/// <summary>
/// Tests in the same xunit collection never run in parallel, so this console run cannot overlap the
/// rule tests, which change static state.
/// </summary>
[Collection("console")]
public class ReportJobTests
{
    [Fact]
    public void Changelog_page_is_written_where_asked_and_the_path_printed()
    {
        // The "out" folder does not exist yet, so reading the page back proves the run created the
        // missing directory.
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "out", "changelog.html");
        var (code, output) = ConsoleRun.Main("--changelog-page", path);
        Assert.Equal(0, code);
        Assert.Contains(path, output);
        var html = File.ReadAllText(path);
        // Same version string that Changelog.Latest reports, so the page carries the newest entry
        // and one of its lines.
        Assert.Contains("0.1.2608377", html);
        Assert.Contains("랜 연결 상태 판정", html);
    }
}

[Collection("console")]
public class ReportRuleTests
{
    [Fact]
    public void Delivery_numbers_a_second_set_of_the_same_day_instead_of_overwriting()
    {
        var tmp = Directory.CreateTempSubdirectory().FullName;
        var html = Path.Combine(tmp, "report.html");
        var summary = Path.Combine(tmp, "summary.html");
        File.WriteAllText(html, "a");
        File.WriteAllText(summary, "b");
        // A fixed time gives a fixed "2026-08-01" prefix in every produced name.
        var when = new DateTime(2026, 8, 1, 10, 0, 0);
        // Override redirects delivery into the temp folder. It is static, which is why the finally
        // block clears it.
        Delivery.Override = Path.Combine(tmp, "out");
        try
        {
            var files = new[] { new Delivery.ReportFile(html), new Delivery.ReportFile(summary, "요약본") };
            // Copying the same set twice on one day must not overwrite. The serial "SN/1" appears
            // as "SN_1" in names.
            var first = Delivery.Copy(files, "SN/1", when);
            var second = Delivery.Copy(files, "SN/1", when);
            Assert.True(first.Ok && second.Ok);
            Assert.Equal(new[] { "2026-08-01_SN_1.html", "2026-08-01_SN_1_요약본.html" }, first.Files.Select(Path.GetFileName));
            // The second copy appends "-2" before the extension, and the label stays ahead of the
            // counter.
            Assert.Equal(new[] { "2026-08-01_SN_1-2.html", "2026-08-01_SN_1_요약본-2.html" }, second.Files.Select(Path.GetFileName));
            // A blank serial falls back to a fixed word, and the extension passed in is used as
            // is.
            Assert.Equal("2026-08-01_무번호.pdf", Delivery.FileNameFor("  ", when, ".pdf"));
        }
        finally { Delivery.Override = null; }
    }

    [Fact]
    public void Outbox_drops_items_older_than_sixty_days_when_a_new_one_arrives()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var t0 = new DateTime(2026, 1, 1);
        // Both timestamps of an item get the same moment, so its age is unambiguous.
        ReportOutbox.Item Item(string token, DateTime at) => new(token, "SN", "Standard", "Passed", at, "op", at);
        Assert.True(ReportOutbox.Enqueue(dir, Item("OLD", t0), "<p>old</p>"));
        Assert.True(ReportOutbox.Enqueue(dir, Item("MID", t0.AddDays(30)), "<p>mid</p>"));
        // NEW is dated 61 days after OLD but only 31 after MID, so only OLD passes the sixty-day
        // limit when NEW arrives.
        Assert.True(ReportOutbox.Enqueue(dir, Item("NEW", t0.AddDays(61)), "<p>new</p>"));
        Assert.Equal(new[] { "MID", "NEW" }, ReportOutbox.Pending(dir).Select(i => i.Token));
        // The dropped item's stored body goes with it, not just its queue entry.
        Assert.Null(ReportOutbox.ReadBody(dir, "OLD"));
    }

    [Fact]
    public void Template_keeps_locked_sections_visible_and_fixes_verdict_first_and_shop_last()
    {
        // The JSON lists shop first and verdict last, hides 01 (with a note) and 03, adds an
        // unknown id "zz" and omits "00".
        var tpl = ReportTemplate.Parse("""
            {"sections":[{"id":"shop"},{"id":"01","visible":false,"note":"메모"},{"id":"03","visible":false},{"id":"zz"},{"id":"verdict"}]}
            """);
        var s = tpl.Resolve();
        Assert.Equal("verdict", s[0].Id);
        // "00" is absent from the JSON yet resolves second, so missing sections are filled in.
        Assert.Equal("00", s[1].Id);
        Assert.Equal("shop", s[^1].Id);
        Assert.False(s.Single(x => x.Id == "01").Visible);
        Assert.Equal("메모", s.Single(x => x.Id == "01").Note);
        // 03 was hidden in the JSON but comes back visible, so it is one of the locked sections,
        // while 01 keeps its hidden flag and note.
        Assert.True(s.Single(x => x.Id == "03").Visible);
        // The count matching AllSections shows the unknown "zz" adds nothing and every known
        // section appears once.
        Assert.Equal(ReportTemplate.AllSections.Count, s.Count);
    }

    [Fact]
    public void Woff_holds_every_sfnt_table_compressed_or_as_is_and_reads_back()
    {
        byte[] glyf = Enumerable.Repeat((byte)7, 400).ToArray();   // compresses
        byte[] head = [1, 2, 3];                                   // would grow, so stored as is
        // Layout: 12-byte header, two 16-byte table records, glyf at 44 (400 bytes), head at 448
        // (3 bytes padded to 4), 452 bytes in all.
        var sfnt = new byte[12 + 32 + 404 + 4];
        BinaryPrimitives.WriteUInt32BigEndian(sfnt, 0x00010000);
        BinaryPrimitives.WriteUInt16BigEndian(sfnt.AsSpan(4), 2);
        void Rec(int i, string tag, int off, byte[] data)
        {
            var r = sfnt.AsSpan(12 + 16 * i);
            BinaryPrimitives.WriteUInt32BigEndian(r, BinaryPrimitives.ReadUInt32BigEndian(System.Text.Encoding.ASCII.GetBytes(tag)));
            // Each checksum field gets a distinct marker value; the test never reads it back.
            BinaryPrimitives.WriteUInt32BigEndian(r[4..], 0xABCD0000u + (uint)i);
            BinaryPrimitives.WriteUInt32BigEndian(r[8..], (uint)off);
            BinaryPrimitives.WriteUInt32BigEndian(r[12..], (uint)data.Length);
            data.CopyTo(sfnt, off);
        }
        Rec(0, "head", 44 + 404, head);   // listed first but sorts after "glyf"
        Rec(1, "glyf", 44, glyf);

        var woff = WoffWriter.FromSfnt(sfnt);
        uint U32(int at) => BinaryPrimitives.ReadUInt32BigEndian(woff.AsSpan(at));
        // The WOFF signature "wOFF", followed by the flavor copied from the sfnt version.
        Assert.Equal(0x774F4646u, U32(0));
        Assert.Equal(0x00010000u, U32(4));
        Assert.Equal((uint)woff.Length, U32(8));
        Assert.Equal(2, BinaryPrimitives.ReadUInt16BigEndian(woff.AsSpan(12)));
        // totalSfntSize counts each table padded to four bytes: 12 + 32 + 400 + 4 = 448.
        Assert.Equal((uint)(12 + 32 + 400 + 4), U32(16));
        var tables = new Dictionary<string, byte[]>();
        for (int i = 0; i < 2; i++)
        {
            // The WOFF header is 44 bytes; directory entries are 20 bytes: tag, offset, compressed
            // length, original length, checksum.
            int e = 44 + 20 * i;
            string tag = System.Text.Encoding.ASCII.GetString(woff, e, 4);
            int off = (int)U32(e + 4), comp = (int)U32(e + 8), orig = (int)U32(e + 12);
            Assert.Equal(0, off % 4);
            var stored = woff.AsSpan(off, comp).ToArray();
            // Equal lengths mean the table was stored uncompressed; otherwise it is a zlib stream.
            if (comp == orig) { tables[tag] = stored; continue; }
            using var z = new ZLibStream(new MemoryStream(stored), CompressionMode.Decompress);
            var back = new MemoryStream();
            z.CopyTo(back);
            tables[tag] = back.ToArray();
        }
        // Entries come out glyf before head even though the sfnt listed head first, so the
        // directory is sorted by tag.
        Assert.Equal(new[] { "glyf", "head" }, tables.Keys);
        Assert.Equal(glyf, tables["glyf"]);
        Assert.Equal(head, tables["head"]);
    }

    [Fact]
    public void Lookup_token_made_for_a_report_is_valid_and_lands_in_its_address()
    {
        var token = LookupToken.New();
        Assert.True(LookupToken.IsValid(token));
        // Two fresh tokens differ.
        Assert.NotEqual(token, LookupToken.New());
        Assert.EndsWith("/" + token, LookupToken.UrlFor(token));
        // Lowercase, a changed prefix and a one-character-shorter token must all fail, so validity
        // depends on case, the characters used and the exact length.
        Assert.False(LookupToken.IsValid(token.ToLowerInvariant()));
        Assert.False(LookupToken.IsValid("O0I1L" + token[5..]));
        Assert.False(LookupToken.IsValid(token[1..]));
        Assert.False(LookupToken.IsValid(null));
    }

    [Fact]
    public void Changelog_since_shows_only_newer_sets_and_the_notes_json_is_an_array()
    {
        Assert.Equal("0.1.2608377", Changelog.Latest!.Version);
        Assert.Equal(AppVersion.Current, AppVersion.Parse(Changelog.Latest.Version));
        // With no last-seen version, only the newest entry is shown.
        Assert.Equal(new[] { Changelog.Latest }, Changelog.Since(null));
        // Only versions strictly newer than the one given, newest first; the given version itself
        // is left out.
        Assert.Equal(new[] { "0.1.2608377", "0.1.2608338" }, Changelog.Since("0.1.2608328").Select(c => c.Version));
        Assert.Empty(Changelog.Since("0.1.2608377"));
        var notes = JsonSerializer.Deserialize<string[]>(ChangelogPage.LatestNotesJson())!;
        // The notes JSON is a plain string array of one to six lines, starting with the first line
        // of the newest entry.
        Assert.InRange(notes.Length, 1, 6);
        Assert.Equal(Changelog.Latest.Lines[0].Text, notes[0]);
    }

    [Fact]
    public void Sata_link_table_shows_on_a_pc_without_nvme_controllers()
    {
        // A synthetic report with no NVMe controller data and one SATA link. The SATA advice must
        // still render.
        var d = TalveLor.Cli.Program.SyntheticReport(DateTime.Now) with
        { Controllers = null, SataLinks = [(0, "WDC WD10EZEX", new TalveLor.Core.Storage.SataLink(3, 6))] };
        Assert.Contains("SATA 케이블 또는 보드 포트를 확인하세요", HtmlReport.Render(d));
    }

    [Fact]
    public void Graphics_outputs_of_two_cards_with_the_same_target_ids_stay_apart()
    {
        // Both adapters have a target id of 5. The DVI on adapter 1:0 must fold into that
        // adapter's DisplayPort, not into the HDMI on 2:0.
        var outs = GpuOutputs.Collapse([(4u, "DisplayPort", true, "1:0:DisplayPort:0"), (5u, "DVI", false, "1:0:DVI:1"),
            (5u, "HDMI", true, "2:0:HDMI:0")]);
        Assert.Equal([("DisplayPort", "1:0", true), ("HDMI", "2:0", false)], outs.Select(o => (o.Kind, o.Adapter, o.AlsoDvi)));
    }

    [Fact]
    public void Order_sheet_matches_only_what_it_can_tell_apart()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // A missing file yields null rather than an error.
        Assert.Null(OrderSpec.Load(Path.Combine(dir, "order.json")));
        File.WriteAllText(Path.Combine(dir, "bad.json"), "{");
        // Malformed JSON surfaces as IOException.
        Assert.Throws<IOException>(() => OrderSpec.Load(Path.Combine(dir, "bad.json")));
        File.WriteAllText(Path.Combine(dir, "order.json"),
            """{"orderNo":"A-1","cpu":"Ryzen 7 7800X3D","gpu":"RTX 4080","memory":"16GB","board":"B650 보드"}""");
        var spec = OrderSpec.Load(Path.Combine(dir, "order.json"))!;
        // The CPU name contains the ordered model. The GPU is a 4070 against an ordered 4080. The
        // two 16 GiB modules total 32GB against "16GB". The board name shares only "B650" with the
        // order.
        var sys = new SystemSnapshot(new CpuInfo("AMD Ryzen 7 7800X3D 8-Core Processor", "", "", 8, 16, 0),
            new BoardInfo("ASUS", "TUF B650-PLUS", null, null, null),
            [new MemoryModule("A2", null, null, 16UL << 30, 0, 0, null), new MemoryModule("B2", null, null, 16UL << 30, 0, 0, null)],
            [new GpuInfo("NVIDIA GeForce RTX 4070", null, 0, null, "")], [], [], DateTime.Now);
        var m = spec.Compare(sys).ToDictionary(x => x.Item, x => x.State);
        Assert.Equal("A-1", spec.OrderNo);
        Assert.Equal(MatchState.Same, m["CPU"]);
        Assert.Equal(MatchState.Different, m["그래픽카드"]);
        Assert.Equal(MatchState.Different, m["메모리"]);
        // A board matching only by chipset is Unsure rather than Same.
        Assert.Equal(MatchState.Unsure, m["메인보드"]);
        // The order sheet names no storage, so no storage row is produced.
        Assert.False(m.ContainsKey("저장장치"));
    }
}
