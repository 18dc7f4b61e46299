namespace TalveLor.Core;

/// <summary>
/// 논리 처리기 하나의 정보. <c>LogicalIndex</c>는 처리기 그룹 안의 위치다.
///
/// <remarks>
/// <para>처리기가 여러 그룹으로 나뉘는 시스템에서는 <c>LogicalIndex</c>만으로 정체성이
/// 정해지지 않으므로 항상 <c>PhysicalGroup</c>을 함께 둔다.</para>
/// </remarks>
/// </summary>
public sealed record LogicalCore(int LogicalIndex, byte EfficiencyClass, int PhysicalGroup)
{
    /// <summary>
    /// 이 코어의 효율 등급이 주어진 최고 등급 이상인지 — 성능 코어인지.
    ///
    /// 모든 코어의 등급이 같은 시스템(서버·가상머신 등)에서는 모든 코어가 성능 코어로 잡힌다.
    /// </summary>
    public bool IsPerformanceCore(byte maxClass) => EfficiencyClass >= maxClass;
}
