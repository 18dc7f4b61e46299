/*
 * Flattens a ReportData snapshot into a FreeResultView of display-ready label/value/note rows,
 * which FreeResultHtml then renders. The CPU row comes first in Parts, followed by one row per GPU
 * and then one per memory module, in source order. Storage rows and two error-count rows go into
 * their own lists.
 */
using System;
using System.Collections.Generic;
using TalveLor.Core.Report;

namespace TalveLor.Core.Report;

public static class FreeResultAdapter
{
    public static FreeResultView From(ReportData r)
    {
        string mfg = r.System.Board.Manufacturer;
        string prod = r.System.Board.Product;
        string name;
        // If both fields are null or empty, a fixed label is used. If only one is set, Trim drops
        // the joining space, so a null manufacturer with product "X" gives "X".
        if (string.IsNullOrEmpty(mfg) && string.IsNullOrEmpty(prod))
        {
            name = "조립 PC";
        }
        else
        {
            name = (mfg + " " + prod).Trim();
        }

        string checkedAt = r.FinishedAt.ToString("yyyy-MM-dd HH:mm");

        List<FreeResultLine> parts = new List<FreeResultLine>();

        CpuInfo cpu = r.System.Cpu;
        parts.Add(new FreeResultLine(
            "처리기",
            cpu.Name,
            $"코어 {cpu.PhysicalCores}개 / 스레드 {cpu.LogicalCores}개"
        ));

        foreach (GpuInfo g in r.System.Gpus)
        {
            // Integer division floors the result: 12884901888 bytes gives 12, and anything under 1
            // GiB shows as 0.
            long vramGb = (long)(g.VramBytes / 1024UL / 1024UL / 1024UL);
            parts.Add(new FreeResultLine(
                "그래픽",
                g.DisplayName,
                $"메모리 {vramGb}기가바이트"
            ));
        }

        foreach (MemoryModule m in r.System.Memory)
        {
            long gb = (long)(m.CapacityBytes / 1024UL / 1024UL / 1024UL);
            parts.Add(new FreeResultLine(
                "메모리",
                $"{gb}기가바이트 {m.ConfiguredClockMhz}메가헤르츠",
                m.Slot
            ));
        }

        List<FreeResultLine> storage = new List<FreeResultLine>();
        foreach (StorageInfo s in r.System.Storage)
        {
            // Math.Round defaults to banker's rounding, so 476.5 becomes 476 and 931.51 becomes
            // 932.
            int sizeGb = (int)Math.Round(s.SizeGb);
            storage.Add(new FreeResultLine(
                s.MediaType,
                s.Model,
                $"{sizeGb}기가바이트 / {s.BusType}"
            ));
        }

        List<FreeResultLine> scores = new List<FreeResultLine>();
        scores.Add(new FreeResultLine("치명 오류", $"{r.WheaFatal}건"));
        scores.Add(new FreeResultLine("복구된 오류", $"{r.WheaCorrected}건"));

        return new FreeResultView(
            name,
            checkedAt,
            parts,
            scores,
            storage,
            r.ProgramVersion
        );
    }
}
