/*
 * Records one configuration snapshot per known AI tool, using the first of its install candidates
 * that exists as a directory after environment expansion. options is only checked for null, and
 * cancellation is checked before each tool.
 */
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services;

public sealed class FileActivityTraysrService : IFileActivityTraysrService
{
    public Task<IReadOnlyList<FileActivitySnapshot>> CollectAsync(
        TraysrScanOptions options,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);

        var activities = new List<FileActivitySnapshot>();

        foreach (var tool in TraysrSupport.KnownAiTools)
        {
            cancellationToken.ThrowIfCancellationRequested();

            foreach (var candidate in tool.InstallCandidates)
            {
                var expanded = TraysrSupport.ExpandPath(new TraysrSupport.PathExpansionRequest
                {
                    Value = candidate
                });

                // Only directories count; a candidate that names a file, or doesn't exist, is
                // skipped.
                if (!Directory.Exists(expanded))
                {
                    continue;
                }

                var activity = new FileActivitySnapshot
                {
                    ToolName = tool.Name,
                    ActivityType = "Configuration observed",
                    Path = expanded,
                    ObservedAtUtc = DateTimeOffset.UtcNow,
                    Source = "InstallPath"
                };

                activities.Add(activity);
                // Stops at the first existing directory, so each tool contributes at most one
                // snapshot.
                break;
            }
        }

        return Task.FromResult<IReadOnlyList<FileActivitySnapshot>>(activities);
    }
}
