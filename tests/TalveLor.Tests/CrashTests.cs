/*
 * Covers crash evidence: the dumps job in an empty data home, reading kernel dump headers, and
 * ranking bugcheck codes. It also covers choosing a death sign from app crash, blue screen, power
 * and boot records around the last heartbeat. `Header` writes the minimal 64- or 32-bit header
 * layout, and `Write` stamps the file time, because the reader takes a dump's time from the file.
 * `Facts` fills in one boot half an hour after the last beacon unless told otherwise.
 */
using System.Buffers.Binary;
using TalveLor.Core.Crash;
using TalveLor.Core.Field;

namespace TalveLor.Tests;

/// <summary>
/// The dumps job runs through the console entry, so it joins the serial collection.
/// </summary>
[Collection("console")]
public class CrashJobTests
{
    [Fact]
    public void Dumps_says_none_were_found_on_a_pc_without_any()
    {
        var (code, output) = ConsoleRun.Main("--dumps");
        Assert.Equal(0, code);
        Assert.Contains("[크래시 덤프] 0개", output);
        Assert.Contains("찾지 못했습니다", output);
    }
}

public class DumpReaderTests
{
    /// <summary>A kernel dump header: 'PAGE', then 'DU64' or 'DUMP', the bugcheck code and P1..P4 = 1..4.</summary>
    static byte[] Header(bool is64, uint code, int length = 0x60)
    {
        // The buffer is always full length; `length` cuts it afterwards so a truncated header can
        // be made.
        var b = new byte[0x60];
        "PAGE"u8.CopyTo(b);
        (is64 ? "DU64"u8 : "DUMP"u8).CopyTo(b.AsSpan(4));
        // The code sits at 0x38 in the 64-bit layout and at 0x28 in the 32-bit one. P1 to P4
        // follow at 0x40 in 8-byte steps or at 0x2C in 4-byte steps.
        BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(is64 ? 0x38 : 0x28), code);
        for (int i = 0; i < 4; i++)
            if (is64) BinaryPrimitives.WriteUInt64LittleEndian(b.AsSpan(0x40 + 8 * i), (ulong)i + 1);
            else BinaryPrimitives.WriteUInt32LittleEndian(b.AsSpan(0x2C + 4 * i), (uint)i + 1);
        return b[..length];
    }

    static string Write(string dir, string name, byte[] bytes, DateTime at)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllBytes(path, bytes);
        // The reader takes the dump time from the file's write time, so setting it here makes the
        // expected record exact.
        File.SetLastWriteTime(path, at);
        return path;
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Reads_the_bugcheck_and_its_parameters_of_64_and_32_bit_dumps(bool is64)
    {
        var dir = Directory.CreateTempSubdirectory("dumps-").FullName;
        var at = new DateTime(2026, 3, 1, 9, 30, 0);
        // Path, write time, code and the four parameters must all match in both layouts.
        var dump = DumpReader.Read(Write(dir, "a.dmp", Header(is64, 0x124), at));
        Assert.Equal(new CrashDump(Path.Combine(dir, "a.dmp"), at, 0x124, 1, 2, 3, 4), dump);
    }

    [Fact]
    public void Truncated_unknown_or_missing_files_are_not_dumps()
    {
        var dir = Directory.CreateTempSubdirectory("dumps-").FullName;
        // Overwriting the first signature makes a user-mode dump, which the kernel reader must
        // reject.
        var userDump = Header(true, 0x124);
        "MDMP"u8.CopyTo(userDump);
        // At 0x50 bytes the 64-bit parameters, which run to 0x60, are cut off, so the file is not
        // a dump. A missing file gives null rather than throwing.
        Assert.Null(DumpReader.Read(Write(dir, "cut.dmp", Header(true, 0x124, 0x50), DateTime.Now)));
        Assert.Null(DumpReader.Read(Write(dir, "user.dmp", userDump, DateTime.Now)));
        Assert.Null(DumpReader.Read(Path.Combine(dir, "none.dmp")));
    }

    [Fact]
    public void ReadAll_lists_the_dumps_it_is_given_newest_first()
    {
        var dir = Directory.CreateTempSubdirectory("dumps-").FullName;
        // The short file fails to parse and the `.txt` is not looked at, so only two dumps remain,
        // newer first.
        Write(dir, "old.dmp", Header(true, 0x1A), new DateTime(2026, 1, 1));
        Write(dir, "new.dmp", Header(false, 0xD1), new DateTime(2026, 2, 1));
        Write(dir, "junk.dmp", new byte[] { 1, 2, 3 }, new DateTime(2026, 3, 1));
        Write(dir, "new.txt", Header(true, 0x9C), new DateTime(2026, 3, 1));

        var dumps = DumpReader.ReadAll(dir);
        Assert.Equal(new uint[] { 0xD1, 0x1A }, dumps.Select(d => d.BugCheckCode));
    }

    [Theory]
    [InlineData(0x124u, CrashCause.Hardware)]
    [InlineData(0x101u, CrashCause.CpuOrOverclock)]
    [InlineData(0x1Au, CrashCause.MemorySuspect)]
    [InlineData(0x7Au, CrashCause.StorageSuspect)]
    [InlineData(0xD1u, CrashCause.Software)]
    [InlineData(0xBEEFu, CrashCause.Unknown)]
    public void BugCheck_names_the_cause_and_never_guesses_an_unknown_code(uint code, CrashCause cause)
    {
        // Each code keeps itself in the result and always has Korean text. An unlisted code stays
        // Unknown rather than being guessed.
        var info = BugCheck.Describe(code);
        Assert.Equal(cause, info.Cause);
        Assert.Equal(code, info.Code);
        Assert.NotEmpty(info.Korean);
    }
}

