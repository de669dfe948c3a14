using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Ralvedor.UI.Next.Services;

namespace Ralvedor.UI.Next.Controls;

/// <summary>
/// Lectura compacta del estado de recursos: CPU y memoria (anillos), velocidad de
/// hash y el destino de los fondos.
/// </summary>
public partial class ResourceDock : UserControl
{
    private readonly DispatcherTimer _timer;
    private bool _showDetail = true;

    /// <summary>Cambio de destino pedido desde el dock: la página hospedante hace el trabajo.</summary>
    public event EventHandler? ChangeDestinationRequested;

    public ResourceDock()
    {
        InitializeComponent();

        _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) => Refresh();

        // El monitor y la sesión avisan desde otro hilo; el dock solo se toca en el suyo.
        // Invoke blocks the raising thread until the destination is redrawn; hashrate updates are
        // only queued so the monitor never waits on the UI. Both are static events, so the dock
        // listens only while it is loaded and an unloaded dock is not kept alive by them.
        EventHandler projectChanged = (_, _) => Dispatcher.Invoke(RefreshDestination);
        EventHandler hashrateUpdated = (_, _) => Dispatcher.BeginInvoke(new Action(RefreshHashrate));
        Loaded += (_, _) =>
        {
            AppSession.ProjectChanged += projectChanged;
            HashrateMonitor.Updated += hashrateUpdated;
            ApplyLayout(); Refresh(); _timer.Start();
        };
        Unloaded += (_, _) =>
        {
            _timer.Stop();
            AppSession.ProjectChanged -= projectChanged;
            HashrateMonitor.Updated -= hashrateUpdated;
        };

