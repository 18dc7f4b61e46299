namespace TalveLor.Core;

/// <summary>
/// 점검 등급. 판매 등급은 Basic·Standard·Precision·Certified 넷이고(<see cref="GradeProfile.ParseGrade"/>),
/// 나머지는 인증 번들과 화면이 쓰는 이름이다.
/// </summary>
public enum CheckGrade { Basic, Standard, Precision, Certified, Quick, Entry, Diag, Nas, Verify }

/// <summary>등급이 다루거나 빼먹는 검사 항목.</summary>
public enum CheckItem { Link, Whea, Storage, Cpu, Memory, Gpu, ComboPeak, Reboot, Sleep, SurfaceScan, Benchmark }

/// <summary>센서가 붙은 부품.</summary>
public enum HardwareKind { Cpu, Gpu, Memory, Ram = Memory, Motherboard, Storage, Psu, Cooler, Other }

/// <summary>센서가 재는 것.</summary>
public enum SensorKind { Temperature, Voltage, Power, Fan, Clock, Load, Level, Timing, Data, Other }

/// <summary>매장 안(Factory)·원격(Remote)·단독 측정 화면(State).</summary>
public enum RunMode { Factory, Remote, State }

/// <summary>불합격 경로를 확인하려고 고의로 넣는 오류. 넣은 문서는 성적서가 아니다.</summary>
public enum FaultInjection { None, Cpu, Memory }

/// <summary>점검이 끝난 뒤 전원 처리.</summary>
public enum FinishPower { None, Reboot, Shutdown, ShutDown = Shutdown }

/// <summary>소요 시간 추정의 근거.</summary>
public enum EstimateSource { Declared, Measured }

/// <summary>전력 값의 출처.</summary>
public enum PowerSource { Declared, Entered, Measured, Rated }

/// <summary>시리얼 대장의 부품 종류.</summary>
public enum PartKind { Cpu, Motherboard, Memory, Gpu, Storage, Psu, Cooler, Case }

/// <summary>시리얼을 어디서 얻었는지.</summary>
public enum SerialSource { Missing, Auto, Manual, NotExposed, Fallback, FallbackBlocked }

/// <summary>하드웨어 식별자의 종류.</summary>
public enum IdKind { Genuine, PrintedSerial, UniqueId }

/// <summary>그래픽 출력이 어디서 나오는지.</summary>
public enum GpuClass { Unknown, Discrete, Integrated }

/// <summary>그래픽카드 정보를 믿을 수 있는지.</summary>
public enum GpuTrust { Unknown, Ok, NoDriver, DeviceFault, Conflict, Anomaly }

/// <summary>OS 가 보고한 디스크 상태.</summary>
public enum DiskHealthState { Unknown, Healthy, Warning, Unhealthy }

/// <summary>WHEA 오류의 무게.</summary>
public enum WheaSeverity { Unknown, Corrected, Fatal }

/// <summary>WHEA 오류가 난 자리.</summary>
public enum WheaSource { Unknown, Cpu, CpuCorrected, Platform, Pcie, Memory, Generic }
