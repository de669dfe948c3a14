using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Ralvedor.UI.Next.Services;

public sealed record ResourceGuardStatus(
    ResourceGuardState State,
    double CpuPercent,
    double RamPercent,
    string Detail,
    string LastAction,
    bool ProtectionEnabled);

/// <summary>
/// Lee CPU y RAM cada segundo. Si otras apps usan demasiada CPU o RAM de forma sostenida,
/// pausa el minero y lo reanuda al liberarse; ante un uso crítico lo detiene.
/// </summary>
public sealed class ResourceGuard
{
    private readonly AppSettings _settings;
    private const string ProtectionOffDetail = "Protección desactivada: se leen CPU y RAM sin actuar.";

    private DateTime? _cpuHighSince;
    private DateTime? _ramHighSince;
    private DateTime? _cpuCriticalSince;
    private long _lastIdle;
    private long _lastBusy;
    private TimeSpan _lastMinerCpu;
    private DateTime _lastReadingUtc;

    public ResourceGuard(AppSettings settings)
    {
        _settings = settings;
        Status = new ResourceGuardStatus(ResourceGuardState.Idle, 0, 0, "", "", settings.ResourceProtectionEnabled);
    }

    /// <summary>Raised off the UI thread after each reading.</summary>
    public event EventHandler<ResourceGuardStatus>? StatusChanged;

    public ResourceGuardStatus Status { get; private set; }

