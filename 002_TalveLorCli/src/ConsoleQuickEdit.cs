using System;
using System.Runtime.InteropServices;

namespace TalveLor.Cli;

/// <summary>
/// cmd/conhost의 「마우스 항목 선택」(Quick Edit)을 끈다 — 진단 중 커서가 콘솔 안을 지나며
/// 텍스트 선택 모드로 들어가 출력이 멈춰 보이던 현상 방지.
/// </summary>
internal static class ConsoleQuickEdit
{
    private const int StdInputHandle = unchecked((int)0xFFFFFFF6);
    private const uint EnableQuickEditMode = 0x0040;
    private const uint EnableInsertMode = 0x0020;
    private const uint EnableExtendedFlags = 0x0080;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GetStdHandle(int nStdHandle);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetConsoleMode(nint hConsoleHandle, out uint lpMode);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetConsoleMode(nint hConsoleHandle, uint dwMode);

    /// <returns>모드를 바꾼 경우 true(실패·비Windows·이미 꺼져 있으면 false)</returns>
    public static bool Disable()
    {
        if (!OperatingSystem.IsWindows()) return false;
        try
        {
            var h = GetStdHandle(StdInputHandle);
            // Zero means no handle and -1 is INVALID_HANDLE_VALUE. Both mean there is no console
            // input to change.
            if (h == IntPtr.Zero || h == new IntPtr(-1)) return false;
            if (!GetConsoleMode(h, out var mode)) return false;
            // Quick Edit is only honoured when ENABLE_EXTENDED_FLAGS is set in the same call. That
            // is why it is added here along with clearing the bit.
            var next = (mode | EnableExtendedFlags) & ~EnableQuickEditMode;
            // Keeps insert mode exactly as it was.
            next |= mode & EnableInsertMode;
            // Returns false when the mode already lacks Quick Edit, so "unchanged" is reported the
            // same way as a failure.
            if (next == mode) return false;
            return SetConsoleMode(h, next);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            return false;
        }
    }
}
