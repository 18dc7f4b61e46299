namespace TalveLor.Core.Account;

/// <summary>사전에 이름이 없는 장치 하나 — PCI 식별자와 Windows 가 붙인 이름.</summary>
public sealed record UnknownDevice(string Vendor, string Device, string Subsystem, string Kind, string WindowsName);
