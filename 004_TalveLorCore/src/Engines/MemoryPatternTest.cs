using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TalveLor.Core.Engines;

/// <summary>메모리 검증의 한 번의 실패 결과. 어느 단계(Pass)에서 어느 오프셋에 무슨 값이 있었는지.</summary>
public sealed record MemErrorReport(long ByteOffset, ulong Expected, ulong Actual, string Pass)
{
    /// <summary>기대값과 실제값의 XOR — 어느 비트가 뒤집혔는지(단일 비트면 캐시·타이밍, 다중 비트면 모듈 문제의 단서).</summary>
    public ulong Xor => Expected ^ Actual;

    /// <summary>뒤집힌 비트 수.</summary>
    public int BitsFlipped => System.Numerics.BitOperations.PopCount(Xor);
}

/// <summary>
/// 메모리 안정성 검증의 클라이언트 측 핵심 — 패턴을 잡고, 비트를 흔들고, 뒤집힘을 잡는다.
/// 호출 측(MemoryPatternEngine)이 대용량 버퍼 확보·계정 권한 확인·LargePages 예약을 책임진다.
/// 이 클래스는 Memory&lt;byte&gt;를 받아가며 시간 예산·진행도·취소를 지킨다.
/// </summary>
public static class MemoryPatternTest
{
    /// <summary>
    /// Must stay a power of two because `i &amp; (CheckEvery - 1)` is used as a modulo. At 131072
    /// words (1 MiB), cancellation is checked and progress reported every 1 MiB, including at i =
    /// 0.
    /// </summary>
    private const int CheckEvery = 131072;

    /// <summary>
    /// 이동 상보(MOVINV) — Memory Test 5 스타일. 0(또는 seed) 채움 → 정방향 검증+보수 채움 → 역방향 검증+원복.
    /// 단일·이중 비트 고착, 워드 간 결합에 강하다. 검증 시점에 모든 메모리는 일정한 값을 가진다.
    /// </summary>
    public static MemErrorReport? RunMovingInversions(Memory<byte> buffer, ulong seed, IProgress<double>? progress, CancellationToken ct)
    {
        // Trailing bytes beyond a multiple of 8 are never written or checked. A buffer under 8
        // bytes passes without testing.
        var words = AsWords(buffer);
        if (words.Length == 0) return null;
        // Seed 0 is replaced by alternating bits, so the fill and its complement each mix ones and
        // zeros.
        ulong p = seed == 0 ? 0x5555_5555_5555_5555UL : seed;
        ulong inv = ~p;

        Fill(words, p, ct, progress, 0, 0.25);
        // Forward pass covers the progress range 0.25–0.6 and leaves every word holding inv before
        // the reverse pass starts.
        for (int i = 0; i < words.Length; i++)
        {
            if (words[i] != p) return new MemErrorReport(i * 8L, p, words[i], "정방향 검증");
            words[i] = inv;
            if ((i & (CheckEvery - 1)) == 0) { ct.ThrowIfCancellationRequested(); progress?.Report(0.25 + 0.35 * i / words.Length); }
        }
        // Walking downward checks the complement in the opposite address order. The final write
        // restores p, so a passing run ends with the buffer filled with p.
        for (int i = words.Length - 1; i >= 0; i--)
        {
            if (words[i] != inv) return new MemErrorReport(i * 8L, inv, words[i], "역방향 검증");
            words[i] = p;
            if ((i & (CheckEvery - 1)) == 0) { ct.ThrowIfCancellationRequested(); progress?.Report(0.6 + 0.4 * (words.Length - i) / words.Length); }
        }
        progress?.Report(1);
        return null;
    }

