namespace TalveLor.Core.Security;

/// <summary>무결성 점검 한 줄의 무게.</summary>
public enum FindingLevel { Ok, Note, Unknown }
