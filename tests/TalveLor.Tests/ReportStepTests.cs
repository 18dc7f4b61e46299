/*
 * Runs the console program to write a preview report in both layouts and checks the page it leaves
 * under the data root. It then drives the report step directly while PDF creation cannot succeed,
 * and checks that the HTML page is still written and delivered and that messages come in the order
 * page, PDF warning, delivery.
 */
using TalveLor.Core;
using TalveLor.Core.Report;
using TalveLor.Cli;

namespace TalveLor.Tests;

[Collection("console")]
public class ReportStepTests
{
    [Theory]
    [InlineData("classic")]
    [InlineData("a4")]
    public void Preview_page_holds_the_verdict_band_and_every_visible_section(string layout)
    {
        var (code, output) = ConsoleRun.Main("--preview-report", "--layout", layout, "--no-pdf");
        Assert.Equal(0, code);
        // Preview folders end in "-" plus the layout, and the newest is taken by sorting names in
        // descending order.
        var dir = Directory.GetDirectories(Path.Combine(Paths.DataRoot, "preview"), "*-" + layout)
            .OrderByDescending(d => d).First();
        Assert.Contains(dir, output);
        var html = File.ReadAllText(Path.Combine(dir, "report.html"));
        Assert.Contains("class=\"verdict", html);
        // Each of these section numbers must appear as a numbered section on the page.
        foreach (var no in new[] { "00", "02", "03", "04", "06", "08" })
            Assert.Contains($"<span class=\"sn\">{no}</span>", html);
        Assert.True(File.Exists(Path.Combine(dir, "summary.html")));
        // Only the a4 layout carries a print page rule.
        if (layout == "a4") Assert.Contains("@page", html);
    }

    [Fact]
    public async Task Report_step_writes_the_page_and_delivers_it_even_when_the_pdf_fails()
    {
        var root = Directory.CreateTempSubdirectory("talvelor-delivery-").FullName;
        var path = Environment.GetEnvironmentVariable("PATH");
        // Delivery goes to a temporary folder; the override and PATH are both restored in finally,
        // since they are process-wide.
        Delivery.Override = root;
        // No msedge.exe on PATH: the PDF cannot be made.
        Environment.SetEnvironmentVariable("PATH", "/nonexistent");
        try
        {
            // SyntheticReport supplies report data without running a check.
            var d = Program.SyntheticReport(DateTime.Now);
            var runDir = Path.Combine(root, "run");
            var lines = new List<string>();
            var r = await RunReport.MakeAsync(d, runDir, FinishActions.Default, gatherFacts: false,
                say: (level, text) => lines.Add(level + " " + text));
            Assert.True(File.Exists(r.HtmlPath));
            Assert.Null(r.PdfPath);
            // The failed PDF is reported as problem text in the result, not as an exception.
            Assert.NotNull(r.PdfProblem);
            Assert.NotNull(r.Delivered);
            Assert.Null(r.Delivered!.Error);
            Assert.Contains(r.Delivered.Files, f => f.EndsWith(".html"));
            // The page comes first, the PDF warning after it, the delivery last.
            int page = lines.FindIndex(l => l.StartsWith("OK 성적서"));
            int pdf = lines.FindIndex(l => l.StartsWith("WARN PDF"));
            int copy = lines.FindIndex(l => l.StartsWith("OK 문서본 폴더"));
            Assert.True(page >= 0 && page < pdf && pdf < copy, string.Join("\n", lines));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Delivery.Override = null;
        }
    }
}
