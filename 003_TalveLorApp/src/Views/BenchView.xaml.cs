using System;
using System.Windows;
using System.Windows.Controls;

namespace TalveLor.App.Views;

/// <summary>
/// 성능 검사 선택 화면 — 버튼마다 요청 이벤트를 올리고, 검사 시작은 받는 쪽이 맡아요.
/// </summary>
public partial class BenchView : UserControl
{
    public BenchView()
    {
        InitializeComponent();

        // Each button only raises an event; with no subscriber, a click does nothing.
        BtnBack.Click += (_, _) => BackRequested?.Invoke();
        BtnSsd.Click += (_, _) => SsdRequested?.Invoke();
        BtnCpu.Click += (_, _) => CpuRequested?.Invoke();
        BtnGpu.Click += (_, _) => GpuRequested?.Invoke();
    }

    // 받는 쪽이 검사를 시작해요.
    public event Action? BackRequested;
    public event Action? SsdRequested;
    public event Action? CpuRequested;
    public event Action? GpuRequested;

    /// <summary>CPU·GPU 검사 칸을 "준비 중"으로 보여 주고 버튼을 꺼요.</summary>
    public void MarkComingSoon(bool cpu, bool gpu)
    {
        // Disabled buttons are dimmed by hand; the change is one-way, and passing false leaves the
        // current state as it is.
        if (cpu) { TxtCpuTime.Text = "준비 중"; BtnCpu.IsEnabled = false; BtnCpu.Opacity = 0.55; }
        if (gpu) { TxtGpuTime.Text = "준비 중"; BtnGpu.IsEnabled = false; BtnGpu.Opacity = 0.55; }
    }
}
