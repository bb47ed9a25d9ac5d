/*
 * Loads dialog layouts and the UI language before the startup window is created, and saves dialog
 * layouts again on exit.
 */
using System.Windows;

namespace DorlaLix.App;

public partial class App : Application
{
    private readonly System.Threading.Mutex installerGuard = new(false, @"DorlaLix2.Running");
    protected override void OnStartup(StartupEventArgs e)
    {
        DialogLayoutStore.Initialize();
        UiLanguage.Initialize();
        base.OnStartup(e);
    }
    protected override void OnExit(ExitEventArgs e) { DialogLayoutStore.Save(); base.OnExit(e); }
}
