using System.IO;
using System.Net.Http;
using System.Text.Json;
using Ralvedor.Stubs.LocalService;
using Ralvedor.UI.Next.Services;

namespace Ralvedor.UI.Next.Tests;

/// <summary>The guard's rules, fed their own readings, against the local service and miner stand-ins.</summary>
public sealed class ResourceGuardTests : IDisposable
{
    private static readonly DateTime T0 = new(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
    private static readonly HttpClient Http = new();
    private readonly AppSettings _settings;
    private readonly LocalServiceStub _service;
    private readonly ServiceIpcClient _client;
    private readonly ResourceGuard _guard;

    public ResourceGuardTests()
    {
        var (control, listen) = TestPorts.ServicePorts();
        _settings = new AppSettings { ServiceControlPort = control, ClientListenPort = listen, MinerApiPort = TestPorts.FreeTcp() };
        _service = LocalServiceStub.Start(control, LocalServiceTests.MinerStandIn);
        _client = new ServiceIpcClient(control, listen);
        _guard = new ResourceGuard(_settings);
    }

    private static string ConfigFile => Path.Combine(AppContext.BaseDirectory, "guard-config.json");

    public void Dispose()
    {
        _service.Dispose();
        File.Delete(ConfigFile);
    }

    private async Task StartMinerAsync()
    {
        var config = ConfigFile;
        File.WriteAllText(config, "{\"pools\":[{\"url\":\"pool.test:3333\"}]}");
        await _client.SendAsync($"iniciar~{config}~{config}~{_settings.MinerApiPort}");
        Assert.True(await LocalServiceTests.WaitUntil(() => MinerPaused() is not null, TimeSpan.FromSeconds(10)));
    }

    /// <summary>The miner's own report, or null when its API does not answer.</summary>
    private bool? MinerPaused()
    {
        try
        {
            var json = Http.GetStringAsync($"http://127.0.0.1:{_settings.MinerApiPort}/2/summary").GetAwaiter().GetResult();
            return JsonDocument.Parse(json).RootElement.GetProperty("paused").GetBoolean();
        }
        catch (HttpRequestException)
        {
            return null;
        }
    }

    private Task Reading(double cpu, double ram, int second, bool minerRunning = true)
        => _guard.EvaluateAsync(cpu, ram, minerRunning, T0.AddSeconds(second));

    [Fact]
    public async Task SustainedHighCpuPausesTheMinerAndRecoveryResumesItWhileAShortSpikeDoesNothing()
    {
        await StartMinerAsync();
        await Reading(80, 50, 0);
        await Reading(80, 50, 5);
        await Reading(20, 50, 6);
        Assert.Equal(ResourceGuardState.Monitoring, _guard.Status.State);
        Assert.False(MinerPaused());

        await Reading(75, 50, 7);
        await Reading(75, 50, 17);
        Assert.Equal(ResourceGuardState.PausedByCpu, _guard.Status.State);
        Assert.Equal("Pausa por CPU alta", _guard.Status.LastAction);
        Assert.True(MinerPaused());

        await Reading(50, 50, 18);
        Assert.Equal(ResourceGuardState.PausedByCpu, _guard.Status.State);
        await Reading(30, 50, 19);
        Assert.Equal(ResourceGuardState.Monitoring, _guard.Status.State);
        Assert.False(MinerPaused());
    }

    [Fact]
    public async Task CriticalRamStopsTheMinerAtOnceAndNothingRestartsIt()
    {
        await StartMinerAsync();
        await Reading(10, 96, 0);
        Assert.Equal(ResourceGuardState.StoppedByResources, _guard.Status.State);
        Assert.False(MinerProcessProbe.IsRunning("xmrig"));

        await Reading(10, 20, 1, minerRunning: false);
        Assert.Equal(ResourceGuardState.StoppedByResources, _guard.Status.State);
        await Reading(10, 20, 2, minerRunning: true);
        Assert.Equal(ResourceGuardState.Monitoring, _guard.Status.State);
    }

    [Fact]
    public async Task TheUsersPauseIsLeftAloneAndProtectionOffTakesNoAction()
    {
        await StartMinerAsync();
        await _client.SendAsync("pause~~~");
        _guard.NotifyPausedByUser();
        await Reading(10, 10, 0);
        await Reading(95, 99, 60);
        Assert.Equal(ResourceGuardState.PausedByUser, _guard.Status.State);
        Assert.True(MinerPaused());

        await _client.SendAsync("resume~~~");
        _guard.NotifyResumedByUser();
        _settings.ResourceProtectionEnabled = false;
        await Reading(95, 99, 61);
        await Reading(95, 99, 120);
        Assert.Equal(ResourceGuardState.Idle, _guard.Status.State);
        Assert.Equal(99, _guard.Status.RamPercent);
        Assert.False(MinerPaused());
    }

    [Fact]
    public async Task AFailedCommandLeavesTheGuardInErrorWithTheReason()
    {
        _service.Dispose();
        await Reading(10, 96, 0);
        Assert.Equal(ResourceGuardState.Error, _guard.Status.State);
        Assert.StartsWith("El servicio local no respondió", _guard.Status.Detail);
    }
}
