// Stand-in for the servers TalveLor talks to over HTTPS, none of which can be reached here: the
// account portal (Account/Elvilin.cs, and the bench outbox Bench/UploadSender.cs), ranking
// (Bench/Ranking/RankUploader.cs), field reports (Field/FieldReportSender.cs), the AS desk
// (Field/AsSender.cs) and trade certificates (Trade/TradeClient.cs). One process on 127.0.0.1 with
// in-memory state, answering with the shapes those clients read. Sign-in is a stand-in: any
// non-empty name and password get a session, and a device-code login is approved after its first
// poll. Licence-type answers always refuse (access, certificate plan and start, the narrowest free
// grant, no trade points). Only a process started with --TestAdmin=true serves /test/points, by
// which a test's own call grants trade points.
//
//   dotnet run --project stubs/server -- --urls http://127.0.0.1:5080 [--MaxReports=N] [--MaxHtmlBytes=N] [--TestAdmin=true]
//
// Then point the code at it: TALVELOR_ACCOUNT_BASE=http://127.0.0.1:5080/luxauth,
// TALVELOR_RANK_ENDPOINT=http://127.0.0.1:5080/api/rank,
// TALVELOR_FIELD_ENDPOINT=http://127.0.0.1:5080/luxauth/api/field-report,
// TALVELOR_AS_ENDPOINT=http://127.0.0.1:5080/luxauth/api/as/send, TALVELOR_TRADE_BASE=http://127.0.0.1:5080.
namespace TalveLor.StandIn;

public static class StandInServer
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>The app with every service mapped; settings come from the command line.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var cfg = app.Configuration;
        new Portal(cfg.GetValue("MaxReports", 200), cfg.GetValue("MaxHtmlBytes", 5_000_000)).Map(app);
        new Ranking().Map(app);
        new Desks().Map(app);
        new Trade().Map(app, cfg.GetValue("TestAdmin", false));
        return app;
    }
}
