using System;
using System.Collections.Generic;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Threading;

namespace TalveLor.Core.Engines;

/// <summary>
/// CPU 명령어 회로 진단.
/// 같은 입력을 하드웨어 명령어(가볍고 빠른 경로)와 한 비트씩 푸는
/// 참조 풀이(단순하고 틀릴 수 없는 경로)로 계산해, 결과가 같은지를 본다.
/// AES는 국제 표준(FIPS-197)이 정한 정답과, PCLMULQDQ는 고정된 입력에서
/// 한 비트씩 푼 캐리 없는 곱셈과 대조한다.
/// </summary>
public static partial class CpuInstructionKernel
{
    /// <summary>진단 실행기 — PopcntAvailable: POPCNT(비트=1인 칸 수) 지원 여부</summary>
    public static bool PopcntAvailable => Popcnt.X64.IsSupported;
    /// <summary>진단 실행기 — Bmi1Available: BMI1(비트 정리) 지원 여부</summary>
    public static bool Bmi1Available => Bmi1.X64.IsSupported;
    /// <summary>진단 실행기 — Bmi2Available: BMI2(비트 자리 옮기기) 지원 여부</summary>
    public static bool Bmi2Available => Bmi2.X64.IsSupported;
    /// <summary>진단 실행기 — AesAvailable: AES(암호 비트셔플) 지원 여부</summary>
    public static bool AesAvailable => Aes.IsSupported && Sse2.IsSupported;
    /// <summary>진단 실행기 — Sse2Available: SSE2(128비트 묶음 계산) 지원 여부</summary>
    public static bool Sse2Available => Sse2.IsSupported;
    /// <summary>진단 실행기 — Sse41Available: SSE4.1(빼기·정수곱·둥글림) 지원 여부</summary>
    public static bool Sse41Available => Sse41.IsSupported;
    /// <summary>진단 실행기 — Sse42Available: SSE4.2(CRC32) 지원 여부</summary>
    public static bool Sse42Available => Sse42.X64.IsSupported;
    /// <summary>진단 실행기 — AvxAvailable: AVX(256비트 묶음 계산) 지원 여부</summary>
    public static bool AvxAvailable => Avx.IsSupported;
    /// <summary>진단 실행기 — Sse3Available: SSE3(가로 덧셈) 지원 여부</summary>
    public static bool Sse3Available => Sse3.IsSupported;
    /// <summary>진단 실행기 — Ssse3Available: SSSE3(자리 섞기·절댓값) 지원 여부</summary>
    public static bool Ssse3Available => Ssse3.IsSupported;
    /// <summary>진단 실행기 — PclmulAvailable: PCLMULQDQ(캐리 없는 곱셈) 지원 여부</summary>
    public static bool PclmulAvailable => Pclmulqdq.IsSupported && Sse2.IsSupported;

    /// <summary>CPU가 실제 지원한 명령어의 이름 목록</summary>
    public static IReadOnlyList<string> Verified()
    {
        var r = new List<string>();
        if (Sse2Available) r.Add("SSE2");
        if (Sse3Available) r.Add("SSE3");
        if (Ssse3Available) r.Add("SSSE3");
        if (Sse41Available) r.Add("SSE4.1");
        if (Sse42Available) r.Add("SSE4.2");
        if (AvxAvailable) r.Add("AVX");
        if (PclmulAvailable) r.Add("PCLMULQDQ");
        if (PopcntAvailable) r.Add("POPCNT");
        if (Bmi1Available) r.Add("BMI1");
        if (Bmi2Available) r.Add("BMI2");
        if (AesAvailable) r.Add("AES");
        return r;
    }

    /// <summary>불일치 한 건 — 명령어 이름과 자세한 내용</summary>
    public sealed record Mismatch(string Instruction, string Detail);

