namespace TalveLor.Core;

/// <summary>Which scans an edition may run, and whether it is blocked and why.</summary>
public sealed record Entitlements(bool Blocked = false, string BlockedWhy = "", bool QuickCheck = true,
                                  bool Benchmark = true, bool Smart = true, bool Configuration = true)
{
    /// <summary>The narrowest entitlements. The quick check and the benchmark are off; disk health and the configuration scan stay on.</summary>
    public static Entitlements Narrowest { get; } = new(QuickCheck: false, Benchmark: false);

    /// <summary>The paid edition's entitlements — every switch on.</summary>
    public static Entitlements PaidDefault { get; } = new(QuickCheck: true, Benchmark: true, Smart: true, Configuration: true);
}

/// <summary>Which edition this process is.</summary>
public enum Edition { Free, Paid }

/// <summary>What the current edition may do.</summary>
public static class FeatureGate
{
    /// <summary>The edition, chosen at process start; the paid edition unless set otherwise.</summary>
    public static Edition Current { get; set; } = Edition.Paid;

    /// <summary>The entitlements the free edition runs under; unset, the narrowest ones.</summary>
    public static Entitlements Grant { get; set; } = Entitlements.Narrowest;

    /// <summary>
    /// Only Free narrows anything. Every other edition value counts as paid.
    /// </summary>
    private static bool Free => Current == Edition.Free;

    // ---- Paid edition only --------------------------------

    /// <summary>System judgement.</summary>
    public static bool CanJudge => !Free;
    /// <summary>Certificate issuance.</summary>
    public static bool CanIssueCertificate => !Free;
    /// <summary>Publishing the result.</summary>
    public static bool CanPublish => !Free;
    /// <summary>The certification tiers.</summary>
    public static bool CanRunCertTiers => !Free;
    /// <summary>The long load test.</summary>
    public static bool CanRunLongLoad => !Free;
    /// <summary>Power cycling tests.</summary>
    public static bool CanCyclePower => !Free;
    /// <summary>The disk surface read test.</summary>
    public static bool CanSurfaceScan => !Free;
    /// <summary>Running the per-core tests one after another.</summary>
    public static bool CanRunPerCoreSequential => !Free;

    /// <summary>Automatic updates.</summary>
    public static bool AutoUpdates => !Free;
    /// <summary>Whether signing in is required.</summary>
    public static bool RequiresSignIn => !Free;

    // ---- Scans the free edition runs when its entitlements allow ----------------

    /// <summary>Run the quick check — a paid build always, the free one when its entitlements allow.</summary>
    public static bool CanQuickCheck => !Free || (!Grant.Blocked && Grant.QuickCheck);
    /// <summary>Run the CPU benchmark — a paid build always, the free one when its entitlements allow.</summary>
    public static bool CanBenchmark => !Free || (!Grant.Blocked && Grant.Benchmark);
    /// <summary>Read disk health (SMART).</summary>
    public static bool CanReadSmart => !Free || (!Grant.Blocked && Grant.Smart);

    /// <summary>Run the configuration scan.</summary>
    public static bool CanScanConfiguration => !Free || (!Grant.Blocked && Grant.Configuration);
    /// <summary>The safety checks — on in every edition.</summary>
    public static bool SafetyGuards => true;

    /// <summary>Sending the field report — on in every edition.</summary>
    public static bool SendsFieldReport => true;

    /// <summary>Whether the free edition's entitlements are blocked; never on the paid edition.</summary>
    public static bool Blocked => Free && Grant.Blocked;
    /// <summary>Why the entitlements are blocked — empty when they aren't.</summary>
    public static string BlockedWhy => Blocked ? Grant.BlockedWhy : "";
}
