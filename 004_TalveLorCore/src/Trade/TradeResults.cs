namespace TalveLor.Core.Trade;

/// <summary>기기코드 받기의 답. 실패하면 <see cref="Reason"/> 에 까닭.</summary>
public sealed record DeviceStartResult(bool Ok, string? DeviceCode, string? UserCode, int ExpiresIn, int Interval, string? VerifyUrl, string? Reason);

/// <summary>허락 살피기의 답 — pending·approved·expired·used·invalid·error.</summary>
public sealed record DevicePollResult(string Status, string? Token, int ExpiresIn);

/// <summary>검사 자리 받기의 답. 포인트가 모자라면 Need·Available 이 펼쳐진다.</summary>
public sealed record SessionStartResult(bool Ok, string? SessionId, string? Nonce, string? HoldKind, string? Reason, int Need, int Available);

/// <summary>검사 기록 내기의 답 — 조회 코드와 발급·만료 시각(유닉스 ms), 실패면 까닭과 errors 목록.</summary>
public sealed record SubmitResult(bool Ok, string? Code, long IssuedAt, long ExpiresAt, string? Reason, IReadOnlyList<string>? Errors);

/// <summary>확인 요청 답의 한 줄.</summary>
public sealed record ChallengeLine(string Kind, string Name, string Result, string? Why);

/// <summary>확인 요청에 답한 결과 — 돌아온 줄들, 실패면 까닭.</summary>
public sealed record AnswerResult(bool Ok, IReadOnlyList<ChallengeLine>? Lines, string? Reason);
