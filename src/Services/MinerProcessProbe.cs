using System.Diagnostics;

namespace Ralvedor.UI.Next.Services;

/// <summary>Comprueba si hay un proceso del minero con ese nombre en este equipo.</summary>
public static class MinerProcessProbe
{
    public static bool IsRunning(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return false;
        }
        var processes = Process.GetProcessesByName(name);
        foreach (var process in processes)
        {
            process.Dispose();
        }
        return processes.Length > 0;
    }
}
