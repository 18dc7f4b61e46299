/*
 * Menu for choosing a benchmark, which only passes each button click out as an event for the host
 * to act on. MarkComingSoon can lock the CPU and GPU entries in place.
 */
using System.Windows;
using System.Windows.Controls;

namespace TalveLor.App.Views;

public partial class BenchView : UserControl
{
    public event Action? BackRequested;
    public event Action? SsdRequested;
    public event Action? CpuRequested;
    public event Action? GpuRequested;

    public BenchView()
    {
        InitializeComponent();
        // The ?.Invoke calls make a click with no subscriber do nothing instead of throwing.
        BtnBack.Click += (_, _) => BackRequested?.Invoke();
        BtnSsd.Click += (_, _) => SsdRequested?.Invoke();
        BtnCpu.Click += (_, _) => CpuRequested?.Invoke();
        BtnGpu.Click += (_, _) => GpuRequested?.Invoke();
    }

    /// <summary>아직 만들지 않은 벤치는 누를 수 없게 막는다. ssd 는 만들어 졌으므로 여기서 건드리지 않는다.</summary>
    public void MarkComingSoon(bool cpu, bool gpu)
    {
        // Each flag only locks its entry; passing false leaves that button as it is, and nothing
        // here re-enables it.
        if (cpu)
        {
            TxtCpuTime.Text = "준비 중";
            BtnCpu.IsEnabled = false;
            BtnCpu.Opacity = 0.55;
        }
        if (gpu)
        {
            TxtGpuTime.Text = "준비 중";
            BtnGpu.IsEnabled = false;
            BtnGpu.Opacity = 0.55;
        }
    }
}
