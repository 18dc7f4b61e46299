/*
 * Hooks unhandled UI-thread exceptions after base startup and shows each one in an error box
 * titled with the brand name.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using TalveLor.Core;

namespace TalveLor.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(
                "예상하지 못한 오류가 발생했습니다.\n\n" +
                ExceptionText.Describe(args.Exception, 5) +
                "\n\n검사 기록은 runs 폴더에 남아 있습니다.",
                EditionBrand.Name, MessageBoxButton.OK, MessageBoxImage.Error);
            // Marking the exception handled keeps the application running after the dialog closes.
            args.Handled = true;
        };
    }
}
