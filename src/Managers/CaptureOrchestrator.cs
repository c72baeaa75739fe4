/*
 * Carries no state or behavior beyond a parameterless constructor that does nothing.
 */
namespace ValbeRia.Managers;

public class CaptureOrchestrator
{
    public CaptureOrchestrator()
    {
    }
}
