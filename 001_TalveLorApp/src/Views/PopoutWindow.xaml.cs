using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalveLor.App.Views;

/// <summary>
/// 본창의 탭 하나를 떼어 옮겼을 때 대신 꺼내 놓는 창.
/// 본창이 쥐고 있던 그 화면을 그대로 옮겨 붙이므로 데이터는 이어지고, 창만 따로 놓인다.
/// </summary>
public partial class PopoutWindow
{
    private readonly ContentControl _origin;
    private readonly UIElement _content;
    /// <summary>돌려놓기가 한 번만 일어나도록 — Closed 는 한 번뿐이지만, 방어로 둔다</summary>
    private bool _returned;

    public PopoutWindow(Window owner, string title, ContentControl origin, bool dark = false)
    {
        InitializeComponent();
        _origin = origin;
        // The popout keeps this one control and puts it back into the origin on close, so its data
        // and state carry over both ways.
        _content = (UIElement)origin.Content;

        // 본창을 Owner 로 잇는다. Owner 는 그 창이 이미 떠 있어야 대입된다 — 안 떠 있으면 예외가 난다.
        if (owner.IsLoaded)
        {
            Owner = owner;
        }
        Title = $"TalveLor — {title}";
        TxtTitle.Text = title;

        // 화면을 떼어 옮긴다 — 원본 컨테이너를 비우지 않으면 본창에 이미 달려 있는 컨트롤을
        // 이 창에 또 달려는 꼴이 돼 WPF 가 거부한다. Close 때 돌려놓는다.
        _origin.Content = null;
        Host.Content = _content;

        // 어두운 단말 화면은 TermBg / TermInk 팔레트를 쓴다 — 창틀도 같은 색으로 맞춘다.
        if (dark)
        {
            Background = (Brush)FindResource("TermBg");
            Frame.Background = (Brush)FindResource("TermBg");
            TxtTitle.Foreground = (Brush)FindResource("TermInk");
            BtnBack.Foreground = (Brush)FindResource("TermInk");
        }

        BtnBack.Click += (_, _) => Close();
        // Closed is the single place every close path ends, whether from the back button, the
        // title bar or the main window's code.
        Closed += (_, _) => ReturnHome();
    }

    /// <summary>화면을 다시 본창으로 돌려놓는다 — Close 가 모든 경로(창틀·본창 코드)의 끝이므로 여기서.</summary>
    private void ReturnHome()
    {
        // A second call would move the content again after the origin already holds it, so the
        // flag keeps the return to one move.
        if (_returned)
        {
            return;
        }
        _returned = true;
        // Host is emptied before the control goes back, since WPF refuses a control that already
        // has a parent, the same reason the constructor empties the origin.
        Host.Content = null;
        _origin.Content = _content;
    }
}
