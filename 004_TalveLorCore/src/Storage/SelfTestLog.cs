namespace TalveLor.Core.Storage;

/// <summary>
/// 드라이브가 스스로 적어 둔 자체 검사 이력 하나.
/// </summary>
/// <param name="Kind">검사 종류.</param>
/// <param name="Result">통과=0, 중단=1~5, 불합격=6~7, 알 수 없는 결과=8.</param>
/// <param name="PowerOnHours">기록 당시의 통전 시간 — 언제 적힌 것인지 잰다.</param>
public sealed record SelfTestRecord(string Kind, int Result, long PowerOnHours)
{
	/// <summary>통과했는가.</summary>
	public bool Passed => Result == 0;

	// "중단"은 불합격이 아니다. 불합격은 드라이브 안쪽 시험이 틀렸다는 뜻이다.
	// 사용자가 끄거나 연결이 끊겨 멈춘 것은 언제나 있는 일이다.
	/// <summary>시험 도중에 멈췄으나 드라이브 안쪽 시험이 틀린 것은 아닌가.</summary>
	public bool Aborted => Result is >= 1 and <= 5;

	/// <summary>명확히 실패했는가.</summary>
	public bool Failed => Result is 6 or 7;

	/// <summary>읽을 수 없었던 기록.</summary>
	public bool Unknown => !Passed && !Aborted && !Failed;

	/// <summary>화면 한 줄.</summary>
	public string ResultText => Result switch
	{
		0 => "통과",
		1 => "사용자가 중단",
		2 => "컨트롤러가 재설정됨",
		3 => "네임스페이스 제거로 중단",
		4 => "포맷으로 중단",
		5 => "치명적 오류로 중단",
		6 => "자체 검사에서 불합격",
		7 => "부품 검사에서 불합격",
		8 => "알 수 없는 결과",
		_ => $"코드 {Result}"
	};

	/// <summary>
	/// 증거 한 줄.
	/// </summary>
	public string Describe()
	{
		return $"{Kind} — {ResultText} (통전 {PowerOnHours:N0}시간 시점)";
	}
}

/// <summary>
/// 드라이브가 스스로 적어 둔 자체 검사 이력.
/// </summary>
public sealed record SelfTestLog(IReadOnlyList<SelfTestRecord> Records, string? Unreadable = null)
{
	/// <summary>로그를 읽었는가.</summary>
	public bool Ok => Unreadable is null;

	/// <summary>기록이 하나라도 있는가.</summary>
	public bool HasRecords => Records.Count > 0;

	/// <summary>읽지 못했다는 결과 하나짜리 로그.</summary>
	public static SelfTestLog Cannot(string why)
	{
		// The log has no records, so HasRecords is false, and because a reason is set, Ok is
		// false.
		return new([], why);
	}
}
