using System.Diagnostics;
using System.IO;
using Ralvedor.Stubs.Backend;
using Ralvedor.Stubs.LocalService;
using Ralvedor.UI.Next.Services;

namespace Ralvedor.UI.Next.Tests;

public class LocalServiceTests
{
    internal static readonly string MinerStandIn =
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "xmrig.exe" : "xmrig");

    internal static async Task<bool> WaitUntil(Func<bool> condition, TimeSpan limit)
    {
        var clock = Stopwatch.StartNew();
        while (!condition())
        {
            if (clock.Elapsed > limit)
            {
                return false;
            }
            await Task.Delay(250);
        }
        return true;
    }

    [Fact]
    public async Task MiningStartedThroughBackendAndServiceReportsItsRateAndPausesAndStops()
    {
        var (control, listen) = TestPorts.ServicePorts();
        var folder = Path.Combine(Path.GetTempPath(), "ralvedor-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        var projects = Path.Combine(folder, "projects.json");
        File.WriteAllText(projects, """[{"code":"AGUA-01","title":"Agua potable"}]""");
        var minerFile = Path.Combine(folder, "miner-" + Guid.NewGuid().ToString("N") + ".exe");
        File.WriteAllBytes(minerFile, [1, 2, 3]);
        var settings = new AppSettings
        {
            ProjectCode = "AGUA-01", Nickname = "ana",
            ServiceControlPort = control, ClientListenPort = listen, MinerApiPort = TestPorts.FreeTcp()
        };
        using var backend = BackendStub.Start(TestPorts.FreeTcp(), projects, minerFile);
        using var service = LocalServiceStub.Start(control, MinerStandIn);
        var client = new ServiceIpcClient(control, listen);
        AppSession.SetProject(null);
        try
        {
            var started = await MiningCoordinator.StartAsync(settings, new BackendClient(backend.BaseUrl));
            Assert.True(started.Started, started.Message);
            Assert.Equal("Agua potable", AppSession.CurrentProject?.Title);
            Assert.True(MinerProcessProbe.IsRunning("xmrig"));

            HashrateMonitor.Start(settings.MinerApiPort);
            Assert.True(await WaitUntil(() => HashrateMonitor.LastValue > 0, TimeSpan.FromSeconds(25)), HashrateMonitor.LastStatus);
            Assert.EndsWith("H/s", HashrateMonitor.LastText);

            await client.SendAsync("pause~~~");
            Assert.True(await WaitUntil(() => HashrateMonitor.LastStatus == "En pausa", TimeSpan.FromSeconds(10)));

            await client.SendAsync("eliminar~~~");
            Assert.False(MinerProcessProbe.IsRunning("xmrig"));
        }
        finally
        {
            HashrateMonitor.Reset();
            AppSession.SetProject(null);
            Directory.Delete(folder, true);
            File.Delete(Path.Combine(MinerRuntimeManager.RuntimeDirectory, Path.GetFileName(minerFile)));
            File.Delete(MinerRuntimeManager.ConfigPath);
        }
    }

    [Fact]
    public async Task CommandsFailWithASpanishMessageWhenRefusedOrUnanswered()
    {
        var (control, listen) = TestPorts.ServicePorts();
        var client = new ServiceIpcClient(control, listen);
        Assert.False(ServiceStatusReader.Read(control).IsRunning);
        var unanswered = await Assert.ThrowsAsync<TimeoutException>(() => client.SendAsync("pause~~~"));
        Assert.StartsWith("El servicio local no respondió", unanswered.Message);

        using var service = LocalServiceStub.Start(control, MinerStandIn);
        Assert.True(ServiceStatusReader.Read(control).IsRunning);
        var missing = Path.Combine(Path.GetTempPath(), "no-such-miner-" + Guid.NewGuid().ToString("N"));
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => client.SendAsync($"iniciar~{missing}~config.json~{TestPorts.FreeTcp()}"));
        Assert.Equal("El servicio local rechazó la orden: No existe el archivo del minero: " + missing, refused.Message);
        Assert.False(MinerProcessProbe.IsRunning("xmrig"));
    }

    [Fact]
    public void RuntimeConfigChecksTheServicePortsAndFindsTheMinerFile()
    {
        Assert.True(LegacyRuntimeConfig.Load(new AppSettings()).HasServicePorts);
        Assert.False(LegacyRuntimeConfig.Load(new AppSettings { ServiceControlPort = 45871, ClientListenPort = 45871 }).HasServicePorts);
        Assert.False(LegacyRuntimeConfig.Load(new AppSettings { ClientListenPort = 70000 }).HasServicePorts);

        var settings = new AppSettings { MinerName = "miner-" + Guid.NewGuid().ToString("N") };
        Assert.Equal("", LegacyRuntimeConfig.Load(settings).MinerExecutablePath);
        // The outermost folder this test creates, removed at the end.
        var created = MinerRuntimeManager.RuntimeDirectory;
        while (!Directory.Exists(Path.GetDirectoryName(created)))
        {
            created = Path.GetDirectoryName(created)!;
        }
        var createdFolder = !Directory.Exists(created);
        var file = Path.Combine(MinerRuntimeManager.RuntimeDirectory, settings.MinerName + ".exe");
        Directory.CreateDirectory(MinerRuntimeManager.RuntimeDirectory);
        File.WriteAllText(file, "");
        try
        {
            Assert.Equal(file, LegacyRuntimeConfig.Load(settings).MinerExecutablePath);
        }
        finally
        {
            File.Delete(file);
            if (createdFolder)
            {
                Directory.Delete(created, recursive: true);
            }
        }
    }
}