    /// <summary>
    /// 대조. rounds번(최소 1번) 무작위 입력으로 지원되는 명령어마다
    /// 하드웨어 결과와 참조 풀이를 비교하고, 끝으로 AES·PCLMULQDQ를 대조한다.
    /// </summary>
    public static IReadOnlyList<Mismatch> Verify(int rounds, CancellationToken ct)
    {
        var bad = new List<Mismatch>();
        ulong seed = 0x243F6A8885A308D3UL;

        // Zero or negative rounds still run one round, so the hardware always gets checked at
        // least once.
        for (int round = 0; round < Math.Max(1, rounds); round++)
        {
            // Cancellation is checked only at the start of each round. The AES and PCLMULQDQ
            // checks after the loop run without a check.
            ct.ThrowIfCancellationRequested();
            // Next scrambles its state in place and returns a multiplied value, and that value
            // then becomes the new state. The seed is fixed, so every run draws the same inputs,
            // and a mismatch seen once can be repeated.
            seed = Next(ref seed);
            ulong s1 = seed;
            // This second draw advances the state again, so s1 and s2 differ in every round.
            ulong s2 = Next(ref seed); // 두 번째 입력

            // ── POPCNT: 하드웨어가 센 값을 안심할 수 있는가 ──
            if (PopcntAvailable)
            {
                ulong got = Popcnt.X64.PopCount(s1);
                ulong want = SlowPopCount(s1);
                if (got != want) bad.Add(new Mismatch("POPCNT", $"{s1:X16} → {got} (맞는 값 {want})"));
            }

            // ── BMI1: ANDN·TZCNT·BLSI·BLSR ──
            if (Bmi1Available)
            {
                ulong gotAndn = Bmi1.X64.AndNot(s1, s2);
                ulong wantAndn = ~s1 & s2;
                if (gotAndn != wantAndn) bad.Add(new Mismatch("BMI1 ANDN", $"{s1:X16} · {s2:X16}"));

                // With s1 = 0, TZCNT returns 64, and SlowTrailingZeros returns 64 for that case
                // too.
                ulong gotTz = Bmi1.X64.TrailingZeroCount(s1);
                ulong wantTz = SlowTrailingZeros(s1);
                if (gotTz != wantTz) bad.Add(new Mismatch("BMI1 TZCNT", $"{s1:X16} → {gotTz} (맞는 값 {wantTz})"));

                ulong gotBlsi = Bmi1.X64.ExtractLowestSetBit(s1);
                // C# binds ~s1 + 1 before &, so this is s1 & -s1, which keeps only the lowest set
                // bit. For example, 0b1100 gives 0b0100, and 0 gives 0, the same as BLSI.
                ulong wantBlsi = s1 & ~s1 + 1UL;
                if (gotBlsi != wantBlsi) bad.Add(new Mismatch("BMI1 BLSI", $"{s1:X16}"));

                ulong gotBlsr = Bmi1.X64.ResetLowestSetBit(s1);
                // s1 - 1 binds before &, so this clears the lowest set bit. For example, 0b1100
                // gives 0b1000. For 0 it is 0 & ulong.MaxValue, which is 0.
                ulong wantBlsr = s1 & s1 - 1UL;
                if (gotBlsr != wantBlsr) bad.Add(new Mismatch("BMI1 BLSR", $"{s1:X16}"));
            }

            // ── SSE2: 128비트 한 번에 묶는 덧셈·곱셈·나눗셈 ──
            if (Sse2Available)
            {
                // Both vectors reuse the same four 32-bit halves in a different order, so every
                // lane pairs two different halves.
                var a = Vector128.Create((int)(s1 >> 32), (int)s1, (int)(s2 >> 32), (int)s2);
                var b = Vector128.Create((int)s2, (int)(s1 >> 32), (int)s1, (int)(s2 >> 32));
                CheckInt4(bad, "SSE2 PADDD", Sse2.Add(a, b), a, b, (p, q) => p + q);
                CheckInt4(bad, "SSE2 PAND", Sse2.And(a, b), a, b, (p, q) => p & q);
                CheckInt4(bad, "SSE2 PXOR", Sse2.Xor(a, b), a, b, (p, q) => p ^ q);
                // 시프트 개수를 상수로 — 하드웨어와 풀이가 같은 개수로 가게
                CheckInt4(bad, "SSE2 PSLLD", Sse2.ShiftLeftLogical(a, 3), a, a, (p, _) => p << 3);
                CheckInt4(bad, "SSE2 PSRAD", Sse2.ShiftRightArithmetic(a, 3), a, a, (p, _) => p >> 3);

                var fx = Vector128.Create(BitsToFinite(s1), BitsToFinite(s2));
                var fy = Vector128.Create(BitsToFinite(s2 ^ 0x5555UL), BitsToFinite(s1 ^ 0xAAAAUL));
                CheckDouble2(bad, "SSE2 ADDPD", Sse2.Add(fx, fy), fx, fy, (p, q) => p + q);
                CheckDouble2(bad, "SSE2 MULPD", Sse2.Multiply(fx, fy), fx, fy, (p, q) => p * q);
                CheckDouble2(bad, "SSE2 DIVPD", Sse2.Divide(fx, fy), fx, fy, (p, q) => p / q);

                // ── SQRTPD: IEEE 754는 제곱근도 올바르게 반올림된 값을 요구한다 ──
                var sqrtIn = Sse2.Max(fx, Vector128<double>.Zero); // 음수가 아닌 입력
                CheckDouble2(bad, "SSE2 SQRTPD", Sse2.Sqrt(sqrtIn), sqrtIn, fx, (p, _) => Math.Sqrt(p));
            }

            // ── SSE4.1: 정수곱·최소·최대·둥글림 ──
            if (Sse41Available)
            {
                var a = Vector128.Create((int)(s1 >> 32), (int)s1, (int)(s2 >> 32), (int)s2);
                var b = Vector128.Create((int)s2, (int)(s1 >> 32), (int)s1, (int)(s2 >> 32));
                CheckInt4(bad, "SSE4.1 PMULLD", Sse41.MultiplyLow(a, b), a, b, (p, q) => p * q);
                CheckInt4(bad, "SSE4.1 PMINSD", Sse41.Min(a, b), a, b, Math.Min);
                CheckInt4(bad, "SSE4.1 PMAXSD", Sse41.Max(a, b), a, b, Math.Max);

                var fx = Vector128.Create(BitsToFinite(s1), BitsToFinite(s2));
                CheckDouble2(bad, "SSE4.1 ROUNDPD(floor)", Sse41.Floor(fx), fx, fx, (p, _) => Math.Floor(p));
                CheckDouble2(bad, "SSE4.1 ROUNDPD(ceil)", Sse41.Ceiling(fx), fx, fx, (p, _) => Math.Ceiling(p));
            }

            // ── SSE4.2: CRC32C — 한 비트씩 계산한 값과 대조 ──
            if (Sse42Available)
            {
                // Both sides start from 0xFFFFFFFF and skip the final inversion, so they match
                // each other rather than the usual CRC32C check value. The upper 32 bits of the
                // hardware result are zero, so only the low 32 are compared.
                ulong crcGot = Sse42.X64.Crc32(0xFFFFFFFFUL, s1);
                uint want = SlowCrc32C(0xFFFFFFFF, s1);
                if ((uint)crcGot != want)
                    bad.Add(new Mismatch("SSE4.2 CRC32", $"{s1:X16} → {crcGot:X8} (맞는 값 {want:X8})"));
            }

            // ── SSE3 HADDPD(가로 덧셈) — 가로 한 쌍의 합 ──
            if (Sse3Available)
            {
                var a = Vector128.Create(BitsToFinite(s1), BitsToFinite(s2));
                var b = Vector128.Create(BitsToFinite(s1 ^ 0x5A5AUL), BitsToFinite(s2 ^ 0xA5A5UL));
                var got = Sse3.HorizontalAdd(a, b);
                double want0 = a.GetElement(0) + a.GetElement(1);
                double want1 = b.GetElement(0) + b.GetElement(1);
                if (!SameBits(got.GetElement(0), want0) || !SameBits(got.GetElement(1), want1))
                    bad.Add(new Mismatch("SSE3 HADDPD", $"{got.GetElement(0)} · {got.GetElement(1)} " +
                        $"(맞는 값 {want0} · {want1})"));
            }

            // ── SSSE3 PSHUFB(자리 섞기)·PABSD(절댓값) ──
            if (Ssse3Available)
            {
                // s1 fills bytes 0 to 7 and s2 fills bytes 8 to 15.
                var src = Vector128.Create(s1, s2).AsByte();
                // byte n ← byte (15 − n): 16자리 순서 뒤집기
                var idx = Vector128.Create(
                    (byte)15, 14, 13, 12, 11, 10, 9, 8, 7, 6, 5, 4, 3, 2, 1, 0);
                var got = Ssse3.Shuffle(src, idx);
                for (int n = 0; n < 16; n++)
                    if (got.GetElement(n) != src.GetElement(15 - n))
                    {
                        bad.Add(new Mismatch("SSSE3 PSHUFB", $"{n}번 자리 {got.GetElement(n):X2} " +
                            $"(맞는 값 {src.GetElement(15 - n):X2})"));
                        break;
                    }

                // int.MinValue + 1 is the most negative value whose absolute value fits. Math.Abs
                // throws on int.MinValue itself.
                var neg = Vector128.Create(-1, int.MinValue + 1, -12345, 6789);
                var abs = Ssse3.Abs(neg).AsInt32();
                for (int n = 0; n < 4; n++)
                {
                    int want = Math.Abs(neg.GetElement(n));
                    if (abs.GetElement(n) != want)
                    {
                        bad.Add(new Mismatch("SSSE3 PABSD", $"{neg.GetElement(n)} → {abs.GetElement(n)} (맞는 값 {want})"));
                        break;
                    }
                }
            }

            // ── AVX: 256비트 묶음 계산 ──
            if (AvxAvailable)
            {
                var fx = Vector256.Create(
                    BitsToFinite(s1), BitsToFinite(s2), BitsToFinite(s1 ^ 0x1234UL), BitsToFinite(s2 ^ 0x9876UL));
                var fy = Vector256.Create(
                    BitsToFinite(s2 ^ 0x5555UL), BitsToFinite(s1 ^ 0xAAAAUL), BitsToFinite(s1 ^ 0x0F0FUL), BitsToFinite(s2 ^ 0xF0F0UL));
                CheckDouble4(bad, "AVX VADDPD", Avx.Add(fx, fy), fx, fy, (p, q) => p + q);
                CheckDouble4(bad, "AVX VMULPD", Avx.Multiply(fx, fy), fx, fy, (p, q) => p * q);
                CheckDouble4(bad, "AVX VDIVPD", Avx.Divide(fx, fy), fx, fy, (p, q) => p / q);
            }

            // ── BMI2: PEXT(자리 모으기)·PDEP(자리 흩뿌리기)·BZHI ──
            if (Bmi2Available)
            {
                // bits ranges over 0 to 63, so BZHI with 0 (result 0) is also exercised.
                // SlowZeroHigh handles 64 and above separately because 1UL << 64 wraps the shift
                // count to 0.
                uint bits = (uint)(s1 % 64);
                ulong zh = Bmi2.X64.ZeroHighBits(s1, bits);
                ulong wantZh = SlowZeroHigh(s1, (int)bits);
                if (zh != wantZh) bad.Add(new Mismatch("BMI2 BZHI", $"{s1:X16} · {bits}비트"));

                ulong gotPext = Bmi2.X64.ParallelBitExtract(s1, s2);
                ulong wantPext = SlowExtract(s1, s2);
                if (gotPext != wantPext) bad.Add(new Mismatch("BMI2 PEXT", $"{s1:X16} · 자리 {s2:X16}"));

                ulong gotPdep = Bmi2.X64.ParallelBitDeposit(s1, s2);
                ulong wantPdep = SlowDeposit(s1, s2);
                if (gotPdep != wantPdep) bad.Add(new Mismatch("BMI2 PDEP", $"{s1:X16} · 자리 {s2:X16}"));
            }
        }

        // ── AES: 정답이 따로 있는 회로 — FIPS-197의 AES-128 정답과 대조 ──
        if (AesAvailable && !AesKnownAnswerOk())
            bad.Add(new Mismatch("AES", "국제 표준(FIPS-197)이 정한 정답과 다릅니다"));

        // ── PCLMULQDQ: GF(2) 위의 캐리 없는 곱셈 ──
        if (PclmulAvailable && !PclmulOk())
            bad.Add(new Mismatch("PCLMULQDQ", "캐리 없는 곱셈 결과가 다릅니다 — 디스크 암호화·보안 연결에 쓰이는 회로입니다"));

        return bad;
    }

