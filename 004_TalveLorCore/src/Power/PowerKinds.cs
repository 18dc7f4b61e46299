namespace TalveLor.Core.Power;

/// <summary>재부팅·절전 사이클의 결과.</summary>
public enum CycleResult { NotRequired, Done, Skipped, NotDone, Restarting }

/// <summary>사이클의 다음 걸음.</summary>
public enum CycleAction { Reboot, Sleep, Skip, Done }

/// <summary>재부팅 뒤 자동 로그온을 어떻게 하는지.</summary>
public enum AutoLogonMode { AlreadyOn, ArsoOnly, EnabledBlankPassword, Impossible }
