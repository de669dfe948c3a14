using System.Globalization;
using System.Net.Http;
using System.Text.Json;

namespace Ralvedor.UI.Next.Services;

/// <summary>
/// Lee cada pocos segundos la velocidad del minero en su API (/2/summary) y guarda la última
/// lectura, su texto, su estado y las muestras recientes.
/// </summary>
public static class HashrateMonitor
{
    private const string DefaultStatus = "Sin datos";
    private const int MaxSamples = 30;
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };
    private static readonly Queue<double> Samples = new();
    private static readonly object Gate = new();
    private static int _apiPort;
    private static int _started;

    public static event EventHandler? Updated;
    public static double? LastValue { get; private set; }
    public static string LastText { get; private set; } = "";
    public static string LastStatus { get; private set; } = DefaultStatus;

    public static IReadOnlyList<double> GetSamples()
    {
        lock (Gate)
        {
            return Samples.ToArray();
        }
    }

    public static void Reset()
    {
        lock (Gate)
        {
            Samples.Clear();
            Set(null, DefaultStatus);
        }
        Updated?.Invoke(null, EventArgs.Empty);
    }

    /// <summary>Starts the polling loop once; a later call only changes the port it reads.</summary>
    public static void Start(int apiPort)
    {
        Volatile.Write(ref _apiPort, apiPort);
        if (Interlocked.Exchange(ref _started, 1) == 0)
        {
            _ = Task.Run(PollLoopAsync);
        }
    }

    private static async Task PollLoopAsync()
    {
        while (true)
        {
            await PollAsync().ConfigureAwait(false);
            Updated?.Invoke(null, EventArgs.Empty);
            await Task.Delay(PollInterval).ConfigureAwait(false);
        }
    }

    private static async Task PollAsync()
    {
        try
        {
            var json = await Http.GetStringAsync($"http://127.0.0.1:{Volatile.Read(ref _apiPort)}/2/summary").ConfigureAwait(false);
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            // The first measured window: 10 s, then 60 s, then 15 min.
            double? value = null;
            if (root.TryGetProperty("hashrate", out var hashrate) && hashrate.TryGetProperty("total", out var total)
                && total.ValueKind == JsonValueKind.Array)
            {
                value = total.EnumerateArray().Where(item => item.ValueKind == JsonValueKind.Number)
                    .Select(item => (double?)item.GetDouble()).FirstOrDefault();
            }
            var paused = root.TryGetProperty("paused", out var flag) && flag.ValueKind == JsonValueKind.True;
            lock (Gate)
            {
                Set(value, paused ? "En pausa" : value is null ? "Midiendo velocidad" : "Minando");
                if (value is { } sample)
                {
                    Samples.Enqueue(sample);
                    if (Samples.Count > MaxSamples)
                    {
                        Samples.Dequeue();
                    }
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidOperationException)
        {
            lock (Gate)
            {
                Set(null, "Sin conexión con el minero");
            }
        }
    }

    private static void Set(double? value, string status)
    {
        LastValue = value;
        LastText = value is { } rate ? Format(rate) : "";
        LastStatus = status;
        AppSession.LastHashrate = LastText;
    }

    private static string Format(double rate) => rate switch
    {
        >= 1_000_000 => (rate / 1_000_000).ToString("0.0", CultureInfo.InvariantCulture) + " MH/s",
        >= 1_000 => (rate / 1_000).ToString("0.0", CultureInfo.InvariantCulture) + " kH/s",
        _ => rate.ToString("0.0", CultureInfo.InvariantCulture) + " H/s"
    };
}
