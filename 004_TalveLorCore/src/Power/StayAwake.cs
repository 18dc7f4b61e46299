using System.Runtime.InteropServices;

namespace TalveLor.Core.Power;

public static class StayAwake
{
    /// <summary>
    /// 실행이 끝나거나 창이 닫힐 때까지 시스템이 잠들지 않게 보호하는 토큰.
    /// <para><c>Dispose()</c>를 호출해야 보호가 풀립니다 — <c>using</c>과 함께 쓰이는 자원입니다.</para>
    /// </summary>
    public readonly struct Scope : IDisposable
    {
        public bool Held { get; }

        /// <summary>
        /// Held is false when the request failed, so Dispose then leaves the thread state
        /// untouched.
        /// </summary>
        internal Scope(bool held) =>
            Held = held;

        public void Dispose()
        {
            // Dispose on a default Scope does nothing, because Held is false.
            if (Held) { End(); }
        }
    }

    /// <summary>
    /// 여기까지 실행하는 동안 디스플레이와 시스템을 켜 둔다.
    /// </summary>
    public static Scope Begin()
    {
        try
        {
            // Continuous keeps the request in force until it is reset; a zero return means the
            // call failed.
            return new Scope(SetThreadExecutionState(Flags.SystemRequired | Flags.DisplayRequired | Flags.Continuous) != 0);
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // 보호하지 못했을 뿐 — 억제가 실행을 막아서는 안 된다.
            return new Scope(false);
        }
    }

    private static void End()
    {
        // Continuous alone clears the System and Display requirements this thread set earlier.
        try { SetThreadExecutionState(Flags.Continuous); }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException) { }
    }

    [Flags]
    private enum Flags : uint
    {
        SystemRequired  = 0x0000_0001,
        DisplayRequired = 0x0000_0002,
        Continuous      = 0x8000_0000,
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetThreadExecutionState(Flags esFlags);
}
