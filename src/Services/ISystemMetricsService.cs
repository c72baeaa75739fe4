/*
 * Declares reading a snapshot of the current system metrics.
 */
namespace ValbeRia.Services;

public interface ISystemMetricsService
{
    SystemMetrics GetCurrent();
}
