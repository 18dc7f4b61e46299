using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalveLor.App.Views;

/// <summary>
/// 본문 한 장을 제 창으로 옮겨 붙인다. 본문을 새로 만들지 않으므로
/// 본문은 한 벌이고, 창을 닫으면 제자리로 돌아간다.
/// </summary>
public partial class PopoutWindow : Window
{
    private readonly ContentControl _origin;
    private readonly UIElement _content;
    private bool _returned;

    public PopoutWindow(Window owner, string title, ContentControl origin, bool dark = false)
    {
        InitializeComponent();
        _origin = origin;
        // Throws if the origin's content is not a UIElement, so only visual content can be popped
        // out.
        _content = (UIElement)origin.Content;

        // 소유자 창이 아직 로드되지 않았으면 소유자를 걸지 않는다.
        if (owner.IsLoaded) Owner = owner;
        Title = "TalveLor — " + title;
        TxtTitle.Text = title;

        // Detaching first matters because a WPF element can have only one logical parent, so it
        // must leave the origin before Host can take it.
        _origin.Content = null;
        Host.Content = _content;

        if (dark)
        {
            // 실행 창 전용 어두운 색.
            Background = (Brush)FindResource("TermBg");
            Frame.Background = (Brush)FindResource("TermBg");
            TxtTitle.Foreground = (Brush)FindResource("TermInk");
            BtnBack.Foreground = (Brush)FindResource("TermInk");
        }

        BtnBack.Click += (_, _) => Close();
        // Closing by the back button, the title bar or the owner all pass through Closed, so every
        // path returns the content.
        Closed += (_, _) => ReturnHome();
    }

    private void ReturnHome()
    {
        // Guards against putting the content back twice; after the first return the origin owns it
        // again.
        if (_returned) return;
        _returned = true;
        Host.Content = null;
        _origin.Content = _content;
    }
}
