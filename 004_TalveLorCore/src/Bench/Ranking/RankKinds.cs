namespace TalveLor.Core.Bench.Ranking;

/// <summary>순위표의 갈래.</summary>
public enum RankKind { Cpu, Gpu, Storage }

/// <summary>사실 하나가 순위 키에 들어가는지, 적기만 하는지, 제외 사유인지.</summary>
public enum FactRole { Key, Note, Disqualify }
