using System.Windows;
using VdiClient.Core;

namespace VdiClient;

/// <summary>Запуск: цвета оформления в ресурсы приложения, журнал по --log, главное окно.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Log.Enabled = e.Args.Contains("--log");
        Theme.Start(Resources);
        new MainWindow().Show();
    }
}
