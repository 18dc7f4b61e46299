namespace TalveLor.Core.Update;

/// <summary>변경 내역 한 줄의 종류. New·Fix 는 다른 이름이다.</summary>
public enum ChangeKind { Added, New = Added, Fixed, Fix = Fixed }
