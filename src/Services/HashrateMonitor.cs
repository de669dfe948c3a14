namespace Ralvedor.UI.Next.Services;

public static class HashrateMonitor
{
    public static event EventHandler? Updated;
    public static double? LastValue { get; private set; }
    public static string LastText { get; private set; } = "";
    public static string LastStatus { get; private set; } = "Sin datos";

    public static IReadOnlyList<double> GetSamples() => throw new NotImplementedException();

    public static void Reset() => throw new NotImplementedException();

    public static void Start(int apiPort) => throw new NotImplementedException();
}
