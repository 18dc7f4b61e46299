/*
 * Checks a file's Authenticode signature through WinVerifyTrust and turns the result into a
 * SignatureCheck that carries a signer subject or a reason. When the file's own signature fails,
 * Catalog asks the system catalog database whether any catalog holds the file's hash, and a hit
 * counts as signed. Verify runs a verify call and then a close call on the same data, and frees
 * the unmanaged file-info block on every path. Off Windows, or for a missing path, it returns
 * unsigned without calling native code.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TalveLor.Core.Security;

/// <summary>
/// Authenticode 서명 확인 (WinVerifyTrust). 서명 없음·만료뿐 아니라 '믿을 수 없음'도 그렇게 말한다.
/// </summary>
public sealed record SignatureCheck(bool Signed, string? Signer, string? Why)
{
    /// <summary>Microsoft 가 서명했거나 카탈로그(윈도우 업데이트)로 서명된 것.</summary>
    public bool IsMicrosoft => Signed && Signer is { } s
        && (s.Contains("Microsoft Corporation", StringComparison.OrdinalIgnoreCase)
            || s.Contains("Microsoft Windows", StringComparison.OrdinalIgnoreCase));
}

public static class SignedFile
{
    /// <summary>
    /// This action GUID selects the generic Authenticode verification policy, and both
    /// WinVerifyTrust calls use it.
    /// </summary>
    private static readonly Guid WintrustActionGenericVerifyV2 = new("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");
    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionVerify = 1;
    private const uint WtdStateActionClose = 2;
    private const uint WtdSafer = 0x00000100;
    private const uint WtdCacheOnlyUrlRetrieval = 0x00001000;

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WintrustData pWVTData);

    /// <summary>
    /// Field order and widths must match the native structure, because cbStruct comes from the
    /// marshalled size and the API reads the fields by position.
    /// </summary>
    private struct WintrustFileInfo
    {
        public uint cbStruct;
        [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    private struct WintrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    public static SignatureCheck Verify(string path)
    {
        if (!OperatingSystem.IsWindows()) return new(false, null, "윈도우가 아닙니다");
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return new(false, null, "파일을 찾지 못했습니다");

        WintrustFileInfo fileInfo = new()
        {
            cbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
            pcwszFilePath = path,
            hFile = IntPtr.Zero,
            pgKnownSubject = IntPtr.Zero,
        };

        // WintrustData refers to the file info only by IntPtr, so the struct is copied into
        // unmanaged memory that the finally block frees.
        IntPtr pFile = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, pFile, false);
            // No UI is shown and revocation is not checked, and cache-only URL retrieval keeps
            // verification from fetching anything over the network.
            WintrustData data = new()
            {
                cbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                dwUIChoice = WtdUiNone,
                fdwRevocationChecks = WtdRevokeNone,
                dwUnionChoice = WtdChoiceFile,
                pFile = pFile,
                dwStateAction = WtdStateActionVerify,
                dwProvFlags = WtdSafer | WtdCacheOnlyUrlRetrieval,
            };

            Guid guid = WintrustActionGenericVerifyV2;
            int result = WinVerifyTrust(IntPtr.Zero, ref guid, ref data);

            // The close call needs the same data, whose hWVTStateData the verify call filled in,
            // so that state is released. Its return value is ignored.
            data.dwStateAction = WtdStateActionClose;
            WinVerifyTrust(IntPtr.Zero, ref guid, ref data);

            // 파일 자체 서명이 없으면 카탈로그(윈도우 업데이트 패키지)를 본다.
            if (result != 0 && Catalog.Signed(path))
                return new(true, SignerName(path) ?? "Microsoft Windows (카탈로그 서명)", null);

            if (result != 0)
            {
                // The cast to uint lets negative HRESULTs match the hex literals. For example, a
                // result of -2146762496 becomes 0x800B0100, which means no signature. Other codes
                // are shown as eight hex digits.
                string why = (uint)result switch
                {
                    0x800B0100 => "서명이 없습니다",                                     // TRUST_E_NOSIGNATURE
                    0x800B0101 => "서명 인증서가 만료됐습니다",                          // CERT_E_EXPIRED
                    0x800B0109 => "믿을 수 없는 곳이 서명했습니다",                      // CERT_E_UNTRUSTEDROOT
                    0x80096010 => "서명이 파일과 맞지 않습니다 (내용이 바뀌었습니다)",   // TRUST_E_BAD_DIGEST
                    _ => $"서명을 믿을 수 없습니다 (0x{result:X8})",
                };
                return new(false, null, why);
            }

            return new(true, SignerName(path), null);
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException or MarshalDirectiveException)
        {
            return new(false, null, "서명을 확인하지 못했습니다");
        }
        finally
        {
            Marshal.FreeHGlobal(pFile);
        }
    }

    /// <summary>
    /// Takes the subject of the certificate embedded in the file. Any failure gives null, and the
    /// catalog path then uses its own label in its place.
    /// </summary>
    private static string? SignerName(string path)
    {
        try
        {
            using var cert = X509Certificate.CreateFromSignedFile(path);
            return cert.Subject;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// 파일 이름이 윈도우 업데이트(KB) 꼴인지 본다 — KB 뒤 6~8자리 번호이거나 7자리 번호만 있는 이름.
    /// </summary>
    public static bool LooksLikeUpdateName(string fileName)
        => System.Text.RegularExpressions.Regex.IsMatch(
            Path.GetFileNameWithoutExtension(fileName ?? ""), @"kb[-_ ]?\d{6,8}|^\s*\d{7}\s*$",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);

    /// <summary>
    /// 카탈로그(.cat) 확인 — 개별 파일에 서명이 없어도 시스템 카탈로그가 파일의 해시를 담고 있는지 본다.
    /// </summary>
    internal static class Catalog
    {
        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminAcquireContext(out IntPtr hCatAdmin, IntPtr pgSubsystem, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminReleaseContext(IntPtr hCatAdmin, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminCalcHashFromFileHandle(IntPtr hFile, ref uint pcbHash, byte[]? pbHash, uint dwFlags);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr hCatAdmin, byte[] pbHash, uint cbHash, uint dwFlags, IntPtr phPrevCatInfo);

        [DllImport("wintrust.dll", SetLastError = true)]
        private static extern bool CryptCATAdminReleaseCatalogContext(IntPtr hCatAdmin, IntPtr hCatInfo, uint dwFlags);

        /// <summary>
        /// Acquires a catalog admin context, computes the file's hash with it and looks for a
        /// catalog that contains that hash. A non-zero catalog handle means a match.
        /// </summary>
        public static bool Signed(string path)
        {
            IntPtr ctx = IntPtr.Zero, cat = IntPtr.Zero;
            try
            {
                if (!CryptCATAdminAcquireContext(out ctx, IntPtr.Zero, 0)) return false;

                // Read, write and delete sharing let the open succeed even when another process
                // has the file open in those modes.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                // The raw handle is valid only while fs stays open, and the using declaration
                // keeps it open through both hash calls.
                IntPtr h = fs.SafeFileHandle.DangerousGetHandle();

                uint size = 0;
                // The first call passes a null buffer only to learn the hash size. A size of zero
                // means the query failed.
                CryptCATAdminCalcHashFromFileHandle(h, ref size, null, 0);
                if (size == 0) return false;
                var hash = new byte[size];
                if (!CryptCATAdminCalcHashFromFileHandle(h, ref size, hash, 0)) return false;

                // A zero previous-catalog handle starts the search at the first match, and only
                // whether one exists matters here.
                cat = CryptCATAdminEnumCatalogFromHash(ctx, hash, size, 0, IntPtr.Zero);
                return cat != IntPtr.Zero;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                                        or DllNotFoundException or EntryPointNotFoundException)
            {
                return false;
            }
            finally
            {
                // The catalog handle is released back to the context it came from before that
                // context is released. Each step is skipped for a handle that was never obtained.
                if (cat != IntPtr.Zero) CryptCATAdminReleaseCatalogContext(ctx, cat, 0);
                if (ctx != IntPtr.Zero) CryptCATAdminReleaseContext(ctx, 0);
            }
        }
    }
}