    /// <summary>
    /// PCLMULQDQ 대조 — 캐리 없는 곱셈(GF(2) 위의 다항식 곱)을
    /// 고정된 입력마다 한 비트씩 푼 값과 비교한다.
    /// </summary>
    public static bool PclmulOk()
    {
        // The inputs include 0, 1, all ones and the top bit alone, which exercise empty products,
        // identity and the largest spill into the high half.
        ulong[] xs = { 0x0123456789ABCDEFUL, ulong.MaxValue, 1, 0x8000000000000000UL };
        ulong[] ys = { 0xFEDCBA9876543210UL, 1, 0, 0xDEADBEEFCAFEBABEUL };
        foreach (var x in xs)
            foreach (var y in ys)
            {
                // Control 0x00 multiplies the low 64-bit lane of each operand. The high lanes are
                // zero, so the whole product lands in the 128-bit result.
                var got = Pclmulqdq.CarrylessMultiply(Vector128.Create(x, 0UL), Vector128.Create(y, 0UL), 0x00);
                var (lo, hi) = SlowCarryless(x, y);
                if (got.GetElement(0) != lo || got.GetElement(1) != hi)
                    return false;
            }
        return true;
    }

    /// <summary>
    /// 캐리 없는 곱셈 — y의 비트 자리마다 x를 그 칸만큼 왼쪽으로
    /// 옮겨 XOR한다. 64비트를 넘친 부분이 위쪽 64비트가 된다.
    /// </summary>
    private static (ulong Low, ulong High) SlowCarryless(ulong x, ulong y)
    {
        ulong lo = 0, hi = 0;
        for (int n = 0; n < 64; n++)
            if ((y >> n & 1UL) != 0)
            {
                lo ^= x << n;
                // The n > 0 guard is needed because C# masks the shift count to 6 bits, so x >> 64
                // would give x instead of 0. At n = 0 nothing spills into the high half.
                if (n > 0) hi ^= x >> (64 - n);
            }
        return (lo, hi);
    }

