/*
 * Guard states that tell pauses from stops, and CPU or resource causes from user causes.
 */
namespace Ralvedor.UI.Next.Services;

public enum ResourceGuardState
{
    Idle,
    Monitoring,
    PausedByCpu,
    StoppedByResources,
    PausedByUser,
    StoppedByUser,
    Error
}
