using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core.Account;

/// <summary>
/// 상점 정보 = TalveLor를 써 보낸 사장님의 사업자 정보.
/// 고객 PC에 설치돼 실행되는 이 프로그램에, 동의서·보고서 작성자 정보를 찍기 위해 넣는다.
/// </summary>
public sealed record ShopInfo(
    string Username,                       // 계정 이름
    string Name,                           // 사장님 성함
    string Company,                        // 상호
    string Ceo,                            // 대표
    string BizNo,                          // 사업자등록번호
    string Address,                        // 사업장 소재지
    string Phone,
    string Email,
    string BizType,                        // 업태
    string BizItem,                        // 종목
    string PublicUrl,                      // 고객에게 알려 줄 공개 주소
    bool Complete,                         // 빠진 항목 없이 채워졌는지
    IReadOnlyList<string> Missing,         // 빠진 항목의 키
    string DocPrefix = "",                 // 문서번호 머리말
    string StampPng = "",                  // data:image/png;base64,...
    string LogoPng = "",                   // 대표 로고
    string LogoSq1Png = "",                // 정사각 로고 1
    string LogoSq2Png = "",                // 정사각 로고 2
    string AppName = "")                   // 앱 이름
{
    /// <summary>
    /// The empty placeholder reports the three required keys as missing, so the screen prompts for
    /// them.
    /// </summary>
    public static ShopInfo None { get; } = new("", "", "", "", "", "", "", "", "", "", "", false, new[] { "company", "address", "bizNo" }, "", "", "", "", "", "");
    public bool HasLogo => IsDrawable(LogoPng);
    public bool HasSquare1 => IsDrawable(LogoSq1Png);
    public bool HasSquare2 => IsDrawable(LogoSq2Png);
    private static bool IsDrawable(string v)
        => v?.StartsWith("data:image/png;base64,", StringComparison.Ordinal) == true && v.Length > 40;

    /// <summary>비었거나 형식에 맞지 않으면 LUX</summary>
    public string DocPrefixOr => IsUsablePrefix(DocPrefix) ? DocPrefix.Trim().ToUpperInvariant() : "LUX";
    public static bool IsUsablePrefix(string p)
    {
        if (string.IsNullOrWhiteSpace(p)) return false;
        var u = p.Trim().ToUpperInvariant();
        // A prefix must be 2 to 8 characters, start with a letter and use only A-Z and 0-9 after
        // upper-casing, so "lx-1" fails and falls back to LUX.
        if (u.Length < 2 || u.Length > 8) return false;
        if (u[0] is < 'A' or > 'Z') return false;
        return u.All(c => c is (>= 'A' and <= 'Z') or (>= '0' and <= '9'));
    }
    public bool HasStamp => IsDrawable(StampPng);

    /// <summary>
    /// Empty only when both the company name and the registration number are blank; other filled
    /// fields don't count.
    /// </summary>
    public bool IsEmpty => string.IsNullOrWhiteSpace(Company) && string.IsNullOrWhiteSpace(BizNo);

    /// <summary>화면에 바로 띄울 한 줄</summary>
    public string MissingText => string.Join(" · ", Missing.Select(m => m switch
    {
        "company" => "상호",
        "address" => "주소",
        "bizNo" => "사업자등록번호",
        _ => m,
    }));
}