    /// <summary>AES-128 정답 대조 — FIPS-197 부록 C.1 의 키·평문으로 암호문을 만들어 정답과 비교한다.</summary>
    private static bool AesKnownAnswerOk()
    {
        var key = Vector128.Create((byte)0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07,
                                   0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d, 0x0e, 0x0f);
        var plain = Vector128.Create((byte)0x00, 0x11, 0x22, 0x33, 0x44, 0x55, 0x66, 0x77,
                                     0x88, 0x99, 0xaa, 0xbb, 0xcc, 0xdd, 0xee, 0xff);
        var want = Vector128.Create((byte)0x69, 0xc4, 0xe0, 0xd8, 0x6a, 0x7b, 0x04, 0x30,
                                    0xd8, 0xcd, 0xb7, 0x80, 0x70, 0xb4, 0xc5, 0x5a);
        Span<Vector128<byte>> rk = stackalloc Vector128<byte>[11];
        ExpandKey128(key, rk);
        var state = Sse2.Xor(plain, rk[0]);
        for (int r = 1; r < 10; r++) state = Aes.Encrypt(state, rk[r]);
        return Aes.EncryptLast(state, rk[10]).Equals(want);
    }

    /// <summary>AES-128 키 펼치기 — KEYGENASSIST로 라운드 키 11개를 만든다.</summary>
    private static void ExpandKey128(Vector128<byte> key, Span<Vector128<byte>> rk)
    {
        static Vector128<byte> Step(Vector128<byte> k, Vector128<byte> gen)
        {
            // Broadcasting dword 3 of the KEYGENASSIST result spreads the rotated, substituted
            // last word with its round constant added into all four lanes.
            gen = Sse2.Shuffle(gen.AsInt32(), 0xFF).AsByte();
            // Three shift-and-XOR steps turn each word into the XOR of itself and all lower words,
            // which is how AES-128 chains w[i] = w[i-4] ^ w[i-1].
            k = Sse2.Xor(k, Sse2.ShiftLeftLogical128BitLane(k, 4));
            k = Sse2.Xor(k, Sse2.ShiftLeftLogical128BitLane(k, 4));
            k = Sse2.Xor(k, Sse2.ShiftLeftLogical128BitLane(k, 4));
            return Sse2.Xor(k, gen);
        }
        // rk must hold at least 11 entries, or the span indexer throws.
        rk[0] = key;
        rk[1] = Step(key, Aes.KeygenAssist(key, 0x01));
        rk[2] = Step(rk[1], Aes.KeygenAssist(rk[1], 0x02));
        rk[3] = Step(rk[2], Aes.KeygenAssist(rk[2], 0x04));
        rk[4] = Step(rk[3], Aes.KeygenAssist(rk[3], 0x08));
        rk[5] = Step(rk[4], Aes.KeygenAssist(rk[4], 0x10));
        rk[6] = Step(rk[5], Aes.KeygenAssist(rk[5], 0x20));
        rk[7] = Step(rk[6], Aes.KeygenAssist(rk[6], 0x40));
        rk[8] = Step(rk[7], Aes.KeygenAssist(rk[7], 0x80));
        // The round constant doubles in GF(2^8). Doubling 0x80 overflows the byte and is reduced
        // to 0x1B, and doubling that gives 0x36.
        rk[9] = Step(rk[8], Aes.KeygenAssist(rk[8], 0x1B));
        rk[10] = Step(rk[9], Aes.KeygenAssist(rk[9], 0x36));
    }

