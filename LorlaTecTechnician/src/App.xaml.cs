using System.Net.Http;
using System.Windows;
using LorlaTec.Contracts;

namespace LorlaTec.Technician;

/// <summary>
/// The console's start: signs the technician in with its three arguments (username, password and
/// TOTP code) and opens the main window with that session.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            if (e.Args.Length < 3)
                throw new InvalidOperationException("Informe usuário, senha e código TOTP: LorlaTecTechnician <usuário> <senha> <código TOTP>");
            var login = await new LorlaTecApi(EndpointConfiguration.Resolve()).LoginTechnicianAsync(e.Args[0], e.Args[1], e.Args[2]);
            MainWindow = new MainWindow(new TechnicianSession(login.DisplayName, login.AccessToken, login.ExpiresAt, IsLaboratory: false));
            MainWindow.Show();
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            MessageBox.Show(ex.Message, "Console do técnico", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}