public class DeathEvidenceTests
{
    /// <summary>
    /// The last heartbeat, with the next boot half an hour later.
    /// </summary>
    static readonly DateTime Alive = new(2026, 3, 1, 14, 0, 0);
    static readonly DateTime Boot = Alive.AddMinutes(30);

    static DeathFacts Facts(
        (DateTime, string)[]? power = null, (DateTime, string)[]? blue = null, (DateTime, string)[]? app = null,
        DateTime[]? boots = null)
        => new(boots ?? new[] { Boot }, power ?? [], blue ?? [], app ?? []);

    [Fact]
    public void Our_app_crash_near_the_last_beacon_wins_and_its_duplicate_records_merge()
    {
        // The two app records five seconds apart merge into one sign at the first one's time,
        // joined by " · ". The record twenty minutes later is left out, and the app crash near the
        // beacon beats the blue screen at boot.
        var sign = DeathEvidence.Classify(Facts(
            blue: new[] { (Boot, "0x124") },
            app: new[] { (Alive.AddMinutes(1), "모듈 a.dll"), (Alive.AddMinutes(1).AddSeconds(5), "처리 못 한 예외 X"),
                         (Alive.AddMinutes(20), "later") }), Alive);
        Assert.Equal(new DeathSign(DeathKind.AppCrash, Alive.AddMinutes(1), "모듈 a.dll · 처리 못 한 예외 X"), sign);
    }

    [Fact]
    public void Near_the_next_boot_a_blue_screen_outranks_a_power_loss()
    {
        // Power loss a minute before boot and a blue screen two minutes after it: the blue screen
        // wins, and without it the power loss is reported as PC down.
        var power = new[] { (Boot.AddMinutes(-1), "원인이 기록되지 않은 종료") };
        var blue = Facts(power: power, blue: new[] { (Boot.AddMinutes(2), "0x124 WHEA_UNCORRECTABLE_ERROR") });
        Assert.Equal(DeathKind.BlueScreen, DeathEvidence.Classify(blue, Alive)?.Kind);
        Assert.Equal(new DeathSign(DeathKind.PcDown, Boot.AddMinutes(-1), "원인이 기록되지 않은 종료"),
                     DeathEvidence.Classify(Facts(power: power), Alive));
    }

    [Fact]
    public void Without_a_later_boot_or_an_event_near_it_no_cause_is_claimed()
    {
        // A power event twenty minutes before boot is too far from it, and a boot before the
        // beacon is no later boot, so no sign is claimed.
        var power = new[] { (Boot.AddMinutes(-20), "원인이 기록되지 않은 종료") };
        Assert.Null(DeathEvidence.Classify(Facts(power: power), Alive));
        Assert.Null(DeathEvidence.Classify(Facts(power: power, boots: new[] { Alive.AddMinutes(-60) }), Alive));
    }
}
