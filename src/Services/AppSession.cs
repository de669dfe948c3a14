namespace Ralvedor.UI.Next.Services;

/// <summary>
/// Estado compartido de la sesión: proyecto validado, última velocidad, mensaje de la
/// minería automática y resultado de la última comprobación del entorno.
/// </summary>
public static class AppSession
{
    private static string _startupMiningMessage = "";

    public static event EventHandler? ProjectChanged;
    public static event EventHandler? StartupMiningChanged;

    public static ProjectInfo? CurrentProject { get; private set; }
    public static string LastHashrate { get; set; } = "";
    public static bool BackendOk { get; private set; }
    public static bool ServiceRunning { get; private set; }
    public static string EnvironmentSummary { get; private set; } = "";

    public static string StartupMiningMessage
    {
        get => _startupMiningMessage;
        set
        {
            _startupMiningMessage = value;
            StartupMiningChanged?.Invoke(null, EventArgs.Empty);
        }
    }

    public static void SetProject(ProjectInfo? project)
    {
        CurrentProject = project;
        ProjectChanged?.Invoke(null, EventArgs.Empty);
    }

    public static void SetEnvironment(bool backendOk, bool serviceRunning, string summary)
    {
        BackendOk = backendOk;
        ServiceRunning = serviceRunning;
        EnvironmentSummary = summary;
    }
}
