namespace TalveLor.Core.Storage;

/// <summary>
/// The operator's answer before the bench is allowed to write anything.
///
/// Read is unbounded — it never changes a byte on the drive. Write is
/// bounded, because every byte written is spent wear, and a customer's
/// drive is not ours to spend.
/// </summary>
public sealed record WriteVerdict(bool Allowed, long BudgetMb, string Reason)
{
    /// <summary>
    /// A denial carries a zero budget, so nothing downstream can write even if Allowed is ignored.
    /// </summary>
    public static WriteVerdict Deny(string why) => new(false, 0, why);
}
