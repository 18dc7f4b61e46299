using System;
using System.Collections.Generic;
using System.Linq;

namespace TalveLor.Core;

/// <summary>Один диск — ёмкость и тип подключения.</summary>
public sealed record StorageInfo(string Model, string Serial, ulong SizeBytes, string BusType, string MediaType)
{
    /// <summary>
    /// Decimal gigabytes as drive makers count them: 500,107,862,016 bytes gives about 500.1, while
    /// the binary figure would be about 465.8.
    /// </summary>
    public double SizeGb => SizeBytes / 1000.0 / 1000 / 1000; // расчёт производителя (диск-маркетинг)
    /// <summary>
    /// A null bus type counts as internal; the match ignores case and surrounding spaces, so " USB
    /// " and "Usb" are both external.
    /// </summary>
    public bool IsExternal => (BusType ?? "").Trim().ToLowerInvariant() is "usb" or "1394" or "sd" or "mmc";
}

/// <summary>Внешний носитель: USB-диск/флешка или SD-карта — для приложения <c>usb</c>.
/// SD-карта — это ExternalDisk с BusType <c>SD</c>.</summary>
public sealed record ExternalDisk(string Model, string BusType, double SizeGb); // BusType: "USB" / "SD" / ...

/// <summary>Устройство с ошибкой в Диспетчере устройств. Этап P4.</summary>
public sealed record FaultyDevice(string Name, uint ErrorCode, string DeviceId)
{
    /// <summary>Ошибки, указывающие на возможную проблему железа/прошивки: 10 (устройство
    /// не может быть запущено), 28 (драйвер не установлен), 43 (устройство сообщило о сбое).</summary>
    public bool IsHardwareSuspect => ErrorCode is 10 or 28 or 43;
}

/// <summary>Срез состояния ПК на момент сканирования. Этап P1.</summary>
public sealed record SystemSnapshot(
    CpuInfo Cpu,
    BoardInfo Board,
    IReadOnlyList<MemoryModule> Memory,
    IReadOnlyList<GpuInfo> Gpus,
    IReadOnlyList<StorageInfo> Storage,
    IReadOnlyList<FaultyDevice> FaultyDevices,
    DateTime ScannedAt,
    int MemorySlotsTotal = 0, // всего слотов на плате (0 — неизвестно, нет WMI/аудита)
    IReadOnlyList<string>? VirtualDisplays = null, // Удалённый рабочий стол / виртуальный монитор
    IReadOnlyList<ExternalDisk>? ExternalDisks = null) // внешние диски/SD — объект приложения usb
{
    /// <summary>
    /// Sum of module capacities; an empty Memory list gives 0, not unknown.
    /// </summary>
    public double TotalMemoryGb => Memory.Sum(m => m.CapacityGb);

    /// <summary>Класс графики. UNKNOWN — когда данные о видеокартах недостоверны: пусть Alert говорит громко,
    /// что данные неполны, вместо виртуального адаптера уровня DISCRETE (Winget D9.2).
    /// ADR-0015: Trust CONFLICT/ANOMALY → класс неизвестен,
    /// AlertPanel потом перекроет громкой карточкой. Некорректные данные выдавать нельзя.</summary>
    public GpuClass GpuClass =>
        Gpus.Count == 0 ? GpuClass.Unknown :
        Gpus.Any(g => g.Trust is GpuTrust.Conflict or GpuTrust.Anomaly) ? GpuClass.Unknown :
        Gpus.Any(g => g.IsDiscrete) ? GpuClass.Discrete : GpuClass.Integrated;

    /// <summary>
    /// Discrete only when GpuClass says so: a conflicting or anomalous trust on any adapter yields
    /// false even if a discrete card is listed.
    /// </summary>
    public bool HasDiscreteGpu => GpuClass == GpuClass.Discrete;

    /// <summary>Основная карта: дискретная с наибольшей VRAM, иначе первая.</summary>
    public GpuInfo? PrimaryGpu =>
        Gpus.Where(g => g.IsDiscrete).OrderByDescending(g => g.VramBytes).FirstOrDefault() ?? Gpus.FirstOrDefault();

    /// <summary>Эвристика двухканальности: больше одного модуля ≈ двухканал.</summary>
    public bool MemoryLooksMultiChannel => Memory.Count >= 2;
}
