namespace TalveLor.Core.Report;

/// <summary>성적서의 판정. Good 은 Passed 의 다른 표기로 같은 값이고, 이름으로는 Passed 가 찍힌다(<see cref="HtmlReport"/> 무결성 해시가 이름을 쓴다).</summary>
public enum Verdict { Passed, Good = Passed, Failed, Conditional, ConfigLimit, Aborted, AllClean, NoStress, NoDamageFound }

/// <summary>부품 한 줄의 판정.</summary>
public enum PartState { Passed, PassedWithGaps, Noted, Partial, Failed, Unmeasured, Omitted, NotApplicable }

/// <summary>주문서와 실물의 대조.</summary>
public enum MatchState { Same, Different, Unsure }

/// <summary>부하 중 클럭이 어떻게 됐는지.</summary>
public enum ClockState { NotJudged, Held, Sustained, Dropped, Throttled }

/// <summary>클럭이 내려간 까닭.</summary>
public enum ThrottleReason { Unknown, NotApplicable, Thermal, Power, ThermalAndPower }

/// <summary>메모리 슬롯 배치를 어떻게 알았는지.</summary>
public enum SlotPlacementMode { None, Positioned, Grouped, ReadOrder }

/// <summary>슬롯 이름의 채널 글자를 어디서 읽었는지.</summary>
public enum ChannelSource { None, Device, Bank }
