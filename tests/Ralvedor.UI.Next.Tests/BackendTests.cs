using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Ralvedor.Stubs.Backend;
using Ralvedor.UI.Next.Services;

namespace Ralvedor.UI.Next.Tests;

public sealed class BackendTests : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ralvedor-" + Guid.NewGuid().ToString("N"));
    private readonly string _minerFile;
    private readonly BackendStub _stub;
    private readonly BackendClient _backend;

    public BackendTests()
    {
        Directory.CreateDirectory(_folder);
        var projects = Path.Combine(_folder, "projects.json");
        File.WriteAllText(projects, """[{"code":"AGUA-01","title":"Agua potable"}]""");
        // A unique name, so the runtime folder holds no earlier copy.
        _minerFile = Path.Combine(_folder, "miner-" + Guid.NewGuid().ToString("N") + ".bin");
        File.WriteAllBytes(_minerFile, RandomNumberGenerator.GetBytes(4096));
        var port = TestPorts.FreeTcp();
        _stub = BackendStub.Start(port, projects, _minerFile);
        // The form of the default BackendBaseUrl.
        _backend = new BackendClient("http://localhost:" + port);
        AppSession.SetProject(null);
    }

    public void Dispose()
    {
        _stub.Dispose();
        AppSession.SetProject(null);
        Directory.Delete(_folder, true);
        File.Delete(Path.Combine(MinerRuntimeManager.RuntimeDirectory, Path.GetFileName(_minerFile)));
        File.Delete(MinerRuntimeManager.ConfigPath);
    }

    [Fact]
    public async Task ProjectLookupFindsKnownCodesAndExplainsFailures()
    {
        Assert.Equal(new ProjectInfo("AGUA-01", "Agua potable"), await _backend.GetProjectAsync(" AGUA-01 "));

        var unknown = await Assert.ThrowsAsync<InvalidOperationException>(() => _backend.GetProjectAsync("NADA-9"));
        Assert.Equal("El proyecto «NADA-9» no existe.", unknown.Message);

        var offline = new BackendClient("http://127.0.0.1:" + TestPorts.FreeTcp());
        var failed = await Assert.ThrowsAsync<InvalidOperationException>(() => offline.GetProjectAsync("AGUA-01"));
        Assert.StartsWith("No se pudo conectar con el backend", failed.Message);

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => _backend.GetProjectAsync("AGUA-01", new CancellationToken(canceled: true)));
    }

    [Fact]
    public async Task PreparingTheMinerDownloadsVerifiesOnceAndWritesItsConfig()
    {
        var project = await _backend.GetProjectAsync("AGUA-01");
        var bootstrap = await _backend.GetMinerBootstrapAsync(project, "ana");

        var first = await MinerRuntimeManager.EnsureAsync(project, "ana", bootstrap);
        Assert.True(first.Downloaded);
        Assert.Equal(File.ReadAllBytes(_minerFile), File.ReadAllBytes(first.ExecutablePath));
        using (var config = JsonDocument.Parse(File.ReadAllText(MinerRuntimeManager.ConfigPath)))
        {
            var pool = config.RootElement.GetProperty("pools")[0];
            Assert.Equal(bootstrap.PoolUrl, pool.GetProperty("url").GetString());
            Assert.Equal(bootstrap.Token, pool.GetProperty("user").GetString());
            Assert.Equal("ana", pool.GetProperty("pass").GetString());
            Assert.Equal("AGUA-01", pool.GetProperty("rig-id").GetString());
        }

        var second = await MinerRuntimeManager.EnsureAsync(project, "ana", bootstrap);
        Assert.False(second.Downloaded);
        Assert.Equal(first.ExecutablePath, second.ExecutablePath);
    }

    [Fact]
    public async Task AMinerThatDoesNotMatchItsHashIsRefusedAndNotKept()
    {
        var project = await _backend.GetProjectAsync("AGUA-01");
        var bootstrap = await _backend.GetMinerBootstrapAsync(project, "ana") with { Sha256 = new string('0', 64) };

        var error = await Assert.ThrowsAsync<InvalidDataException>(() => MinerRuntimeManager.EnsureAsync(project, "ana", bootstrap));
        Assert.Contains("SHA-256", error.Message);
        Assert.Empty(Directory.EnumerateFiles(MinerRuntimeManager.RuntimeDirectory, bootstrap.FileName + "*"));
    }

    [Fact]
    public async Task StartingIsRefusedWithoutAProjectOrWithoutServicePorts()
    {
        var noProject = await MiningCoordinator.StartAsync(new AppSettings { ProjectCode = "  " }, _backend);
        Assert.False(noProject.Started);
        Assert.Equal("Elige antes un proyecto beneficiario.", noProject.Message);

        var settings = new AppSettings { ProjectCode = "AGUA-01", ServiceControlPort = 45000, ClientListenPort = 45000 };
        var noPorts = await MiningCoordinator.StartAsync(settings, _backend);
        Assert.False(noPorts.Started);
        Assert.StartsWith("Los puertos del servicio local no son válidos", noPorts.Message);
        Assert.Equal("Agua potable", AppSession.CurrentProject?.Title);
    }
}
