using System.Windows;

namespace AppGuardLicenseUI;

public partial class App : Application
{
    // Started by the licence library as: AppGuardLicenseUI <appId> <appName> <appVersion> [localResult]
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        string Arg(int i) => i < e.Args.Length ? e.Args[i] : "";
        new MainWindow(Arg(0), Arg(1), Arg(2), Arg(3)).Show();
    }
}
