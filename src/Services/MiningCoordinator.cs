namespace Ralvedor.UI.Next.Services;

public sealed record MiningStartResult(bool Started, string Message);

public static class MiningCoordinator
{
    public static Task<MiningStartResult> StartAsync() => StartAsync(App.Settings, App.Backend);

    /// <summary>
    /// Project, token and miner from the backend, then "iniciar" to the local service. Errors from
    /// the backend, the download or the service propagate to the caller.
    /// </summary>
    internal static async Task<MiningStartResult> StartAsync(AppSettings settings, BackendClient backend)
    {
        var project = AppSession.CurrentProject;
        if (project is null)
        {
            var code = (settings.ProjectCode ?? "").Trim();
            if (code.Length == 0)
            {
                return new MiningStartResult(false, "Elige antes un proyecto beneficiario.");
            }
            project = await backend.GetProjectAsync(code);
            AppSession.SetProject(project);
        }

        var config = LegacyRuntimeConfig.Load(settings);
        if (!config.HasServicePorts)
        {
            return new MiningStartResult(false,
                $"Los puertos del servicio local no son válidos (control {config.ServiceControlPort}, escucha {config.ClientListenPort}): deben estar entre 1 y 65535 y ser distintos.");
        }

        var bootstrap = await backend.GetMinerBootstrapAsync(project, settings.Nickname);
        var runtime = await MinerRuntimeManager.EnsureAsync(project, settings.Nickname, bootstrap);
        await new ServiceIpcClient(config.ServiceControlPort, config.ClientListenPort)
            .SendAsync($"iniciar~{runtime.ExecutablePath}~{MinerRuntimeManager.ConfigPath}~{config.MinerApiPort}");
        return new MiningStartResult(true, "Minando para «" + project.Title + "».");
    }
}
