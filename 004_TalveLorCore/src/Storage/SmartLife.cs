namespace TalveLor.Core.Storage;

/// <summary>
/// 드라이브의 사용 이력 — "새것인가"를 답하는 값.
/// </summary>
/// <remarks>
/// <para>
/// 판정은 아래 네 숫자 중 하나라도 임계를 넘으면 새것으로 두지 않는다.
/// 읽히지 않은 숫자는 판정에서 빠지고, 나머지가 쓰인다.
/// </para>
/// 
/// <list type="bullet">
/// <item><description><b>통전 시간</b> — 50시간 이하.</description></item>
/// <item><description><b>전원 횟수</b> — 100회 이하.</description></item>
/// <item><description><b>기록량</b> — 500GB 이하.</description></item>
/// <item><description><b>소모 수준</b> — 1% 이하. 값이 없으면
/// 이 숫자는 비어 있고 나머지가 쓰인다.</description></item>
/// </list>
/// </remarks>
public sealed partial record SmartLife(
	string Model,
	string Serial,
	int DriveIndex,
	string Protocol,
	long? PowerOnHours,
	long? PowerCycles,
	double? WrittenGb,
	double? ReadGb,
	long? UnsafeShutdowns,
	long? MediaErrors,
	int? PercentUsed,
	int? SpareRemainPercent,
	string? Unreadable = null,
	// 드라이브가 적어 둔, 경고·치명 온도 구간에 머문 시간(분).
	long? WarningTempMinutes = null,
	long? CriticalTempMinutes = null,
	double? TemperatureC = null,
	// 드라이브가 스스로 선언한 위험 상태. 측정하지 않은 경우는 null.
	byte? CriticalWarning = null)
{
	/// <see cref="LooksNew"/>가 사용하는 임계 — 통전 시간.
	public const int NewMaxPowerOnHours = 50;

	/// <see cref="LooksNew"/>가 사용하는 임계 — 기록량.
	public const double NewMaxWrittenGb = 500.0;

	/// <see cref="LooksNew"/>가 사용하는 임계 — 전원 횟수.
	public const int NewMaxPowerCycles = 100;

	/// <summary>
	/// 드라이브가 선언한 위험 상태의 요지. 선언되지 않았으면 빈 목록이다.
	/// </summary>
	/// <remarks>
	/// 임계를 넘는 것과 다르다. <see cref="LooksNew"/>의 네 숫자는 이력으로
	/// 추정한 것이고, 이것은 드라이브 스스로 적은 것이다.
	/// </remarks>
	public IReadOnlyList<string> CriticalWarnings
	{
		get
		{
			List<string> list = [];
			// A null value and a zero value both give an empty list. Each set bit adds its own
			// message, so several can appear together. Bits above 0x20 add nothing.
			if (CriticalWarning is not { } state || state == 0)
			{
				return list;
			}

			if ((state & 0x01) != 0) list.Add("예비 영역이 제조사 기준 아래로 떨어졌습니다");
			if ((state & 0x02) != 0) list.Add("온도가 제조사가 정한 한계를 넘었습니다");
			if ((state & 0x04) != 0) list.Add("드라이브 신뢰성이 저하됐습니다 (매체 오류 누적)");
			if ((state & 0x08) != 0) list.Add("드라이브가 읽기 전용으로 전환됐습니다 — 더 쓸 수 없습니다");
			if ((state & 0x10) != 0) list.Add("휘발성 메모리 백업 장치가 고장났습니다");
			if ((state & 0x20) != 0) list.Add("영구 내부 오류가 발생했습니다");
			return list;
		}
	}

	/// <summary>
	/// <see cref="LooksNew"/>의 네 숫자 중 하나라도 읽혔나.
	/// </summary>
	public bool HasAnyData => PowerOnHours is not null || PowerCycles is not null
		|| WrittenGb is not null || PercentUsed is not null;

	/// <summary>
	/// 사용 이력이 새것으로 볼만한가.
	/// </summary>
	/// <remarks>
	/// 네 기준 중 하나라도 넘으면 새것으로 보지 않는다.
	/// <para>
	/// 읽힌 숫자가 없으면 짐작하지 않고 null을 낸다 — 새것이라는 단정은
	/// 이력을 읽었고 기준을 넘지 않았을 때만 낸다.
	/// </para>
	/// </remarks>
	public bool? LooksNew
	{
		get
		{
			// With nothing read, no threshold is applied, so the answer is null rather than a
			// guess.
			if (!HasAnyData)
			{
				return null;
			}

			// Each check runs only when its value was read. Limits are inclusive, so exactly 50
			// hours still counts as new.
			if (PowerOnHours is { } hours && hours > NewMaxPowerOnHours)
			{
				return false;
			}
			if (WrittenGb is { } wrote && wrote > NewMaxWrittenGb)
			{
				return false;
			}
			if (PowerCycles is { } cycles && cycles > NewMaxPowerCycles)
			{
				return false;
			}
			// Uses a strict comparison, so 1% used still counts as new and 2% does not.
			if (PercentUsed is { } used && used > 1)
			{
				return false;
			}

			// Reached when every value that was read stays within its limit, even if some values
			// are missing.
			return true;
		}
	}

	/// <summary>
	/// 화면 한 줄.
	/// </summary>
	public string Describe()
	{
		if (!HasAnyData)
		{
			return Unreadable ?? "이력을 읽지 못했습니다";
		}

		List<string> parts = [];
		if (PowerOnHours is { } hours) parts.Add($"통전 {hours:N0}시간");
		if (PowerCycles is { } cycles) parts.Add($"전원 {cycles:N0}회");
		// The switch to TB happens at 1000 GB in decimal units. For example, 1500 becomes "1.5TB"
		// and 999 becomes "999GB".
		if (WrittenGb is { } wrote) parts.Add(wrote >= 1000 ? $"기록 {wrote / 1000:N1}TB" : $"기록 {wrote:N0}GB");
		if (PercentUsed is { } used) parts.Add($"수명 소모 {used}%");
		// 과열 이력은 숫자가 아니라 문장이다 — 한 줄로 붙여 둔다.
		if (OverheatText is { } heatHistory)
		{
			parts.Add(heatHistory);
		}

		return string.Join(" · ", parts);
	}

	/// <summary>
	/// 드라이브가 스스로 적어 둔 열 이력. 적힌 경계가 하나도 없으면 빈 문장 없이 null.
	/// </summary>
	public string? OverheatText
	{
		get
		{
			// A missing count is treated as zero. Zero or negative counts are treated as no
			// history.
			long warning = WarningTempMinutes ?? 0;
			long critical = CriticalTempMinutes ?? 0;
			if (warning <= 0 && critical <= 0)
			{
				return null;
			}

			List<string> parts = [];
			// The critical duration is listed first because it is the more serious one.
			if (critical > 0) parts.Add("치명 온도 " + Hours(critical));
			if (warning > 0) parts.Add("경고 온도 " + Hours(warning));
			return "과열 이력 " + string.Join(" · ", parts);
		}
	}

	private static string Hours(long minutes)
	{
		// Under an hour, minutes are shown as a whole number: 59 becomes "59분". From 60 minutes
		// up, hours are shown with one decimal: 90 becomes "1.5시간".
		return minutes < 60 ? $"{minutes}분" : $"{minutes / 60.0:N1}시간";
	}
}

/// <summary>
/// 검사 전에 읽어 둔 저장장치 기록 — 검사 뒤의 기록과 <see cref="StorageDelta"/>로 견준다.
/// </summary>
public sealed record StorageBaseline(
	IReadOnlyList<SmartLife> Disks,
	IReadOnlyList<(string Model, AtaHealth Health)> AtaHealths);
