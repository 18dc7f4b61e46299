namespace TalveLor.Core.Engines;

public sealed record CpuVerifyResult(bool Passed, ulong VectorChecksum, ulong ScalarChecksum, long Iterations, TimeSpan Elapsed, int? CoreIndex = null, ulong? WideChecksum = null)
{
    /// <summary>벡터·스칼라 체크섬의 XOR — 0 이면 두 경로가 일치한다.</summary>
    public ulong Divergence => VectorChecksum ^ ScalarChecksum;

    /// <summary>실패 시 스칼라 기준과 어긋난 경로 이름. 통과했거나 특정할 수 없으면 null.</summary>
    public string? DivergedPath
    {
        get
        {
            // Only a failed result names a path; a passing one returns null even if a wide
            // checksum is present.
            if (Passed) return null;
            // The 256-bit path is checked first, so when both vector paths disagree with scalar
            // only this one is reported.
            if (VectorChecksum != ScalarChecksum) return "AVX2+FMA (256비트)";
            if (WideChecksum.HasValue && WideChecksum.Value != ScalarChecksum) return "AVX-512 (512비트)";
            return null;
        }
    }
}
