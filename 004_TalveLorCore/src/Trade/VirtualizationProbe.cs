using System.Management;

namespace TalveLor.Core.Trade;

/// <summary>
/// 측정 대상 OS가 가상머신 안에서 도는지, 물리 머신인지 식별한다.
///
/// 순수 분류(Classify)와 OS 읽기(Read)를 분리해, 분류는 OS 없이 단위
/// 테스트하고 Read는 현재 기계에서 편의 메서드처럼 쓴다. 조용한 폴백 없음 —
/// 판정 불가면 "unknown"(거짓 "가상"을 만들지 않는다).
/// </summary>
public static class VirtualizationProbe
{
    /// <summary>
    /// 알려진 하이퍼바이저 표식. 제조사/모델에 이 중 하나가 포함되면
    /// 가상화 의심으로 본다.
    /// </summary>
    static readonly string[] VmMarkers =
    {
        "vmware", "virtualbox", "vbox", "qemu", "kvm", "xen", "parallels",
        "bochs", "bhyve", "virtual machine", "innotek", "red hat", "openstack",
        "amazon ec2", "google compute",
    };

    /// <summary>
    /// 제공된 신호로 분류한다(OS 비의존, 순수 함수).
    ///   guest_suspect     — 알려진 가상머신 표식이 포함됨.
    ///   host_virtualized  — 가상 마더보드는 아니지만 하이퍼바이저가 활성 상태임.
    ///   physical_signals  — OS 신호가 물리 머신과 일치함.
    ///   unknown           — 신호 부족(조회 실패 등).
    /// </summary>
    public static string Classify(string? manufacturer, string? model, bool? hypervisorPresent)
    {
        // Blank strings still count as a signal; only all-null inputs give "unknown" here.
        bool any = manufacturer is not null || model is not null || hypervisorPresent is not null;
        if (!any) return "unknown";

        string man = (manufacturer ?? "").Trim().ToLowerInvariant();
        string mod = (model ?? "").Trim().ToLowerInvariant();

        foreach (var marker in VmMarkers)
        {
            // Matching is by substring on lowercased, trimmed text, so "VMware, Inc." hits
            // "vmware".
            if (man.Contains(marker) || mod.Contains(marker))
                return "guest_suspect";
        }

        // Checked only after the vendor list, because "microsoft" alone also matches physical
        // machines.
        if (man.Contains("microsoft") && mod.Contains("virtual"))
            return "guest_suspect";

        if (hypervisorPresent == true) return "host_virtualized";
        if (hypervisorPresent == false)
            return "physical_signals";

        return "unknown";
    }

    /// <summary>
    /// 현재 OS에서 WMI(Win32_ComputerSystem)로 읽어 분류한다. 실패 시 "unknown".
    /// </summary>
    public static string Read()
    {
        string? manufacturer = null;
        string? model = null;
        bool? hv = null;

        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT Manufacturer, Model, HypervisorPresent FROM Win32_ComputerSystem");
            foreach (ManagementBaseObject o in s.Get())
            {
                manufacturer = o["Manufacturer"] as string;
                model = o["Model"] as string;
                object? h = o["HypervisorPresent"];
                // Anything other than a boolean leaves hv as null, which classifies as unknown,
                // not physical.
                if (h is bool hb)
                    hv = hb;
                break; // 첫 행으로 충분
            }
        }
        catch
        {
            // 조용한 기본값 없음 — 판정 불가는 "unknown"(거짓 "가상" 금지)
        }

        return Classify(manufacturer, model, hv);
    }
}
