using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Ralvedor.UI.Next.Services;

namespace Ralvedor.UI.Next.Views;

public partial class MinersView : UserControl
{
    private readonly DispatcherTimer _timer;
    /// <summary>
    /// Setting IsChecked from code raises Checked/Unchecked. These flags make the handlers ignore
    /// such changes, so they do not write the registry or settings again.
    /// </summary>
    private bool _suppressResourceToggle;
    private bool _suppressStartupToggle;
    private bool _envRefreshing;
    private DateTime _lastEnvCheckUtc = DateTime.MinValue;

    public MinersView()
    {
        InitializeComponent();
        ResourceProtectionCheckBox.IsChecked = App.Settings.ResourceProtectionEnabled;
        // Loading saved values must not trigger startup registration or a settings save.
        _suppressStartupToggle = true;
        StartWithWindowsCheckBox.IsChecked = App.Settings.StartWithWindows;
        StartMiningWithWindowsCheckBox.IsChecked = App.Settings.StartMiningWithWindows;
        _suppressStartupToggle = false;
        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
        _timer.Tick += (_, _) => RefreshStatus();
        // Static events are subscribed on Loaded and removed on Unloaded, so a view taken out of
        // the tree is not kept alive or updated by them. The pairing also keeps one subscription
        // when Loaded fires again.
        Loaded += (_, _) =>
        {
            App.ResourceGuard.StatusChanged += ResourceGuard_StatusChanged;
            AppSession.StartupMiningChanged += AppSession_StartupMiningChanged;
            ApplyStartupMiningMessage();
            HashrateMonitor.Updated += HashrateMonitor_Updated;
            RefreshStatus();
            UpdateHashrateUi();
            _ = RefreshEnvironmentAsync(force: true);
            _timer.Start();
        };
        Unloaded += (_, _) =>
        {
            _timer.Stop();
            HashrateMonitor.Updated -= HashrateMonitor_Updated;
            App.ResourceGuard.StatusChanged -= ResourceGuard_StatusChanged;
            AppSession.StartupMiningChanged -= AppSession_StartupMiningChanged;
        };
    }

    private void View_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        var width = ActualWidth;
        var narrow = width < 760;
        var veryNarrow = width < 560;
        var stack = width < 700;

        PageContent.Margin = veryNarrow ? new Thickness(14, 12, 14, 20)
                          : narrow     ? new Thickness(20, 16, 18, 24)
                          :              new Thickness(28, 22, 26, 28);
        HeaderTitle.FontSize = narrow ? 24 : 28;
        HeroTitle.FontSize = narrow ? 20 : 23;

        // Below 560 px the art is hidden and its column collapsed to 0, so the text gets the full
        // width. From 560 to 879 px the column is 160, and from 880 px it is 240.
        var showArt = width >= 560;
        var artWidth = width >= 880 ? 240d : 160d;
        HeroArt.Visibility = showArt ? Visibility.Visible : Visibility.Collapsed;
        HeroArtColumn.Width = new GridLength(showArt ? artWidth : 0);

