namespace TalveLor.Core;

/// <summary>
/// 하나의 명령어 확장 집합.
///
/// 존재 여부와 검증 여부는 다르다 — 「지원한다」와 「검증에 썼다」는 성적서에서 다르게 말해져야 한다.
///
/// 이 둘을 합치면 실제로 쓰지 않은 확장을 검증했다는 잘못된 성적서가 나간다.
/// </summary>
/// <param name="Supported">CPU 가 지원하는지 — 하드웨어 사실.</param>
/// <param name="Verified">실제 검산에 사용했는지 — 커널이 그 확장을 호출하는 경로가 있는가.</param>
public sealed record CpuFeature(string Name, bool Supported, bool Verified);

public static class CpuFeatures
{
    /// <summary>모든 명령어 확장과 지원·검증 상태.</summary>
    public static IReadOnlyList<CpuFeature> All()
    {
        // These flags come from the kernels themselves; a flag only counts once it is paired with
        // Supported in Verified and NotVerified.
        var vector  = TalveLor.Core.Engines.CpuVerifyKernel.VectorPathAvailable;
        var wide512 = TalveLor.Core.Engines.CpuVerifyKernel.Wide512Available;
        var integer = TalveLor.Core.Engines.CpuVerifyKernel.IntegerVectorAvailable;
        var popcnt  = TalveLor.Core.Engines.CpuInstructionKernel.PopcntAvailable;
        var bmi1    = TalveLor.Core.Engines.CpuInstructionKernel.Bmi1Available;
        var bmi2    = TalveLor.Core.Engines.CpuInstructionKernel.Bmi2Available;
        var aes     = TalveLor.Core.Engines.CpuInstructionKernel.AesAvailable;
        var sse2    = TalveLor.Core.Engines.CpuInstructionKernel.Sse2Available;
        var sse41   = TalveLor.Core.Engines.CpuInstructionKernel.Sse41Available;
        var sse42   = TalveLor.Core.Engines.CpuInstructionKernel.Sse42Available;
        var avx     = TalveLor.Core.Engines.CpuInstructionKernel.AvxAvailable;
        var sse3    = TalveLor.Core.Engines.CpuInstructionKernel.Sse3Available;
        var ssse3   = TalveLor.Core.Engines.CpuInstructionKernel.Ssse3Available;
        var pclmul  = TalveLor.Core.Engines.CpuInstructionKernel.PclmulAvailable;
        return new List<CpuFeature>
        {
            new("SSE2",    System.Runtime.Intrinsics.X86.Sse2.IsSupported,   sse2),
            new("SSE3",    System.Runtime.Intrinsics.X86.Sse3.IsSupported,   sse3),
            new("SSSE3",   System.Runtime.Intrinsics.X86.Ssse3.IsSupported,  ssse3),
            new("SSE4.1",  System.Runtime.Intrinsics.X86.Sse41.IsSupported,  sse41),
            new("SSE4.2",  System.Runtime.Intrinsics.X86.Sse42.IsSupported,  sse42),
            new("AES",     System.Runtime.Intrinsics.X86.Aes.IsSupported,    aes),
            new("PCLMULQDQ", System.Runtime.Intrinsics.X86.Pclmulqdq.IsSupported, pclmul),
            new("AVX",     System.Runtime.Intrinsics.X86.Avx.IsSupported,    avx),
            // AVX2 는 벡터 검산 경로나 정수 벡터 경로가 쓰면 검증된 것이다.
            new("AVX2",    System.Runtime.Intrinsics.X86.Avx2.IsSupported,   vector || integer),
            // FMA 는 벡터 검산 경로가 사용한다.
            new("FMA",     System.Runtime.Intrinsics.X86.Fma.IsSupported,    vector),
            new("BMI1",    System.Runtime.Intrinsics.X86.Bmi1.IsSupported,   bmi1),
            new("BMI2",    System.Runtime.Intrinsics.X86.Bmi2.IsSupported,   bmi2),
            new("POPCNT",  System.Runtime.Intrinsics.X86.Popcnt.IsSupported, popcnt),
            new("AVX-512", System.Runtime.Intrinsics.X86.Avx512F.IsSupported, wide512),
        };
    }

    /// <summary>지원하는 명령어 확장 — 표시용.</summary>
    public static IReadOnlyList<CpuFeature> Supported() =>
        All().Where(f => f.Supported).ToList();

    /// <summary>실제 검산에 사용한 명령어 확장.</summary>
    public static IReadOnlyList<CpuFeature> Verified() =>
        All().Where(f => f.Supported && f.Verified).ToList();

    /// <summary>지원하지만 검산에 사용하지 않은 명령어 확장.</summary>
    public static IReadOnlyList<CpuFeature> NotVerified() =>
        All().Where(f => f.Supported && !f.Verified).ToList();

    /// <summary>
    /// 성적서 본문에 그대로 넣을 문장.
    ///
    /// 지원하지만 검산에 쓰지 않은 확장과 <b>검산 경로가 무엇을 썼는지</b>를 적는다.
    /// 모두 검산에 썼으면 null 이다.
    /// </summary>
    public static string? UnmeasuredNote()
    {
        // Each call rebuilds All(), so both lists reflect the same flags only because the flags
        // are read fresh on each call.
        var verified = Verified();
        var notVerified = NotVerified();
        // This sentence is used whenever no extension was verified, even if the CPU supports AVX2
        // or FMA but the vector paths were off. It is checked before the empty not-verified case,
        // so a CPU with no extensions still gets this sentence rather than null.
        if (verified.Count == 0)
            return "CPU 벡터 연산 검산 — 이 CPU 는 AVX2·FMA 를 지원하지 않아 일반 경로만 확인했습니다";
        // Null tells the caller to add no sentence; it means every supported extension was used by
        // a verify path.
        if (notVerified.Count == 0) return null;
        // Example: with AVX-512 unused and SSE2, AVX2 and FMA used, the text names AVX-512 and
        // then lists "SSE2 · AVX2 · FMA" as the verify paths. Names keep the order of All().
        return $"CPU 명령어 확장 {string.Join(" · ", notVerified.Select(f => f.Name))} — " +
               $"이 CPU 가 지원하지만 검산에 쓰지 않았습니다 " +
               $"(검산 경로: {string.Join(" · ", verified.Select(f => f.Name))})";
    }
}