        ApplyLayout();
        Refresh();
    }

    /// <summary>La página oculta la franja técnica cuando ya muestra su propio diagnóstico.</summary>
    public bool ShowDetail
    {
        get => _showDetail;
        set
        {
            _showDetail = value;
            ApplyLayout();
        }
    }

    private void ResourceDock_SizeChanged(object sender, SizeChangedEventArgs e)
        => ApplyLayout();

    private void ChangeDestination_Click(object sender, RoutedEventArgs e)
        => ChangeDestinationRequested?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Se adapta al ancho disponible ocultando lo secundario.
    /// </summary>
    private void ApplyLayout()
    {
        // ApplyLayout can be reached before the named elements exist, so it does nothing then.
        if (StatusPanel is null) return;

        var w = ActualWidth;
        // Width breakpoints, from narrowest: 900 shows help buttons and the larger chart, 980 the
        // status panel, 1020 the ring labels, 1040 the project title, 1120 the detail and hashrate
        // status. At 1000 px only the status panel, help buttons and larger chart appear.
        StatusPanel.Visibility = w >= 980 ? Visibility.Visible : Visibility.Collapsed;
        DetailText.Visibility = _showDetail && w >= 1120 ? Visibility.Visible : Visibility.Collapsed;
        DestinationTitleText.Visibility = w >= 1040 ? Visibility.Visible : Visibility.Collapsed;
        CpuLabelPanel.Visibility = w >= 1020 ? Visibility.Visible : Visibility.Collapsed;
        RamLabelPanel.Visibility = w >= 1020 ? Visibility.Visible : Visibility.Collapsed;
        HashrateStatusText.Visibility = w >= 1120 ? Visibility.Visible : Visibility.Collapsed;
        DestinationHelpButton.Visibility = w >= 900 ? Visibility.Visible : Visibility.Collapsed;
        HashrateHelpButton.Visibility = w >= 900 ? Visibility.Visible : Visibility.Collapsed;
        HashrateChart.Width = w >= 900 ? 64d : 42d;
        HashrateChart.Height = w >= 900 ? 26d : 22d;
        ChangeDestinationButton.Content = "Editar";
        DestinationPanel.Padding = w >= 900
            ? new Thickness(9, 4, 9, 4)
            : new Thickness(6, 3, 6, 3);
    }

    // ------------------------------------------------------------
    // Actualización
    // ------------------------------------------------------------
    private void Refresh()
    {
        var s = App.ResourceGuard.Status;

        // Out-of-range readings are pinned, so 104.3 shows as 100 on the ring and in the text.
        var cpu = Math.Clamp(s.CpuPercent, 0, 100);
        var ram = Math.Clamp(s.RamPercent, 0, 100);

        CpuGauge.Value = cpu;
        RamGauge.Value = ram;
        // Umbrales explícitos: jamás se deducen de los límites de los anillos.
        CpuGauge.SetResourceReference(RingGauge.ValueBrushProperty, CpuBrushFor(cpu));
        RamGauge.SetResourceReference(RingGauge.ValueBrushProperty, RamBrushFor(ram));

        CpuRingText.Text = $"{cpu:0}";
        RamRingText.Text = $"{ram:0}";
        CpuValueText.Text = $"{cpu:0.0} %";
        RamValueText.Text = $"{ram:0.0} %";

        ActionText.Text = TranslationService.TranslateCached(
            string.IsNullOrWhiteSpace(s.LastAction) ? "RECURSOS" : s.LastAction);

        DetailText.Text = string.IsNullOrWhiteSpace(s.Detail)
            ? "Leyendo CPU y RAM del equipo."
            : s.Detail;

        // El color del punto sigue el estado y se toma del tema.
        StateDot.SetResourceReference(Border.BackgroundProperty, DotBrushFor(s.State));

        RefreshDestination();
        RefreshHashrate();
    }

    private void RefreshDestination()
    {
        // CurrentProject manda; si no hay, se muestra el código configurado sin validar.
        var project = AppSession.CurrentProject;
        // A null setting becomes empty and is shown as "Sin definir"; a configured code is trimmed
        // before display.
        var code = project?.Code ?? (App.Settings.ProjectCode ?? string.Empty).Trim();
        DestinationCodeText.Text = string.IsNullOrWhiteSpace(code) ? "Sin definir" : code;

        DestinationTitleText.Text = project?.Title ?? "Sin validar";

        // Cian solo con el proyecto validado; ámbar cuando hay código sin validar aún.
        DestinationCodeText.SetResourceReference(TextBlock.ForegroundProperty,
            project is not null ? "CyanTextBrush" : "AmberTextBrush");
        DestinationTitleText.SetResourceReference(TextBlock.ForegroundProperty,
            project is not null ? "TextMutedBrush" : "TextDimBrush");

        DestinationPanel.ToolTip = project is not null
            ? $"{project.Code} · {project.Title}"
            : (string.IsNullOrWhiteSpace(code)
                ? "No hay destino seleccionado. Elige un proyecto en Beneficiario."
                : "Valida el codigo del proyecto que debe recibir la mineria.");
    }

    private void RefreshHashrate()
    {
        HashrateValueText.Text = string.IsNullOrWhiteSpace(HashrateMonitor.LastText)
            ? "—"
            : HashrateMonitor.LastText;

        // A null LastValue means there is no reading yet, so the status text is replaced and
        // dimmed.
        HashrateStatusText.Text = HashrateMonitor.LastValue is null
            ? "Sin datos"
            : HashrateMonitor.LastStatus;
        HashrateStatusText.SetResourceReference(TextBlock.ForegroundProperty,
            HashrateMonitor.LastValue is null ? "TextDimBrush" : "TextMutedBrush");
        HashratePanel.ToolTip = "Velocidad de minado: " + HashrateMonitor.LastStatus;
        UpdateSparkline();
    }

    private void UpdateSparkline()
    {
        var samples = HashrateMonitor.GetSamples();
        if (samples.Count == 0)
        {
            HashrateLine.Points = new PointCollection();
            return;
        }

        // The laid-out size is used when available, otherwise the requested size from ApplyLayout,
        // and never less than 1.
        var width = Math.Max(1, HashrateChart.ActualWidth > 0 ? HashrateChart.ActualWidth : HashrateChart.Width);
        var height = Math.Max(1, HashrateChart.ActualHeight > 0 ? HashrateChart.ActualHeight : HashrateChart.Height);
        // A floor of 1 avoids dividing by zero when every sample is 0; the line then lies flat at
        // the bottom.
        var max = Math.Max(1, samples.Max());
        var points = new PointCollection();

        for (var i = 0; i < samples.Count; i++)
        {
            // A single sample is drawn at the right edge; otherwise samples are spread evenly, so
            // 5 samples across 64 px land at x 0, 16, 32, 48 and 64.
            var x = samples.Count == 1 ? width : i * width / (samples.Count - 1);
            // A 2 px margin keeps the stroke inside the chart: with height 26 the peak sample sits
            // at y 2 and a zero sample at y 24.
            var y = height - 2 - (samples[i] / max * (height - 4));
            points.Add(new Point(x, y));
        }

        HashrateLine.Points = points;
    }

    // ------------------------------------------------------------
    // Mapeos estado → recurso de color (decisión de diseño, en código)
    // ------------------------------------------------------------
    private static string DotBrushFor(ResourceGuardState state) => state switch
    {
        ResourceGuardState.Monitoring => "SuccessBrush",
        ResourceGuardState.PausedByCpu => "AmberBrush",
        ResourceGuardState.PausedByUser => "AmberBrush",
        ResourceGuardState.StoppedByResources => "DangerBrush",
        ResourceGuardState.StoppedByUser => "DangerBrush",
        ResourceGuardState.Error => "DangerBrush",
        _ => "TextDimBrush"
    };

    /// <summary>
    /// Critical is tested before high, so with high at 70 and critical at 90 a reading of 85 is
    /// amber and 95 is danger.
    /// </summary>
    private static string CpuBrushFor(double cpu)
        => cpu >= App.Settings.CpuCritical ? "DangerBrush"
         : cpu >= App.Settings.CpuHigh
             ? "AmberBrush"
             : "AccentBrush";

    private static string RamBrushFor(double ram)
        => ram >= App.Settings.RamCritical ? "DangerBrush"
         : ram >= App.Settings.RamHigh
             ? "AmberBrush"
             : "CyanBrush";
}