    static void CheckInt4(List<Mismatch> bad, string name, Vector128<int> got,
        Vector128<int> x, Vector128<int> y, Func<int, int, int> scalar)
    {
        // Only the first differing lane is reported, so each instruction adds at most one mismatch
        // per round.
        for (int n = 0; n < 4; n++)
        {
            int want = scalar(x.GetElement(n), y.GetElement(n));
            if (got.GetElement(n) != want)
            {
                bad.Add(new Mismatch(name, $"{n}번 칸: {got.GetElement(n)} (맞는 값 {want})"));
                return;
            }
        }
    }

    static void CheckDouble2(List<Mismatch> bad, string name, Vector128<double> got,
        Vector128<double> x, Vector128<double> y, Func<double, double, double> scalar)
    {
        for (int n = 0; n < 2; n++)
        {
            double want = scalar(x.GetElement(n), y.GetElement(n));
            if (!SameBits(got.GetElement(n), want))
            {
                bad.Add(new Mismatch(name, $"{n}번 칸: {got.GetElement(n):R} (맞는 값 {want:R})"));
                return;
            }
        }
    }

    static void CheckDouble4(List<Mismatch> bad, string name, Vector256<double> got,
        Vector256<double> x, Vector256<double> y, Func<double, double, double> scalar)
    {
        for (int n = 0; n < 4; n++)
        {
            double want = scalar(x.GetElement(n), y.GetElement(n));
            if (!SameBits(got.GetElement(n), want))
            {
                bad.Add(new Mismatch(name, $"{n}번 칸: {got.GetElement(n):R} (맞는 값 {want:R})"));
                return;
            }
        }
    }

