namespace TalveLor.Core.Bench;

/// <summary>기준 중앙값에서 얼마나 벗어났는지.</summary>
public enum Band { Unknown, Normal, SlightlyLow, Low, Critical }

/// <summary>메모리 구성의 문제.</summary>
public enum MemoryIssue { SingleModule, SameChannel, Mismatched, ProfileNotApplied }

/// <summary>메모리 문제를 고칠 수 있는지, 권고만인지.</summary>
public enum MemoryWeight { Fixable, Advice }

/// <summary>메모리 프로파일(XMP·EXPO)이 켜졌는지.</summary>
public enum ProfileState { Unknown, Standard, Enabled }
