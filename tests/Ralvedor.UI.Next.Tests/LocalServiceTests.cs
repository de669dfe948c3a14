using System.Diagnostics;
using System.IO;
using Ralvedor.Stubs.LocalService;
using Ralvedor.UI.Next.Services;

namespace Ralvedor.UI.Next.Tests;

public class LocalServiceTests
{
    private static readonly string MinerStandIn =
        Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "xmrig.exe" : "xmrig");

    private static (int Control, int Listen) ServicePorts()
    {
        var control = TestPorts.FreeUdp();
        var listen = TestPorts.FreeUdp();
        while (listen == control)
        {
            listen = TestPorts.FreeUdp();
        }
        return (control, listen);
    }

    private static async Task<bool> WaitUntil(Func<bool> condition, TimeSpan limit)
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
    public async Task MinerStartedThroughTheServiceReportsItsRateAndPausesAndStops()
    {
        var (control, listen) = ServicePorts();
        var apiPort = TestPorts.FreeTcp();
        var config = Path.Combine(Path.GetTempPath(), "ralvedor-config-" + Guid.NewGuid().ToString("N") + ".json");
        File.WriteAllText(config, "{\"pools\":[{\"url\":\"pool.test:3333\",\"user\":\"t\",\"pass\":\"ana\",\"rig-id\":\"PRJ-1\"}]}");
        using var service = LocalServiceStub.Start(control, MinerStandIn);
        var client = new ServiceIpcClient(control, listen);
        try
        {
            Assert.StartsWith("ok~iniciar", await client.SendAsync($"iniciar~{MinerStandIn}~{config}~{apiPort}"));
            Assert.True(MinerProcessProbe.IsRunning("xmrig"));

            HashrateMonitor.Start(apiPort);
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
            File.Delete(config);
        }
    }

    [Fact]
    public async Task CommandsFailWithASpanishMessageWhenRefusedOrUnanswered()
    {
        var (control, listen) = ServicePorts();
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