    /// <summary>
    /// 단일 비트 흔들기(Walking Ones) — bit 0..N 각각 4회(채움 p/검증/보수 채움/검증). 최대 256단계 규모라 bitsToTest로 하위 비트만 돌 수 있다.
    /// 2워드 임시 패턴은 stackalloc에 둔다.
    /// </summary>
    public static unsafe MemErrorReport? RunWalkingOnes(Memory<byte> buffer, IProgress<double>? progress, CancellationToken ct, int bitsToTest = 64)
    {
        var words = AsWords(buffer);
        if (words.Length == 0) return null;
        // Out-of-range values are clamped, so 0 tests bit 0 only and 100 tests all 64 bits.
        bitsToTest = Math.Clamp(bitsToTest, 1, 64);
        const int passesPerBit = 4;
        double total = bitsToTest * (double)passesPerBit;
        double done = 0;
        Span<ulong> tmp = stackalloc ulong[2];
        for (int b = 0; b < bitsToTest; b++)
        {
            ulong bit = 1UL << b;
            // 비트 하나(bit)와 그 보수(~bit)를 차례로 채우고 검증한다.
            tmp[0] = bit; tmp[1] = ~bit;
            for (int half = 0; half < 2; half++)
            {
                ulong p = tmp[half];
                // Each half uses two of the four progress units per bit: one for the fill and one
                // for the verify.
                Fill(words, p, ct, progress, done / total, (done + 1) / total);
                done += 1;
                for (int i = 0; i < words.Length; i++)
                {
                    if (words[i] != p) return new MemErrorReport(i * 8L, p, words[i], $"walking ones 비트 {b}{(p == bit ? "" : " (보수)")}");
                    if ((i & (CheckEvery - 1)) == 0) { ct.ThrowIfCancellationRequested(); progress?.Report((done + i / (double)words.Length) / total); }
                }
                done += 1;
            }
        }
        progress?.Report(1);
        return null;
    }

    /// <summary>
    /// 교차 트래픽(Cross traffic) — N개의 스레드가 자기 구간을 기대값으로 채우고 곧 읽어 검증한다.
    /// IMC·DIMM·컨트롤러에서 셀을 잡지 못하는 결함이 채우고 읽는 사이 인접 셀과의 간섭으로 드러나는 패턴이다.
    /// 스레드는 IsBackground이며 stop이 켜지거나 ct가 취소되거나 duration을 넘기면 빠진다.
    /// </summary>
    public static MemErrorReport? RunCrossTraffic(Memory<byte> buffer, TimeSpan duration, int threads, IProgress<double>? progress, CancellationToken ct)
    {
        // Cross traffic uses the full word count of the buffer; fewer than 1024 words returns null
        // without testing.
        int totalWords = buffer.Length / 8;
        if (totalWords < 1024) return null;
        if (threads <= 0) threads = Math.Max(2, Environment.ProcessorCount / 2);
        threads = Math.Min(threads, 32);
        int slice = totalWords / threads;
        // Keeps at least 128 words per thread. For example, 1024 words with 32 threads gives slice
        // 32, so it drops to 8 threads of 128 words each.
        if (slice < 128) { threads = Math.Max(1, totalWords / 128); slice = totalWords / threads; }

        MemErrorReport? failure = null;
        var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var sw = Stopwatch.StartNew();
        var workers = new List<Thread>();
        for (int t = 0; t < threads; t++)
        {
            int begin = t * slice;
            // The last thread also takes the remainder left by the integer division.
            int end = (t == threads - 1) ? totalWords : begin + slice;
            var th = new Thread(() =>
            {
                try
                {
                    // A Span can't be captured by the lambda, so each thread takes its own view of
                    // the shared buffer.
                    var span = MemoryMarshal.Cast<byte, ulong>(buffer.Span);
                    while (!stop.IsCancellationRequested && sw.Elapsed < duration)
                    {
                        for (int i = begin; i < end; i++) span[i] = Expected(i);
                        for (int i = begin; i < end; i++)
                        {
                            ulong exp = Expected(i);
                            if (span[i] != exp)
                            {
                                // Only the first report is kept; later mismatches from other
                                // threads are dropped.
                                Interlocked.CompareExchange(ref failure, new MemErrorReport(i * 8L, exp, span[i], "교차 트래픽"), null);
                                stop.Cancel();
                                return;
                            }
                        }
                    }
                }
                catch (OperationCanceledException) { }
            }) { IsBackground = true };
            th.Start();
            workers.Add(th);
        }
        // Polls every 200 ms for progress and forwards caller cancellation to the linked source.
        while (workers.Any(w => w.IsAlive))
        {
            Thread.Sleep(200);
            progress?.Report(Math.Min(1, sw.Elapsed.TotalSeconds / duration.TotalSeconds));
            if (ct.IsCancellationRequested) stop.Cancel();
        }
        foreach (var w in workers) w.Join(2000);
        sw.Stop();
        // Caller cancellation throws even when a failure was already recorded, so that failure is
        // not returned.
        ct.ThrowIfCancellationRequested();
        return failure;
    }

