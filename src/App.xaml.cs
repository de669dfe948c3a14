using System.Net.Http;
using System.Windows;
using Ralvedor.UI.Next.Services;
using Ralvedor.UI.Next.Views;

namespace Ralvedor.UI.Next;

public partial class App : Application
{
    public static AppSettings Settings { get; private set; } = new();
    public static BackendClient Backend { get; private set; } = null!;
    public static ResourceGuard ResourceGuard { get; private set; } = null!;
    public static LegacyRuntimeConfig RuntimeConfig { get; private set; } = null!;

    public static void SaveSettings() => Settings.Save(AppSettings.DefaultPath);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Settings = AppSettings.Load(AppSettings.DefaultPath);
        Backend = new BackendClient(Settings.BackendBaseUrl);
        RuntimeConfig = LegacyRuntimeConfig.Load(Settings);
        TranslationService.Initialize(Settings.Language);
        ResourceGuard = new ResourceGuard(Settings);
        ResourceGuard.Start();
        HashrateMonitor.Start(RuntimeConfig.MinerApiPort);

        var window = new MainWindow();
        MainWindow = window;
        TranslationService.Attach(window);
        window.Show();

        // StartupRegistration writes --startup into the Run key.
        if (e.Args.Contains("--startup", StringComparer.OrdinalIgnoreCase) && Settings.StartMiningWithWindows)
        {
            _ = StartMiningAtStartupAsync();
        }
    }

    /// <summary>Waits until the backend answers, then starts mining and publishes the outcome.</summary>
    private static async Task StartMiningAtStartupAsync()
    {
        AppSession.StartupMiningMessage = "Minería automática: esperando conexión con el backend...";
        using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
        {
            while (true)
            {
                try
                {
                    // Any HTTP answer means the backend is reachable.
                    using var _ = await http.GetAsync(Backend.BaseUrl);
                    break;
                }
                catch
                {
                    await Task.Delay(TimeSpan.FromSeconds(10));
                }
            }
        }

        try
        {
            var result = await MiningCoordinator.StartAsync();
            AppSession.StartupMiningMessage = result.Started
                ? "Minería automática iniciada. " + result.Message
                : "Minería automática no iniciada: " + result.Message;
        }
        catch (Exception ex)
        {
            AppSession.StartupMiningMessage = "Minería automática no iniciada: " + ex.Message;
        }
    }
}
