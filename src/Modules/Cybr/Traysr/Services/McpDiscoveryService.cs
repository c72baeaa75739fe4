/*
 * Finds MCP server definitions in JSON config files on the local machine and turns each one into a
 * rated detection result. DiscoverAsync walks the fixed candidate list from TraysrSupport and
 * expands each entry. It then resolves the entry to one existing file, or, when it holds "**", to
 * every .json file below the part before the wildcard whose name contains "mcp". Each file that
 * TraysrSupport returns as JSON goes to ParseConfig, which yields one result per entry under a
 * top-level "servers" object (VS Code's format) or "mcpServers" object (Cursor's and Claude's).
 * Risk is scored by counting indicator messages, so permissions must be read before ApplyRisk
 * runs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using ValbeRia.Modules.Cybr.Traysr.Models;

namespace ValbeRia.Modules.Cybr.Traysr.Services
{
    /// <summary>
    /// Discovers likely MCP config definitions from static local paths.
    /// </summary>
    public sealed class McpDiscoveryService : IMcpDiscoveryService
    {
        /// <summary>
        /// Matched as a case-insensitive substring of the file name only, so mcp.json and
        /// my-MCP-servers.json both pass, while a folder named mcp does not make its files match.
        /// </summary>
        private const string McpMarker = "mcp";

        /// <summary>
        /// All work runs synchronously on the calling thread, and the method returns an already
        /// completed task. Cancellation is checked once per candidate and once per resolved path,
        /// so a long recursive directory walk is only interrupted between files. Exceptions thrown
        /// during file enumeration are not caught here and pass to the caller.
        /// </summary>
        public Task<IReadOnlyList<McpServerDetectionResult>> DiscoverAsync(CancellationToken cancellationToken = default)
        {
            var results = new List<McpServerDetectionResult>();

            foreach (var candidate in TraysrSupport.McpConfigCandidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var expanded = TraysrSupport.ExpandPath(new TraysrSupport.PathExpansionRequest { Value = candidate });
                var resolutionRequest = new CandidatePathResolutionRequest
                {
                    Candidate = candidate,
                    Expanded = expanded
                };
                foreach (var expandedPath in ResolveCandidatePaths(resolutionRequest))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A null document means the file could not be used as JSON, and it is skipped
                    // without recording an error.
                    using var doc = TraysrSupport.TryReadJson(new TraysrSupport.JsonPathRequest { Path = expandedPath });
                    if (doc is null)
                    {
                        continue;
                    }

                    // AddRange enumerates the lazy ParseConfig sequence at once, while the
                    // document is still in hand.
                    results.AddRange(ParseConfig(expandedPath, doc));
                }
            }

            return Task.FromResult<IReadOnlyList<McpServerDetectionResult>>(results);
        }

        /// <summary>
        /// Chooses the strategy from the expanded path alone: no "**" means one exact file,
        /// otherwise a recursive search.
        /// </summary>
        private static IEnumerable<string> ResolveCandidatePaths(CandidatePathResolutionRequest request)
        {
            return IsSingleFileCandidate(request.Expanded)
                ? ResolveSingleFilePaths(request)
                : ResolveWildcardPaths(request);
        }

        /// <summary>
        /// Yields zero or one path, so a missing file simply contributes nothing.
        /// </summary>
        private static IEnumerable<string> ResolveSingleFilePaths(CandidatePathResolutionRequest request)
        {
            var resolved = ResolveSingleFileCandidatePath(request);
            if (!string.IsNullOrWhiteSpace(resolved))
            {
                yield return resolved;
            }
        }

        private static IEnumerable<string> ResolveWildcardPaths(CandidatePathResolutionRequest request)
        {
            var root = TryResolveWildcardRoot(request);
            if (string.IsNullOrWhiteSpace(root))
            {
                yield break;
            }

            // A root that does not exist yields nothing, so EnumerateFiles is never called on it.
            if (!Directory.Exists(root))
            {
                yield break;
            }

            // Only the text before "**" is used; whatever follows the wildcard is ignored. The
            // search always takes every *.json file under the root and then filters by name, so
            // C:\cfg\**\settings.json searches C:\cfg for any JSON file with mcp in its name.
            foreach (var file in Directory.EnumerateFiles(root, "*.json", SearchOption.AllDirectories))
            {
                if (!IsMcpFile(file))
                {
                    continue;
                }

                yield return file;
            }
        }

        /// <summary>
        /// Expects the shape { "servers": { "&lt;name&gt;": { ... } } }, or the same under
        /// "mcpServers". Any other root kind, a missing key, or a value that is not an object
        /// yields no results rather than failing.
        /// </summary>
        private static IEnumerable<McpServerDetectionResult> ParseConfig(string path, JsonDocument document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                yield break;
            }

            if (!root.TryGetProperty("servers", out var servers) && !root.TryGetProperty("mcpServers", out servers))
            {
                yield break;
            }

            if (servers.ValueKind != JsonValueKind.Object)
            {
                yield break;
            }

            foreach (var server in servers.EnumerateObject())
            {
                var serverNode = server.Value;
                // Missing properties come back null and fall to the defaults below: transport
                // becomes stdio and the command becomes an empty string.
                var transport = TryReadString(serverNode, "transport");
                var command = TryReadString(serverNode, "command");
                var enabled = TryReadString(serverNode, "enabled");
                var hasShellAccess = ReadShellAccess(serverNode);

                // Enabled is false only when its text equals false ignoring case. So both JSON
                // false (rendered as False) and the string "false" disable a server, while a
                // missing or null value leaves it enabled. IsSigned is set purely from whether a
                // command is present.
                var result = new McpServerDetectionResult
                {
                    Name = server.Name,
                    ConfigurationPath = path,
                    TransportType = transport ?? "stdio",
                    ExecutablePath = command ?? string.Empty,
                    HasShellAccess = hasShellAccess,
                    IsEnabled = !string.Equals(enabled, "false", StringComparison.OrdinalIgnoreCase),
                    IsSigned = !string.IsNullOrWhiteSpace(command)
                };

                // Permissions must be filled before ApplyRisk, because the broad-permission check
                // reads result.Permissions.
                ReadPermissions(serverNode, result.Permissions);
                ApplyRisk(result);

                yield return result;
            }
        }

        private static string? TryReadString(JsonElement node, string property)
        {
            if (!node.TryGetProperty(property, out var value))
            {
                return null;
            }

            // Non-string values come back as their JSON text: a number 1 becomes "1" and JSON
            // false becomes "False". A JSON null yields an empty string, not null.
            return value.ValueKind == JsonValueKind.String ? value.GetString() : value.ToString();
        }

        /// <summary>
        /// Only the array form of permissions can signal shell access; an object form always
        /// returns false here. Each item is tested by substring, so "shell", "exec" or
        /// "executeCommand" all count, and the first match ends the scan.
        /// </summary>
        private static bool ReadShellAccess(JsonElement node)
        {
            if (!node.TryGetProperty("permissions", out var permissions))
            {
                return false;
            }

            if (permissions.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in permissions.EnumerateArray())
                {
                    var text = item.ToString();
                    if (text.Contains("shell", StringComparison.OrdinalIgnoreCase)
                        || text.Contains("exec", StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts either shape: array items are added as their text, and object members as
        /// name:value pairs. Exactly one of the two appenders acts, depending on the value kind.
        /// </summary>
        private static void ReadPermissions(JsonElement node, List<string> target)
        {
            if (!node.TryGetProperty("permissions", out var permissions))
            {
                return;
            }

            AppendArrayPermissions(permissions, target);
            AppendObjectPermissions(permissions, target);
        }

        /// <summary>
        /// Up to four indicators can be added, and the level is their count. A server with shell
        /// access and an empty command gets two and is rated High; three or four give Critical. A
        /// disabled server counts the disabled state as one indicator.
        /// </summary>
        private static void ApplyRisk(McpServerDetectionResult result)
        {
            AddRiskIndicator(result, result.HasShellAccess, "Server allows shell or exec capability.");
            AddRiskIndicator(result, HasBroadPermissions(result), "Server requests broad permissions.");
            AddRiskIndicator(result, string.IsNullOrWhiteSpace(result.ExecutablePath), "Server command is empty.");
            AddRiskIndicator(result, !result.IsEnabled, "Server is disabled in config.");

            result.RiskLevel = result.RiskIndicators.Count switch
            {
                0 => TraysrRiskLevel.Low,
                1 => TraysrRiskLevel.Medium,
                2 => TraysrRiskLevel.High,
                _ => TraysrRiskLevel.Critical
            };
        }

        private static bool IsSingleFileCandidate(string expanded)
        {
            return !expanded.Contains("**", StringComparison.Ordinal);
        }

        private static string? ResolveSingleFilePath(string expanded)
        {
            return File.Exists(expanded) ? expanded : null;
        }

        private static string? ResolveSingleFileCandidatePath(CandidatePathResolutionRequest request)
        {
            return ResolveSingleFilePath(request.Expanded);
        }

        /// <summary>
        /// Splits on "**", drops empty pieces, and trims trailing separators from the first piece,
        /// so C:\cfg\**\x.json gives C:\cfg. If the path begins with "**", the first non-empty
        /// piece is the text after it.
        /// </summary>
        private static string? TryResolveWildcardRoot(CandidatePathResolutionRequest request)
        {
            var tokens = request.Expanded.Split("**", StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
            {
                return null;
            }

            return tokens[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }

        private static bool IsMcpFile(string file)
        {
            return Path.GetFileName(file).Contains(McpMarker, StringComparison.OrdinalIgnoreCase);
        }

        private static void AppendArrayPermissions(JsonElement permissions, List<string> target)
        {
            if (permissions.ValueKind != JsonValueKind.Array)
            {
                return;
            }

            foreach (var item in permissions.EnumerateArray())
            {
                var text = item.ToString();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    target.Add(text);
                }
            }
        }

        /// <summary>
        /// Each member becomes name:value using the JSON text of the value: {"fs": "all"} adds
        /// fs:all and {"net": true} adds net:True.
        /// </summary>
        private static void AppendObjectPermissions(JsonElement permissions, List<string> target)
        {
            if (permissions.ValueKind != JsonValueKind.Object)
            {
                return;
            }

            foreach (var item in permissions.EnumerateObject())
            {
                target.Add($"{item.Name}:{item.Value}");
            }
        }

        private static bool HasBroadPermissions(McpServerDetectionResult result)
        {
            return result.Permissions.Any(HasAllPermission);
        }

        /// <summary>
        /// A case-insensitive substring test, so fs:all counts as broad, as does any entry whose
        /// text merely contains those three letters.
        /// </summary>
        private static bool HasAllPermission(string permission)
        {
            return permission.Contains("all", StringComparison.OrdinalIgnoreCase);
        }

        private static void AddRiskIndicator(McpServerDetectionResult result, bool shouldAdd, string message)
        {
            if (shouldAdd)
            {
                result.RiskIndicators.Add(message);
            }
        }

        private sealed class CandidatePathResolutionRequest
        {
            public required string Candidate { get; init; }
            public required string Expanded { get; init; }
        }
    }
}