    /// <summary>
    /// 무작위 주소 순회(Random walk) — 채울 때도 검증할 때도 캐시 라인을 하나씩 bijection 순서로 방문한다.
    /// duration의 절반씩 서로소 보폭으로 두 번 돈다(채움 1회+검증 1회). 리프레시·타이밍에서 잘 잡힌다.
    /// </summary>
    public static MemErrorReport? RunRandomAddress(Memory<byte> buffer, TimeSpan duration, ulong seed, IProgress<double>? progress, CancellationToken ct)
    {
        var words = AsWords(buffer);
        // Words past the last whole 8-word line are not tested.
        int lines = words.Length / 8; // 채움·검증 시 캐시 라인(8 워드)의 정수 오프셋으로만 접근
        if (lines < 64) return null;
        if (seed == 0) seed = 0x9E3779B97F4A7C15UL;

        var sw = Stopwatch.StartNew();
        var pass = TimeSpan.FromSeconds(duration.TotalSeconds / 2);
        // Because step is coprime with lines, At(i) is a permutation of 0..lines-1. For example,
        // 10 lines with step 3 and start 0 visit 0,3,6,9,2,5,8,1,4,7.
        long step = Coprime(lines, seed);
        long start0 = (long)(seed % (ulong)lines);
        long At(long i) => (start0 + i * step) % lines;

        // 1) 캐시 라인을 하나씩 방문하며 채움
        long filled = 0;
        for (long i = 0; i < lines; i++)
        {
            long baseOff = At(i) * 8;
            for (int w = 0; w < 8; w++) words[(int)(baseOff + w)] = Expected((int)(baseOff + w));
            filled++;
            if ((i & 1023) == 0)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(0.5 * sw.Elapsed.TotalSeconds / duration.TotalSeconds);
                // Stopping here is safe because verification walks only the first `filled`
                // positions of the same permutation.
                if (i >= 8192 && sw.Elapsed >= pass) break; // 채움 절반 예산을 넘기면 채운 만큼만 검증(최소 8192 라인은 채움)
            }
        }
        // 2) 채운 만큼 같은 패턴으로 검증
        for (long i = filled - 1; i >= 0; i--)
        {
            long baseOff = At(i) * 8;
            for (int w = 0; w < 8; w++)
            {
                int idx = (int)(baseOff + w); ulong exp = Expected(idx);
                if (words[idx] != exp) return new MemErrorReport(idx * 8L, exp, words[idx], "무작위 주소 순회");
            }
            if ((i & 1023) == 0)
            {
                ct.ThrowIfCancellationRequested();
                progress?.Report(0.5 + 0.5 * sw.Elapsed.TotalSeconds / duration.TotalSeconds);
                // The verify pass stops at the full duration, so lines not yet reached are left
                // unchecked.
                if (sw.Elapsed >= duration) break;
            }
        }
        progress?.Report(1);
        return null;
    }

    /// <summary>모듈로 패턴 — 시간 예산 내에서 모듈로 자리 0,1,…를 돈다.
    /// 자리 c에 패턴을 쓰고 나머지 자리에 반전 값을 두 번 덮어쓴 뒤 자리 c를 검증한다.</summary>
    public static MemErrorReport? RunModulo(Memory<byte> buffer, TimeSpan duration, ulong pattern, IProgress<double>? progress, CancellationToken ct,
        Action<Memory<byte>>? beforeVerify = null)
    {
        var words = AsWords(buffer);
        const int m = 20;
        // Needs at least 64 words per modulo position (1280 words in total).
        if (words.Length < m * 64) return null;
        // A pattern of 0 becomes all ones. Either way, each position and its neighbours hold
        // complementary values.
        if (pattern == 0) pattern = ulong.MaxValue;
        ulong inverse = ~pattern;

        var sw = Stopwatch.StartNew();
        for (int c = 0; c < m; c++)
        {
            for (int i = c; i < words.Length; i += m) words[i] = pattern;
            for (int r = 0; r < 2; r++) // 나머지 자리를 반전 값으로 두 번 쓴다.
            {
                // The two full rewrites of the other positions are the disturbance the position-c
                // words must survive.
                for (int i = 0; i < words.Length; i++) if (i % m != c) words[i] = inverse;
                ct.ThrowIfCancellationRequested();
            }
            // Runs between the writes and the check, so anything the hook does to the buffer is
            // reflected in the result.
            beforeVerify?.Invoke(buffer); // 검증 직전 호출 측 훅.
            for (int i = c; i < words.Length; i += m)
                if (words[i] != pattern) return new MemErrorReport(i * 8L, pattern, words[i], $"모듈로 {m} (자리 {c})");
            progress?.Report(Math.Min(1, (c + 1) / (double)m));
            // Duration is checked only after a whole position finishes, so position 0 is always
            // completed.
            if (sw.Elapsed >= duration) break;
        }
        return null;
    }

    /// <summary>n과 서로소인 (n·φ 근사) 홀수 — Random walk 보폭. 먼저 황금비 근사를 시도하고 서로소가 될 때까지 2씩 더듬는다(넘치면 3에서 다시).</summary>
    private static long Coprime(long n, ulong seed)
    {
        // Callers pass lines of 64 or more. From n = 3 upward, the Clamp bounds would be inverted
        // for n = 3 and throw.
        if (n <= 2) return 1;
        // 황금비 근사(좋은 순환 보폭)에서 출발.
        long phi = (long)(n * 0.6180339887) | 1;
        // seed로 짝수만큼 비켜 다양화하고 [3, n-1] 안에 묶는다.
        long p = Math.Clamp(phi + (long)(seed % 1024) * 2, 3, n - 1) | 1;
        // p와 n이 서로소가 될 때까지 홀수를 2씩 더듬는다.
        for (int guard = 0; guard < 4096; guard++)
        {
            if (Gcd(p, n) == 1) return p;
            p += 2;
            if (p >= n) p = 3;
        }
        // Step 1 is still coprime with any n, so the walk remains a permutation, just a sequential
        // one.
        return 1; // 정해진 횟수 안에 찾지 못한 경우
    }

    /// <summary>
    /// Euclid's algorithm, returning a non-negative result.
    /// </summary>
    private static long Gcd(long a, long b) { while (b != 0) { (a, b) = (b, a % b); } return a < 0 ? -a : a; }

    /// <summary>버퍼를 패턴으로 채우기만 한다.</summary>
    public static void FillOnly(Memory<byte> buffer, ulong pattern)
    {
        var words = AsWords(buffer);
        for (int i = 0; i < words.Length; i++) words[i] = pattern;
    }

    /// <summary>검증 전용. 첫 불일치 오프셋을 돌려준다.</summary>
    public static MemErrorReport? VerifyOnly(Memory<byte> buffer, ulong pattern)
    {
        var words = AsWords(buffer);
        for (int i = 0; i < words.Length; i++)
            if (words[i] != pattern) return new MemErrorReport(i * 8L, pattern, words[i], "검증 전용");
        return null;
    }

    /// <summary>인덱스 의존 패턴 검증 — 워드 값이 자신의 인덱스에서 결정돼 주소가 뒤섞이거나 0으로 지워진 셀도 잡아낸다.</summary>
    public static MemErrorReport? VerifyAddressPattern(Memory<byte> buffer)
    {
        var words = AsWords(buffer);
        for (int i = 0; i < words.Length; i++)
        {
            ulong exp = Expected(i);
            if (words[i] != exp) return new MemErrorReport(i * 8L, exp, words[i], "주소 패턴 검증");
        }
        return null;
    }

    /// <summary>
    /// Writes the values VerifyAddressPattern expects, so the two must operate on the same word
    /// indexing.
    /// </summary>
    public static void FillAddressPattern(Memory<byte> buffer)
    {
        var words = AsWords(buffer);
        for (int i = 0; i < words.Length; i++) words[i] = Expected(i);
    }

    // 워드별 기대값 — 인덱스에서 결정되는 고르게 퍼진 값(SplitMix64식 혼합). seed 불필요, 무상태.
    private static ulong Expected(int wordIndex)
    {
        unchecked
        {
            ulong h = (ulong)(long)wordIndex * 0x9E3779B97F4A7C15UL;
            h = (h ^ (h >> 29)) * 0xBF58476D1CE4E5B9UL;
            return h ^ (h >> 32);
        }
    }

    private static Span<ulong> AsWords(Memory<byte> buffer)
    {
        // Rounds down to whole 64-bit words; for example, 20 bytes gives 2 words.
        int bytes = (buffer.Length / 8) * 8;
        return bytes == 0 ? Span<ulong>.Empty : MemoryMarshal.Cast<byte, ulong>(buffer.Span.Slice(0, bytes));
    }

    private static void Fill(Span<ulong> span, ulong value, CancellationToken ct, IProgress<double>? progress, double from, double to)
    {
        for (int i = 0; i < span.Length; i++)
        {
            span[i] = value;
            if ((i & (CheckEvery - 1)) == 0)
            {
                ct.ThrowIfCancellationRequested();
                // Maps position i into the [from, to] slice of the caller's overall progress
                // range.
                progress?.Report(from + (to - from) * i / span.Length);
            }
        }
    }
}