    static bool SameBits(double a, double b)
    {
        // Comparing bit patterns requires exactly rounded results and also tells +0 from -0, which
        // == would treat as equal.
        return BitConverter.DoubleToInt64Bits(a) == BitConverter.DoubleToInt64Bits(b);
    }

    /// <summary>
    /// 씨앗 비트로 만든 유한한 실수 — 가수는 씨앗의 아래 52비트, 지수는
    /// 1000~1063 사이. 같은 씨앗은 같은 값이라 하드웨어와 풀이가 정확히
    /// 같은 입력을 받는다.
    /// </summary>
    static double BitsToFinite(ulong seed)
    {
        ulong mant = seed & 0x000F_FFFF_FFFF_FFFFUL;
        // The sign bit is always 0, and the biased exponent is 1000 plus the top 6 seed bits, so
        // 1000 to 1063, which is about 2^-23 to 2^40. Sums, products and quotients of two such
        // values stay normal and finite. For example, a seed whose bits 52 to 57 are 5 gets
        // exponent 1005.
        double v = BitConverter.Int64BitsToDouble((1000L + ((long)(seed >> 52) & 63L)) << 52 | (long)mant);
        return v == 0 ? 1.0 : v;
    }

    // ── 정답(=참조 풀이) — 모두 명령어를 흉내 내지 않은, 틀릴 수 없는 풀이 ──

