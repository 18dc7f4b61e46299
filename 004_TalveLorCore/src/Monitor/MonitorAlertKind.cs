namespace TalveLor.Core.Monitor;

/// <summary>모니터 화면의 경고 종류. WheaFatal 은 Fatal 의 다른 이름이다.</summary>
public enum MonitorAlertKind { Fatal, WheaFatal = Fatal, Corrected, Hardware }
