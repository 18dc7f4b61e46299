namespace TalveLor.Core.Certification;

/// <summary>출고 인증 등급. Level1 은 Bronze 의 다른 이름이다.</summary>
public enum CertTier { Bronze, Level1 = Bronze, Silver, Gold, Platinum, Diamond }
