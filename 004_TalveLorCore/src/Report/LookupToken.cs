using System.Security.Cryptography;

namespace TalveLor.Core.Report;

/// <summary>
/// 보관된 성적서의 조회 번호 — 종이의 QR·주소가 가리키는 열쇠. 헷갈리는 글자(0/O, 1/I/L)를 뺀
/// 31자 가운데서 뽑은 12자다.
/// </summary>
public static class LookupToken
{
    private const string Alphabet = "23456789ABCDEFGHJKMNPQRSTUVWXYZ";
    private const int Length = 12;

    /// <summary>새 조회 번호 — 보관할 성적서마다 하나.</summary>
    public static string New() => RandomNumberGenerator.GetString(Alphabet, Length);

    /// <summary>이 프로그램이 만드는 모양의 조회 번호인지.</summary>
    public static bool IsValid(string? token) =>
        token is { Length: Length } && token.All(c => Alphabet.Contains(c));

    /// <summary>조회 번호로 여는 성적서 주소.</summary>
    public static string UrlFor(string token) => HtmlReport.CheckInfoUrl + token;
}
