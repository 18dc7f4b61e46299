using System;
using System.Collections.Generic;

namespace TalveLor.Core;

/// <summary>OS 에서 메모리를 조각으로 받아 쥐고 놓지 않는 도구.</summary>
/// <param name="alloc">할당 함수. 기본은 <c>new byte[n]</c>; 테스트에서는 가짜를 넣는다.</param>
/// <remarks>
/// OOM 은 던지지 않고 <b>받은 만큼</b>만 쥔다.
/// </remarks>
public sealed class HeldChunks : IDisposable
{
    public const int MinChunkMb = 64;

    readonly Func<long, byte[]> _alloc;
    readonly List<byte[]> _chunks = new();
    /// <summary>
    /// Tests can pass an allocator that throws, to exercise the halving path without using real
    /// memory.
    /// </summary>
    public HeldChunks(Func<long, byte[]> alloc = null) => _alloc = alloc ?? (n => new byte[n]);

    public int HeldMb { get; private set; }
    public int Count => _chunks.Count;

    /// <summary>마지막으로 실패한 시도 크기(MB).</summary>
    public int LastFailedMb { get; private set; }

    /// <summary>최대 <paramref name="wantMb"/> MB 를 받아 쥔다. OOM 이면 절반씩 줄여 다시 시도한다.</summary>
    public byte[] Take(int wantMb, out int gotMb)
    {
        gotMb = 0;
        if (wantMb <= 0) return null;
        var tryMb = wantMb;
        while (true)
        {
            try
            {
                // The long multiply keeps large sizes from overflowing int: 4096 MB is
                // 4,294,967,296 bytes.
                var chunk = _alloc(tryMb * 1024L * 1024L);
                _chunks.Add(chunk);
                HeldMb += tryMb;
                gotMb = tryMb;
                return chunk;
            }
            catch (Exception ex) when (ex is OutOfMemoryException or OverflowException)
            {
                // After the final failure this holds the last size tried, 64 MB or less, not the
                // size first asked for.
                LastFailedMb = tryMb;
                GC.Collect();
                // Asking for 64 MB or less makes exactly one attempt; a larger request halves
                // toward 64, e.g. 1000, 500, 250, 125, 64.
                if (tryMb <= MinChunkMb) return null;
                tryMb = Math.Max(MinChunkMb, tryMb / 2);
            }
        }
    }

    public void Dispose()
    {
        // Clearing the list drops the only references, so the collection below can reclaim the
        // chunks.
        _chunks.Clear();
        HeldMb = 0;
        // Blocking compaction also runs when nothing was ever held.
        ReturnToWindows();
    }

    /// <summary>놓은 메모리를 OS 에 되돌린다.</summary>
    public static void ReturnToWindows()
        => GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
}
