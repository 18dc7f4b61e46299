/*
 * Supplies the program's legal notice in two forms: a fixed short constant, and a full text read
 * from an embedded resource that falls back to the short one. Stamped reads four descriptive
 * attributes from an assembly, this one when none is given; any absent attribute leaves null in
 * its slot.
 */
using System;
using System.IO;
using System.Reflection;

namespace TalveLor.Core;

/// <summary>법적 고지 문구.</summary>
public static class LegalNotice
{
    /// <summary>짧은 고지문.</summary>
    public const string Short =
        "TalveLor © 예시소프트(ExampleSoft) — 소스 비공개 유료 소프트웨어. " +
        "역컴파일·역어셈블·소스 코드 추출 금지(법률이 허용하는 범위 제외). " +
        "함께 담긴 오픈소스에는 적용되지 않습니다. " +
        "문의 000-0000-0000 / Proprietary software. Reverse engineering prohibited except where permitted by law. " +
        "Does not apply to bundled open-source components.";

    /// <summary>전문 — 리소스 <c>역컴파일-금지-경고.txt</c>. 읽지 못하면 <see cref="Short"/>.</summary>
    public static string Full
    {
        get
        {
            try
            {
                // The manifest name must match the embedded resource exactly, namespace prefix
                // included; a mismatch yields a null stream rather than an exception.
                using var s = typeof(LegalNotice).Assembly.GetManifestResourceStream("TalveLor.역컴파일-금지-경고.txt");
                if (s is null) return Short;                     // 리소스가 없어도 고지 자체는 끊기지 않는다
                using var r = new StreamReader(s);
                // StreamReader defaults to UTF-8 and honours a byte-order mark, so the resource
                // should be saved that way.
                return r.ReadToEnd();
            }
            catch (Exception ex) when (ex is IOException or BadImageFormatException or NotSupportedException)
            {
                // Only these three exception types fall back; any other exception propagates to
                // the caller.
                return Short;
            }
        }
    }

    /// <summary>어셈블리 메타데이터의 제목·저작권·상표·설명.</summary>
    public static (string Title, string Copyright, string Trademark, string Description) Stamped(Assembly asm = null)
    {
        asm ??= typeof(LegalNotice).Assembly;
        return (asm.GetCustomAttribute<AssemblyTitleAttribute>()?.Title,
                asm.GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright,
                asm.GetCustomAttribute<AssemblyTrademarkAttribute>()?.Trademark,
                asm.GetCustomAttribute<AssemblyDescriptionAttribute>()?.Description);
    }
}