    /// <summary>CRC32C(Castagnoli, 다항식 0x82F63B78, 반사) — 한 비트씩 계산한다.</summary>
    static uint SlowCrc32C(uint crc, ulong data)
    {
        for (int i = 0; i < 8; i++)
        {
            // The eight bytes are fed lowest first, which is the byte order the 64-bit CRC32
            // instruction uses on a little-endian value.
            crc ^= (byte)(data >> (i * 8));
            for (int b = 0; b < 8; b++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x82F63B78u : crc >> 1;
        }
        return crc;
    }

    static ulong SlowPopCount(ulong v)
    {
        ulong c = 0;
        for (; v != 0; v >>= 1) c += v & 1;
        return c;
    }

    static ulong SlowTrailingZeros(ulong v)
    {
        if (v == 0) return 64;
        ulong c = 0;
        for (; (v & 1) == 0; v >>= 1) c++;
        return c;
    }

    static ulong SlowZeroHigh(ulong v, int bits)
    {
        // bits of 64 or more returns v unchanged, matching BZHI, which zeroes nothing then.
        return bits >= 64 ? v : v & ((1UL << bits) - 1);
    }

    static ulong SlowExtract(ulong v, ulong mask)
    {
        ulong r = 0;
        int k = 0;
        for (int n = 0; n < 64; n++)
            if ((mask >> n & 1) != 0)
            {
                // The k-th set bit of the mask takes the bit of v at that mask position, packed
                // from bit 0 upward.
                r |= (v >> n & 1) << k;
                k++;
            }
        return r;
    }

    static ulong SlowDeposit(ulong v, ulong mask)
    {
        ulong r = 0;
        int k = 0;
        for (int n = 0; n < 64; n++)
            if ((mask >> n & 1) != 0)
            {
                // This is the reverse of SlowExtract. The low bits of v are placed, in order, at
                // the set positions of the mask.
                r |= (v >> k & 1) << n;
                k++;
            }
        return r;
    }

    static ulong Next(ref ulong s)
    {
        // The three xorshift steps must stay in this order with these counts, and the state must
        // never be zero. Starting from the fixed nonzero seed, it never becomes zero.
        s ^= s >> 12;
        s ^= s << 25;
        s ^= s >> 27;
        return s * 2685821657736338717UL;
    }
}