    public void Start()
    {
        _ = Task.Run(async () =>
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
            while (await timer.WaitForNextTickAsync().ConfigureAwait(false))
            {
                await ReadAndEvaluateAsync().ConfigureAwait(false);
            }
        });
    }

    public void NotifyPausedByUser() => SetUserState(ResourceGuardState.PausedByUser, "Pausa del usuario");

    public void NotifyResumedByUser() => SetUserState(ResourceGuardState.Monitoring, "Reanudación del usuario");

    public void NotifyStoppedByUser() => SetUserState(ResourceGuardState.StoppedByUser, "Parada del usuario");

    public void SetProtectionEnabled(bool enabled)
    {
        _settings.ResourceProtectionEnabled = enabled;
        App.SaveSettings();
        var status = Status;
        Publish(enabled ? status.State : ResourceGuardState.Idle, status.CpuPercent, status.RamPercent,
            enabled ? "Protección activada." : ProtectionOffDetail, status.LastAction);
    }

    /// <summary>
    /// Applies the rules to one reading: CPU of apps other than the miner, RAM in use, and whether
    /// the miner runs, taken at <paramref name="now"/>.
    /// </summary>
    internal async Task EvaluateAsync(double cpuPercent, double ramPercent, bool minerRunning, DateTime now)
    {
        var s = _settings;
        var status = Status;
        _cpuHighSince = cpuPercent >= s.CpuHigh ? _cpuHighSince ?? now : null;
        _ramHighSince = ramPercent >= s.RamHigh ? _ramHighSince ?? now : null;
        _cpuCriticalSince = cpuPercent >= s.CpuCritical ? _cpuCriticalSince ?? now : null;

        (string Command, ResourceGuardState State, string Action) step;
        if (!s.ResourceProtectionEnabled)
        {
            Publish(ResourceGuardState.Idle, cpuPercent, ramPercent, ProtectionOffDetail, status.LastAction);
            return;
        }
        // The user's own pause and the stops wait for a person: a stopped miner that runs again
        // is watched anew.
        if (status.State == ResourceGuardState.PausedByUser ||
            (status.State is ResourceGuardState.StoppedByUser or ResourceGuardState.StoppedByResources && !minerRunning))
        {
            Publish(status.State, cpuPercent, ramPercent, status.Detail, status.LastAction);
            return;
        }
        if (!minerRunning)
        {
            Publish(ResourceGuardState.Idle, cpuPercent, ramPercent, "El minero no está en ejecución.", status.LastAction);
            return;
        }

        if (Held(_cpuCriticalSince, s.CpuCriticalSeconds, now))
        {
            step = ("eliminar~~~", ResourceGuardState.StoppedByResources, "Detenido por CPU crítica");
        }
        else if (ramPercent >= s.RamCritical)
        {
            step = ("eliminar~~~", ResourceGuardState.StoppedByResources, "Detenido por RAM crítica");
        }
        else if (status.State == ResourceGuardState.PausedByCpu)
        {
            if (cpuPercent > s.CpuLow || ramPercent > s.RamLow)
            {
                Publish(status.State, cpuPercent, ramPercent,
                    $"En pausa hasta que la CPU de otras apps baje a {s.CpuLow:0} % y la RAM a {s.RamLow:0} %.",
                    status.LastAction);
                return;
            }
            step = ("resume~~~", ResourceGuardState.Monitoring, "Reanudado: recursos libres");
        }
        else if (Held(_cpuHighSince, s.CpuHighSeconds, now))
        {
            step = ("pause~~~", ResourceGuardState.PausedByCpu, "Pausa por CPU alta");
        }
        else if (Held(_ramHighSince, s.RamHighSeconds, now))
        {
            step = ("pause~~~", ResourceGuardState.PausedByCpu, "Pausa por RAM alta");
        }
        else
        {
            Publish(ResourceGuardState.Monitoring, cpuPercent, ramPercent,
                $"CPU de otras apps {cpuPercent:0.0} % · RAM {ramPercent:0.0} %.", status.LastAction);
            return;
        }

        try
        {
            var config = LegacyRuntimeConfig.Load(s);
            await new ServiceIpcClient(config.ServiceControlPort, config.ClientListenPort)
                .SendAsync(step.Command).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Publish(ResourceGuardState.Error, cpuPercent, ramPercent, ex.Message, status.LastAction);
            return;
        }
        Publish(step.State, cpuPercent, ramPercent, step.Action + ".", step.Action);
    }

    private async Task ReadAndEvaluateAsync()
    {
        double cpu, ram;
        bool minerRunning;
        try
        {
            (cpu, ram, minerRunning) = ReadMachine();
        }
        catch (Exception ex)
        {
            Publish(ResourceGuardState.Error, Status.CpuPercent, Status.RamPercent,
                "No se pudo leer CPU y RAM: " + ex.Message, Status.LastAction);
            return;
        }
        await EvaluateAsync(cpu, ram, minerRunning, DateTime.UtcNow).ConfigureAwait(false);
    }

    /// <summary>CPU used by apps other than the miner since the last reading, and RAM in use.</summary>
    private (double Cpu, double Ram, bool MinerRunning) ReadMachine()
    {
        if (!GetSystemTimes(out var idle, out var kernel, out var user))
        {
            throw new InvalidOperationException("GetSystemTimes falló (" + Marshal.GetLastWin32Error() + ").");
        }
        var memory = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        if (!GlobalMemoryStatusEx(ref memory))
        {
            throw new InvalidOperationException("GlobalMemoryStatusEx falló (" + Marshal.GetLastWin32Error() + ").");
        }
        var ram = memory.TotalPhys == 0 ? 0 : 100d * (memory.TotalPhys - memory.AvailPhys) / memory.TotalPhys;

        var minerCpu = TimeSpan.Zero;
        var processes = Process.GetProcessesByName(_settings.MinerName);
        foreach (var process in processes)
        {
            try
            {
                minerCpu += process.TotalProcessorTime;
            }
            catch
            {
                // The process ended while it was read.
            }
            process.Dispose();
        }

        // Kernel time includes idle time.
        var busy = kernel + user - idle;
        var now = DateTime.UtcNow;
        var cpu = 0d;
        if (_lastReadingUtc != default)
        {
            var total = busy - _lastBusy + (idle - _lastIdle);
            var machine = total <= 0 ? 0 : 100d * (busy - _lastBusy) / total;
            var wall = (now - _lastReadingUtc).TotalMilliseconds * Environment.ProcessorCount;
            var miner = wall <= 0 || minerCpu < _lastMinerCpu ? 0 : 100d * (minerCpu - _lastMinerCpu).TotalMilliseconds / wall;
            cpu = Math.Max(0, machine - miner);
        }
        _lastIdle = idle;
        _lastBusy = busy;
        _lastMinerCpu = minerCpu;
        _lastReadingUtc = now;
        return (cpu, ram, processes.Length > 0);
    }

    private void SetUserState(ResourceGuardState state, string action)
    {
        var status = Status;
        Publish(state, status.CpuPercent, status.RamPercent, action + ".", action);
    }

    private static bool Held(DateTime? since, int seconds, DateTime now)
        => since is not null && (now - since.Value).TotalSeconds >= seconds;

    private void Publish(ResourceGuardState state, double cpu, double ram, string detail, string lastAction)
    {
        Status = new ResourceGuardStatus(state, cpu, ram, detail, lastAction, _settings.ResourceProtectionEnabled);
        StatusChanged?.Invoke(this, Status);
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);

    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public ulong TotalPhys;
        public ulong AvailPhys;
        public ulong TotalPageFile;
        public ulong AvailPageFile;
        public ulong TotalVirtual;
        public ulong AvailVirtual;
        public ulong AvailExtendedVirtual;
    }
}
