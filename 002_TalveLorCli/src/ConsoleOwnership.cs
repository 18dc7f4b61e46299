using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace TalveLor.Cli;

/// <summary>
/// 이 프로세스가 콘솔 창을 혼자 쓰고 있는지(탐색기 이중클릭으로 새 창이 열렸는지)를 안다.
/// </summary>
internal static class ConsoleOwnership
{
    public const int ReadSeconds = 180;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetConsoleProcessList(uint[] processList, uint count);

    /// <summary>이 프로세스가 출력 콘솔의 "유일한 소유자"면 true.</summary>
    public static bool OwnsConsole()
    {
        try
        {
            // A buffer of 8 is enough, because the call returns the total count even when that
            // total is larger than the buffer, and only a count of exactly 1 matters here.
            var pids = new uint[8];
            // A shell that started us shares the console and makes the count 2 or more. A window
            // opened by a double-click holds only this process.
            return GetConsoleProcessList(pids, (uint)pids.Length) == 1;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // If the API cannot be called, treat the console as shared, so the tool never waits
            // for input.
            return false;
        }
    }

    /// <summary>탐색기 이중클릭 창이 결과를 보고 닫히지 않게 붙잡는다. 제 콘솔이 없으면 무시.</summary>
    public static void PauseIfLaunchedByDoubleClick(bool suppress = false)
    {
        if (suppress || !OwnsConsole()) return;
        Console.WriteLine();
        Console.WriteLine("  ─────────────────────────────────────────────");
        Console.WriteLine("  아무 키나 누르면 창이 닫힙니다.");
        try { Console.ReadKey(intercept: true); }
        catch (InvalidOperationException) { /* 입력할 콘솔이 없음 — 그대로 종료 */ }
    }

    /// <summary>전체 진단 끝 안내 — 키를 누르거나 N초가 지나면 닫는다.</summary>
    public static void WaitForReader(int seconds = ReadSeconds)
    {
        if (!OwnsConsole()) return;
        Console.WriteLine();
        Console.WriteLine("  ─────────────────────────────────────────────");
        Console.WriteLine($"  아무 키나 누르면 닫힙니다. ({seconds}초 뒤 저절로 닫힘)");
        // Clamped to at least 1 second, so a zero or negative value still shows the prompt briefly
        // instead of skipping the wait.
        var until = DateTime.Now.AddSeconds(Math.Max(1, seconds));
        while (DateTime.Now < until)
        {
            try
            {
                if (Console.KeyAvailable)
                {
                    Console.ReadKey(intercept: true);
                    break;
                }
            }
            catch (InvalidOperationException)
            {
                break;
            }
            // Polls KeyAvailable instead of blocking on ReadKey, so the deadline can end the wait
            // without a key press.
            Thread.Sleep(200);
        }
    }
}
