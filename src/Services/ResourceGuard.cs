namespace Ralvedor.UI.Next.Services;

public sealed record ResourceGuardStatus(
    ResourceGuardState State,
    double CpuPercent,
    double RamPercent,
    string Detail,
    string LastAction,
    bool ProtectionEnabled);

public sealed class ResourceGuard
{
    private readonly AppSettings _settings;

    public ResourceGuard(AppSettings settings)
    {
        _settings = settings;
        Status = new ResourceGuardStatus(ResourceGuardState.Idle, 0, 0, "", "", settings.ResourceProtectionEnabled);
    }

    public event EventHandler<ResourceGuardStatus>? StatusChanged;

    public ResourceGuardStatus Status { get; private set; }

    public void Start() => throw new NotImplementedException();
    public void NotifyPausedByUser() => throw new NotImplementedException();
    public void NotifyResumedByUser() => throw new NotImplementedException();
    public void NotifyStoppedByUser() => throw new NotImplementedException();
    public void SetProtectionEnabled(bool enabled) => throw new NotImplementedException();
}
