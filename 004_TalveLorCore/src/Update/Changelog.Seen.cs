using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalveLor.Core.Persistence;

namespace TalveLor.Core.Update;

/// <summary>
/// Per-version changes for the in-app channel: the change-sets not yet seen since the
/// last open. Selection is pure (no I/O inside) over the compiled catalog; the
/// "last seen" marker is persisted to disk separately.
/// </summary>
public static partial class Changelog
{
    /// <summary>
    /// The current release's change-set (the catalog's newest one). <c>null</c> only if
    /// the catalog is empty.
    /// </summary>
    public static ChangeSet? Latest => All.Count > 0 ? All[0] : null;

    /// <summary>
    /// Change-sets NEWER than <paramref name="lastSeen"/>, in catalog order (the in-app
    /// "what's new" since the user's last open). Null/unparseable
    /// <paramref name="lastSeen"/> ⇒ just the latest set (a first open shows the current
    /// release). Equal to or above the catalog's newest set ⇒ NONE, since nothing is
    /// "new". Deterministic.
    /// </summary>
    public static IReadOnlyList<ChangeSet> Since(string? lastSeen)
    {
        var from = AppVersion.Parse(lastSeen);
        // An unreadable marker is treated like a first open and shows only the newest set. An
        // empty catalog gives an empty list here.
        if (from is null) return Latest is null ? [] : [Latest];
        // Uses a strict greater-than, so a marker equal to the newest catalog version yields an
        // empty list. A marker above every catalog version also yields an empty list. Catalog
        // entries whose version fails to parse are always skipped.
        return All.Where(c => AppVersion.Parse(c.Version) is { } v && v > from.Value).ToList();
    }

    private static string SeenPath(string dataRoot) => Path.Combine(dataRoot, "seen-version.txt");

    /// <summary>
    /// The version the user has already seen (persisted marker under
    /// <paramref name="dataRoot"/>), or <c>null</c> if never (a first open). Any
    /// read fault ⇒ null (the flyout then shows the current release).
    /// </summary>
    public static string? LastSeen(string dataRoot)
    {
        try
        {
            var p = SeenPath(dataRoot);
            // A missing marker is the normal first-open case, so it returns null without taking
            // the exception path.
            if (!File.Exists(p)) return null;
            var t = File.ReadAllText(p).Trim();
            // The trim makes a blank or whitespace-only marker count as never seen, which is a
            // first open, and not as an unparseable version.
            return t.Length == 0 ? null : t;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Persist <paramref name="version"/> as seen (atomic write) so the in-app "what's
    /// new" flyout shows each release exactly once. No-op on a filesystem fault — the
    /// marker is a seen-state nicety, never load-bearing (a missed write just re-shows
    /// the flyout next open).
    /// </summary>
    public static void MarkSeen(string dataRoot, string version)
    {
        // Only IO and access faults are swallowed. Any other exception from the write reaches the
        // caller.
        try { AtomicFile.WriteAllText(SeenPath(dataRoot), version); }
        catch (IOException) { } // marker loss = re-show
        catch (UnauthorizedAccessException) { }
    }
}
