using TalveLor.StandIn;

namespace TalveLor.Tests;

/// <summary>
/// The stand-in server (stubs/server), started once in this process on a free loopback port, with the
/// test-only route on and small report limits so the limits can be reached.
/// </summary>
public static class StandIn
{
    static readonly Lazy<string> Started = new(() =>
    {
        var app = StandInServer.Build(["--urls", "http://127.0.0.1:0", "--TestAdmin=true", "--MaxReports=1", "--MaxHtmlBytes=2000"]);
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    });

    /// <summary>Its base address, e.g. http://127.0.0.1:41234.</summary>
    public static string Url => Started.Value;
}