        // El control de protección pasa por debajo de la cabecera cuando el ancho es ajustado.
        Grid.SetRow(ResourceProtectionCheckBox, stack ? 1 : 0);
        Grid.SetColumn(ResourceProtectionCheckBox, stack ? 0 : 1);
        Grid.SetColumnSpan(ResourceProtectionCheckBox, stack ? 2 : 1);
        ResourceProtectionCheckBox.HorizontalAlignment = stack ? HorizontalAlignment.Left : HorizontalAlignment.Right;
        ResourceProtectionCheckBox.Margin = stack ? new Thickness(0, 12, 0, 0) : new Thickness(0);
    }

    private void RefreshStatus()
    {
        var config = LegacyRuntimeConfig.Load(App.Settings);
        var info = ServiceStatusReader.Read();

        PrepareMinerButton.IsEnabled = string.IsNullOrWhiteSpace(config.MinerExecutablePath);
        PrepareMinerStatusText.Text = string.IsNullOrWhiteSpace(config.MinerExecutablePath)
            ? "Se descargará, se verificará su SHA-256 y se guardará en runtime\\miner."
            : "Minero listo en " + MinerRuntimeManager.RuntimeDirectory + ". No se ejecuta al descargarlo.";
        // When the miner process is gone, the last hashrate is cleared so the panel shows "—"
        // instead of a stale value. The monitor is reset only when it holds something.
        if (!MinerProcessProbe.IsRunning(config.MinerName))
        {
            AppSession.LastHashrate = "";
            if (HashrateMonitor.LastValue.HasValue || !string.IsNullOrEmpty(HashrateMonitor.LastText))
                HashrateMonitor.Reset();
        }

        UpdateControlAvailability(info.IsRunning, config.HasServicePorts);
        UpdateResourceUi(App.ResourceGuard.Status);
        UpdateHashrateUi();
        // El comprobador de entorno arranca solo y se re-evalúa sin hacer clic.
        if ((DateTime.UtcNow - _lastEnvCheckUtc).TotalSeconds >= 5)
            _ = RefreshEnvironmentAsync(force: false);
    }

    /// <summary>
    /// Updated may be raised off the UI thread. BeginInvoke marshals the update without blocking
    /// the caller.
    /// </summary>
    private void HashrateMonitor_Updated(object? sender, EventArgs e)
        => Dispatcher.BeginInvoke(new Action(UpdateHashrateUi));

    private void UpdateHashrateUi()
    {
        var text = HashrateMonitor.LastText;
        if (string.IsNullOrWhiteSpace(text))
            text = AppSession.LastHashrate;
        if (string.IsNullOrWhiteSpace(text))
        {
            HashrateValue.Text = "—";
            HashrateUnit.Text = "";
            return;
        }
        // For "12.5 kH/s", the value is "12.5" and the unit is "kH/s". For a bare "1234", the unit
        // defaults to "H/s".
        var parts = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        HashrateValue.Text = parts.Length > 0 ? parts[0] : text;
        HashrateUnit.Text = parts.Length > 1 ? parts[1] : "H/s";
    }

    private async Task RefreshEnvironmentAsync(bool force)
    {
        // Everything here runs on the dispatcher thread, so a plain bool is enough to stop a
        // second check from starting while the first is awaiting the backend. It is cleared in the
        // finally block, so a failed check never blocks later ones.
        if (_envRefreshing) return;
        // The force flag skips only this 5-second throttle, never the in-progress guard above.
        if (!force && (DateTime.UtcNow - _lastEnvCheckUtc).TotalSeconds < 5) return;
        _envRefreshing = true;
        try
        {
            var service = ServiceStatusReader.Read();
            var backendOk = false;
            var projectOk = false;
            var code = (App.Settings.ProjectCode ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(code))
            {
                AppSession.SetProject(null);
            }
            else
            {
                try
                {
                    // The 5-second timeout keeps a hung backend from holding the in-progress
                    // guard, which would freeze every later environment check.
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    AppSession.SetProject(await App.Backend.GetProjectAsync(code, timeout.Token));
                    backendOk = true;
                    projectOk = true;
                }
                catch { /* conservamos el último proyecto cacheado si había uno */ }
            }

            // Backend and project flags are set together only when the project lookup succeeds.
            // With no project code no call is made, so the backend counts as offline even if
            // reachable. Example with an empty code and a stopped service: "Revisar: backend sin
            // conexión, servicio local detenido, sin proyecto beneficiario."
            var ok = backendOk && service.IsRunning && projectOk;
            var reasons = new List<string>();
            if (!backendOk) reasons.Add("backend sin conexión");
            if (!service.IsRunning) reasons.Add("servicio local detenido");
            if (!projectOk) reasons.Add(string.IsNullOrWhiteSpace(code) ? "sin proyecto beneficiario" : "proyecto sin validar");
            var detail = ok ? "Todo listo: backend, servicio local y proyecto validado." : "Revisar: " + string.Join(", ", reasons) + ".";

            AppSession.SetEnvironment(backendOk, service.IsRunning,
                string.IsNullOrWhiteSpace(code) ? "Selecciona un proyecto beneficiario" : (ok ? "Backend y servicio activos" : "Revisar conexiones"));
            SetHeaderState(
                TranslationService.TranslateCached(ok ? "LISTO" : "ATENCIÓN"),
                ok ? "SuccessBrush" : "AmberBrush",
                ok ? "SuccessSoftBrush" : "AmberSoftBrush",
                ok ? "SuccessTextBrush" : "AmberTextBrush",
                detail);
            LastUpdatedText.Text = $"Actualizado {DateTime.Now:HH:mm}";
            // The timestamp is written only after a check completes. If an earlier step throws,
            // the next 3-second tick tries again.
            _lastEnvCheckUtc = DateTime.UtcNow;
        }
        finally { _envRefreshing = false; }
    }

    /// <summary>
    /// dotKey colours both the badge border and the dot. Resource references re-resolve when the
    /// theme changes. The tooltip, automation name and spoken text all carry the same detail, so
    /// screen-reader users also hear the reasons.
    /// </summary>
    private void SetHeaderState(string text, string dotKey, string backgroundKey, string textKey, string detail)
    {
        StateText.Text = text;
        StateBadge.ToolTip = text + ". " + detail;
        System.Windows.Automation.AutomationProperties.SetName(StateBadge, "Estado del entorno: " + text + ". " + detail);
        StateSpeak.SpokenText = "Estado del entorno: " + text + ". " + detail;
        StateText.SetResourceReference(TextBlock.ForegroundProperty, textKey);
        StateBadge.SetResourceReference(Border.BackgroundProperty, backgroundKey);
        StateBadge.SetResourceReference(Border.BorderBrushProperty, dotKey);
        StateBadge.BorderThickness = new Thickness(1);
        StateDot.SetResourceReference(Border.BackgroundProperty, dotKey);
    }

    private void UpdateControlAvailability(bool serviceRunning, bool portsAvailable)
    {
        // All actions need both the local service and its ports. Start is offered only while the
        // miner is stopped. Pause, resume and stop are offered only while it runs.
        var controlsEnabled = serviceRunning && portsAvailable;
        StartButton.IsEnabled = controlsEnabled && !IsMinerRunning();
        PauseButton.IsEnabled = controlsEnabled && IsMinerRunning();
        ResumeButton.IsEnabled = controlsEnabled && IsMinerRunning();
        StopButton.IsEnabled = controlsEnabled && IsMinerRunning();

        SafetyBanner.Visibility = controlsEnabled ? Visibility.Collapsed : Visibility.Visible;
        SafetyText.Text = controlsEnabled ? string.Empty : "Los botones se habilitan cuando el servicio local está en ejecución y sus puertos UDP están disponibles.";
        SafetyBanner.SetResourceReference(Border.BackgroundProperty, "WarningBackgroundBrush");
        SafetyBanner.SetResourceReference(Border.BorderBrushProperty, "WarningBorderBrush");
        SafetyText.SetResourceReference(TextBlock.ForegroundProperty, "WarningTextBrush");
    }

    private static bool IsMinerRunning()
        => MinerProcessProbe.IsRunning(App.RuntimeConfig.MinerName);

    private async void Start_Click(object sender, RoutedEventArgs e)
        => await StartMiningAsync();

    /// <summary>
    /// Returns the result as well as showing it, so a caller can act on the outcome. When mining is
    /// already running, the result counts as started and is shown in the success colour.
    /// </summary>
    public async Task<MiningStartResult> StartMiningAsync()
    {
        if (IsMinerRunning())
        {
            var result = new MiningStartResult(true, "La minería ya está activa.");
            ApplyActionResult(result);
            return result;
        }

        try
        {
            // Clears the previous run's rate so it is not shown while the new start is pending.
            HashrateMonitor.Reset();
            ActionStatusText.Text = "Solicitando token, minero y configuración al backend...";
            ActionStatusText.SetResourceReference(TextBlock.ForegroundProperty, "CyanTextBrush");
            var result = await MiningCoordinator.StartAsync();
            ApplyActionResult(result);
            RefreshStatus();
            return result;
        }
        catch (Exception ex)
        {
            var result = new MiningStartResult(false, "No se pudo iniciar: " + ex.Message);
            ApplyActionResult(result);
            return result;
        }
    }

    private void ApplyActionResult(MiningStartResult result)
    {
        ActionStatusText.Text = result.Message;
        ActionStatusText.SetResourceReference(TextBlock.ForegroundProperty,
            result.Started ? "SuccessTextBrush" : "DangerTextBrush");
    }

    /// <summary>
    /// Registration is changed before settings. If it or the save throws, registration, both
    /// settings and both checkboxes go back to the values captured before the change.
    /// </summary>
    private void StartWithWindows_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressStartupToggle) return;
        bool enabled = StartWithWindowsCheckBox.IsChecked == true;
        var oldMining = App.Settings.StartMiningWithWindows;
        var oldStartup = App.Settings.StartWithWindows;
        try
        {
            StartupRegistration.SetEnabled(enabled);
            App.Settings.StartWithWindows = enabled;
            // Automatic mining depends on starting with Windows, so turning startup off also
            // clears it.
            if (!enabled && App.Settings.StartMiningWithWindows)
            {
                App.Settings.StartMiningWithWindows = false;
                _suppressStartupToggle = true;
                StartMiningWithWindowsCheckBox.IsChecked = false;
                _suppressStartupToggle = false;
            }
            App.SaveSettings();
            ActionStatusText.Text = enabled
                ? "Arranque con Windows activado para este usuario."
                : "Arranque con Windows y minería automática desactivados.";
            ActionStatusText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessTextBrush");
        }
        catch (Exception ex)
        {
            // The setting changes only after registration did, so it tells whether to undo that.
            if (App.Settings.StartWithWindows != oldStartup) StartupRegistration.SetEnabled(oldStartup);
            _suppressStartupToggle = true;
            StartWithWindowsCheckBox.IsChecked = !enabled;
            StartMiningWithWindowsCheckBox.IsChecked = oldMining;
            _suppressStartupToggle = false;
            App.Settings.StartMiningWithWindows = oldMining;
            App.Settings.StartWithWindows = oldStartup;
            ActionStatusText.Text = "No se pudo cambiar el arranque automático: " + ex.Message;
            ActionStatusText.SetResourceReference(TextBlock.ForegroundProperty, "DangerTextBrush");
        }
    }

    /// <summary>
    /// Enabling automatic mining also forces startup on. Disabling it leaves startup as it is. On
    /// failure, registration, both checkboxes and both settings go back to the values captured
    /// before the change.
    /// </summary>
    private void StartMiningWithWindows_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressStartupToggle) return;
        bool enabled = StartMiningWithWindowsCheckBox.IsChecked == true;
        var oldMining = App.Settings.StartMiningWithWindows;
        var oldStartup = App.Settings.StartWithWindows;
        try
        {
            if (enabled)
            {
                StartupRegistration.SetEnabled(true);
                App.Settings.StartWithWindows = true;
                _suppressStartupToggle = true;
                StartWithWindowsCheckBox.IsChecked = true;
                _suppressStartupToggle = false;
            }
            App.Settings.StartMiningWithWindows = enabled;
            App.SaveSettings();
            ActionStatusText.Text = enabled
                ? "Minería automática activada: al entrar en Windows, Ralvedor esperará conexión a Internet y comenzará a minar."
                : "Minería automática desactivada.";
            ActionStatusText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessTextBrush");
        }
        catch (Exception ex)
        {
            // The setting changes only after registration did, so it tells whether to undo that.
            if (App.Settings.StartWithWindows != oldStartup) StartupRegistration.SetEnabled(oldStartup);
            _suppressStartupToggle = true;
            StartMiningWithWindowsCheckBox.IsChecked = oldMining;
            StartWithWindowsCheckBox.IsChecked = oldStartup;
            _suppressStartupToggle = false;
            App.Settings.StartMiningWithWindows = oldMining;
            App.Settings.StartWithWindows = oldStartup;
            ActionStatusText.Text = "No se pudo cambiar la minería automática: " + ex.Message;
            ActionStatusText.SetResourceReference(TextBlock.ForegroundProperty, "DangerTextBrush");
        }
    }

    private async void PrepareMiner_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled during the download so a second click cannot start another
        // one. After success it stays off, and RefreshStatus enables it again only while no
        // executable path is configured.
        PrepareMinerButton.IsEnabled = false;
        PrepareMinerStatusText.Text = "Descargando y verificando el minero...";
        PrepareMinerStatusText.SetResourceReference(TextBlock.ForegroundProperty, "CyanTextBrush");
        try
        {
            if (AppSession.CurrentProject is null && string.IsNullOrWhiteSpace(App.Settings.ProjectCode))
            {
                PrepareMinerStatusText.Text = "Selecciona antes un proyecto beneficiario para preparar el minero.";
                PrepareMinerStatusText.SetResourceReference(TextBlock.ForegroundProperty, "AmberTextBrush");
                PrepareMinerButton.IsEnabled = true;
                return;
            }

            // A cached project is used first. Otherwise it is looked up by code, with no timeout
            // token.
            var project = AppSession.CurrentProject ?? await App.Backend.GetProjectAsync(App.Settings.ProjectCode);
            AppSession.SetProject(project);
            var bootstrap = await App.Backend.GetMinerBootstrapAsync(project, App.Settings.Nickname);
            var result = await MinerRuntimeManager.EnsureAsync(project, App.Settings.Nickname, bootstrap);
            PrepareMinerStatusText.Text = result.Downloaded
                ? "Minero preparado en " + result.ExecutablePath + ". SHA-256 verificado. No se ha ejecutado."
                : "Minero ya disponible en " + result.ExecutablePath + ".";
            PrepareMinerStatusText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessTextBrush");
            RefreshStatus();
        }
        catch (Exception ex)
        {
            PrepareMinerStatusText.Text = "No se pudo preparar el minero: " + ex.Message;
            PrepareMinerStatusText.SetResourceReference(TextBlock.ForegroundProperty, "DangerTextBrush");
            PrepareMinerButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// The command string is sent as it stands. The resource guard is notified only after the send
    /// succeeds, so a failed send does not record a user pause.
    /// </summary>
    private async void Pause_Click(object sender, RoutedEventArgs e)
        => await SendSimpleCommandAsync("pause~~~", "Pausa enviada al servicio.", App.ResourceGuard.NotifyPausedByUser);

    private async void Resume_Click(object sender, RoutedEventArgs e)
        => await SendSimpleCommandAsync("resume~~~", "Reanudación enviada al servicio.", App.ResourceGuard.NotifyResumedByUser);

    private async void Stop_Click(object sender, RoutedEventArgs e)
    {
        await SendSimpleCommandAsync("eliminar~~~", "Parada enviada al servicio.", App.ResourceGuard.NotifyStoppedByUser);
        // This runs even when the stop command failed, because SendSimpleCommandAsync catches its
        // own exceptions.
        HashrateMonitor.Reset();
    }

    private async Task SendSimpleCommandAsync(string command, string message, Action onSuccess)
    {
        var config = LegacyRuntimeConfig.Load(App.Settings);
        try
        {
            // Config is reloaded on every command, so port changes apply without restarting the
            // view.
            var client = new ServiceIpcClient(config.ServiceControlPort, config.ClientListenPort);
            await client.SendAsync(command);
            onSuccess();
            ActionStatusText.Text = message;
            ActionStatusText.SetResourceReference(TextBlock.ForegroundProperty, "SuccessTextBrush");
            RefreshStatus();
        }
        catch (Exception ex)
        {
            ActionStatusText.Text = ex.Message;
            ActionStatusText.SetResourceReference(TextBlock.ForegroundProperty, "DangerTextBrush");
        }
    }

    private void ResourceProtection_Changed(object sender, RoutedEventArgs e)
    {
        if (_suppressResourceToggle) return;
        App.ResourceGuard.SetProtectionEnabled(ResourceProtectionCheckBox.IsChecked == true);
        UpdateResourceUi(App.ResourceGuard.Status);
    }

    private void ResourceGuard_StatusChanged(object? sender, ResourceGuardStatus status)
    {
        // Invoke is synchronous, so whoever raised the event waits until the UI has been updated.
        Dispatcher.Invoke(() => UpdateResourceUi(status));
    }

    private void AppSession_StartupMiningChanged(object? sender, EventArgs e)
        => Dispatcher.Invoke(ApplyStartupMiningMessage);

    private void ApplyStartupMiningMessage()
    {
        var message = AppSession.StartupMiningMessage;
        // An empty message leaves the current status text untouched.
        if (string.IsNullOrWhiteSpace(message)) return;
        ActionStatusText.Text = message;
        // Only messages starting with this exact prefix get the success colour. Rewording that
        // message elsewhere would turn it amber.
        ActionStatusText.SetResourceReference(TextBlock.ForegroundProperty,
            message.StartsWith("Minería automática iniciada", StringComparison.OrdinalIgnoreCase)
                ? "SuccessTextBrush"
                : "AmberTextBrush");
    }

    private void UpdateResourceUi(ResourceGuardStatus status)
    {
        // Saves and restores the earlier flag instead of clearing it, so a call made while the
        // flag is already set (for example from the toggle handler) does not re-arm the
        // Checked/Unchecked handler halfway through.
        var previousSuppress = _suppressResourceToggle;
        _suppressResourceToggle = true;
        ResourceProtectionCheckBox.IsChecked = status.ProtectionEnabled;
        _suppressResourceToggle = previousSuppress;

        // Any state not listed falls through to "EN ESPERA".
        var (text, bgKey, fgKey) = status.State switch
        {
            ResourceGuardState.Monitoring       => ("VIGILANDO", "SuccessSoftBrush", "SuccessTextBrush"),
            ResourceGuardState.PausedByCpu      => ("PAUSADO CPU", "AmberSoftBrush", "AmberTextBrush"),
            ResourceGuardState.StoppedByResources => ("DETENIDO RECURSOS", "DangerSoftBrush", "DangerTextBrush"),
            ResourceGuardState.PausedByUser     => ("PAUSA USUARIO", "AmberSoftBrush", "AmberTextBrush"),
            ResourceGuardState.StoppedByUser    => ("DETENIDO USUARIO", "SurfaceSoftBrush", "TextSecondaryBrush"),
            ResourceGuardState.Error            => ("ERROR", "DangerSoftBrush", "DangerTextBrush"),
            _                                   => ("EN ESPERA", "SurfaceSoftBrush", "TextMutedBrush")
        };

        ResourceStateText.Text = TranslationService.TranslateCached(text);
        ResourceStateBadge.SetResourceReference(Border.BackgroundProperty, bgKey);
        ResourceStateText.SetResourceReference(TextBlock.ForegroundProperty, fgKey);
        ResourceDetailText.Text = status.Detail;
        ResourceLastActionText.Text = string.IsNullOrWhiteSpace(status.LastAction)
            ? "Última acción: ninguna."
            : "Última acción: " + status.LastAction + ".";
        // Percentages are rounded with no decimals, so 85.4 shows as "85%". RAM critical has no
        // duration.
        ResourceThresholdsText.Text =
            $"CPU de otras apps alta {App.Settings.CpuHigh:0}% durante {App.Settings.CpuHighSeconds} s · " +
            $"CPU de otras apps crítica {App.Settings.CpuCritical:0}% durante {App.Settings.CpuCriticalSeconds} s · " +
            $"RAM alta {App.Settings.RamHigh:0}% durante {App.Settings.RamHighSeconds} s · " +
            $"RAM crítica {App.Settings.RamCritical:0}% · " +
            $"reanudar con CPU de otras apps ≤ {App.Settings.CpuLow:0}% y RAM ≤ {App.Settings.RamLow:0}%.";
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshStatus();
}
