/*
 * Shared helpers for finding installed AI tools and MCP configuration: expanding environment
 * variables in paths, checking candidate paths, listing processes without throwing, searching the
 * registry's uninstall entries, and loading JSON. The registry search fans out from the public
 * TryReadRegistryDisplayName through roots, uninstall paths and subkeys, and stops at the first
 * DisplayName that contains the query text. Failures in file, process or registry access become
 * empty, null or false results rather than exceptions. ToRisk maps a score onto the four risk
 * levels, and two static tables list the tools and MCP config paths to probe.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using ValbeRia.Modules.Cybr.Traysr.Models;
using Microsoft.Win32;

namespace ValbeRia.Modules.Cybr.Traysr.Services;

internal static class TraysrSupport
{
    /// <summary>
    /// Replaces %NAME% tokens with values from the current process environment. A token naming an
    /// undefined variable stays in the string unchanged, so the literal path then simply fails any
    /// existence check.
    /// </summary>
    internal static string ExpandPath(PathExpansionRequest request)
    {
        return Environment.ExpandEnvironmentVariables(request.Value);
    }

    /// <summary>
    /// Any exception while listing processes yields an empty sequence, so callers can iterate
    /// without guarding. The Process objects returned are disposable and belong to the caller.
    /// </summary>
    internal static IEnumerable<Process> GetProcessesSafe()
    {
        try
        {
            return Process.GetProcesses();
        }
        catch
        {
            return [];
        }
    }

    /// <summary>
    /// Candidates are tried in order, and the first one that exists as either a directory or a file
    /// wins, so list order sets priority. The found value holds the expanded path, not the raw
    /// candidate. An empty candidate list returns false with found set to null.
    /// </summary>
    internal static bool ExistsAnyPath(PathCandidatesRequest request, out string? found)
    {
        foreach (var candidate in request.Candidates)
        {
            var expanded = ExpandPath(new PathExpansionRequest { Value = candidate });
            if (Directory.Exists(expanded) || File.Exists(expanded))
            {
                found = expanded;
                return true;
            }
        }

        found = null;
        return false;
    }

    /// <summary>
    /// Searches current-user entries before local-machine ones and returns true with the first
    /// matching display name; displayName stays null when nothing matches. The match is a
    /// case-insensitive substring test, so a query text of "abc" matches a DisplayName of "My ABC
    /// Tool".
    /// </summary>
    internal static bool TryReadRegistryDisplayName(RegistryDisplayNameQuery query, out string? displayName)
    {
        displayName = null;
        foreach (var root in EnumerateRegistryRoots())
        {
            if (TryReadRegistryDisplayName(new RegistryDisplayNameSearchRequest { Root = root, Query = query }, out displayName))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// This order means a per-user install is reported before a machine-wide one.
    /// </summary>
    private static IEnumerable<RegistryKey> EnumerateRegistryRoots()
    {
        yield return Registry.CurrentUser;
        yield return Registry.LocalMachine;
    }

    /// <summary>
    /// For one root, tries the native uninstall key and then the WOW6432Node view used for 32-bit
    /// entries on 64-bit Windows, stopping at the first non-blank match.
    /// </summary>
    private static bool TryReadRegistryDisplayName(RegistryDisplayNameSearchRequest request, out string? displayName)
    {
        foreach (var subPath in EnumerateUninstallRegistryPaths())
        {
            var value = TryReadRegistryDisplayNameFromPath(new RegistryPathSearchRequest { Root = request.Root, SubPath = subPath, Query = request.Query });
            if (!string.IsNullOrWhiteSpace(value))
            {
                displayName = value;
                return true;
            }
        }

        displayName = null;
        return false;
    }

    /// <summary>
    /// Any exception while opening or walking the key, such as denied access, becomes null so the
    /// search moves on to the next path. An exception partway through the subkeys drops the rest of
    /// that path.
    /// </summary>
    private static string? TryReadRegistryDisplayNameFromPath(RegistryPathSearchRequest request)
    {
        try
        {
            using var uninstall = request.Root.OpenSubKey(request.SubPath);
            // A missing uninstall key counts as no match rather than as an error.
            if (uninstall is null)
            {
                return null;
            }

            return TryReadRegistryDisplayNameFromKey(new RegistrySubKeySearchRequest { Uninstall = uninstall, Query = request.Query });
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Walks subkeys in the order the registry lists them and returns the first match. Each opened
    /// subkey is disposed after its check.
    /// </summary>
    private static string? TryReadRegistryDisplayNameFromKey(RegistrySubKeySearchRequest request)
    {
        foreach (var subKeyName in request.Uninstall.GetSubKeyNames())
        {
            // OpenSubKey can return null if a subkey disappears after the names were listed;
            // TryReadDisplayName accepts a null key.
            using var appKey = request.Uninstall.OpenSubKey(subKeyName);
            if (TryReadDisplayName(appKey, request.Query, out var name))
            {
                return name;
            }
        }

        return null;
    }

    private static IEnumerable<string> EnumerateUninstallRegistryPaths()
    {
        yield return @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        yield return @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";
    }

    /// <summary>
    /// A DisplayName that is missing, not a string, or blank counts as no match.
    /// </summary>
    private static bool TryReadDisplayName(RegistryKey? appKey, RegistryDisplayNameQuery query, out string? displayName)
    {
        displayName = appKey?.GetValue("DisplayName") as string;
        return !string.IsNullOrWhiteSpace(displayName) && displayName.Contains(query.ContainsText, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns null for a missing file, a read failure or malformed JSON, so callers cannot tell
    /// these cases apart. A non-null result is a JsonDocument that the caller must dispose.
    /// </summary>
    internal static JsonDocument? TryReadJson(JsonPathRequest request)
    {
        try
        {
            if (!File.Exists(request.Path))
            {
                return null;
            }

            var raw = File.ReadAllText(request.Path);
            return JsonDocument.Parse(raw);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Thresholds are inclusive lower bounds checked from the top: 85 and above is Low, 65–84 is
    /// Medium, 40–64 is High, and anything below 40, including negatives, is Critical. Example: 70
    /// fails &gt;= 85, matches &gt;= 65 and gives Medium.
    /// </summary>
    internal static TraysrRiskLevel ToRisk(int score)
    {
        return score switch
        {
            >= 85 => TraysrRiskLevel.Low,
            >= 65 => TraysrRiskLevel.Medium,
            >= 40 => TraysrRiskLevel.High,
            _ => TraysrRiskLevel.Critical
        };
    }

    /// <summary>
    /// Tools to probe for. Install candidates keep unexpanded %VAR% tokens and are listed in probe
    /// order, ready for ExistsAnyPath. ProcessHint is a short lowercase name fragment for each
    /// tool.
    /// </summary>
    internal static readonly IReadOnlyList<AiToolDefinition> KnownAiTools =
    [
        new()
        {
            Name = "GitHub Copilot",
            Vendor = "GitHub",
            ProcessHint = "copilot",
            InstallCandidates =
            [
                "%LocalAppData%\\Programs\\GitHub Copilot",
                "%ProgramFiles%\\GitHub Copilot",
                "%ProgramFiles(x86)%\\GitHub Copilot"
            ]
        },
        new()
        {
            Name = "Claude Desktop",
            Vendor = "Anthropic",
            ProcessHint = "claude",
            InstallCandidates =
            [
                "%LocalAppData%\\Programs\\Claude",
                "%ProgramFiles%\\Claude"
            ]
        },
        new()
        {
            Name = "ChatGPT Desktop",
            Vendor = "OpenAI",
            ProcessHint = "chatgpt",
            InstallCandidates =
            [
                "%LocalAppData%\\Programs\\ChatGPT",
                "%ProgramFiles%\\ChatGPT"
            ]
        },
        new()
        {
            Name = "Cursor",
            Vendor = "Anysphere",
            ProcessHint = "cursor",
            InstallCandidates =
            [
                "%LocalAppData%\\Programs\\Cursor",
                "%ProgramFiles%\\Cursor"
            ]
        },
        new()
        {
            Name = "Windsurf",
            Vendor = "Codeium",
            ProcessHint = "windsurf",
            InstallCandidates =
            [
                "%LocalAppData%\\Programs\\Windsurf",
                "%ProgramFiles%\\Windsurf"
            ]
        },
        new()
        {
            Name = "Continue",
            Vendor = "Continue",
            ProcessHint = "continue",
            InstallCandidates =
            [
                "%UserProfile%\\.continue",
                "%AppData%\\Code\\User\\globalStorage\\continue.continue"
            ]
        },
        new()
        {
            Name = "Ollama",
            Vendor = "Ollama",
            ProcessHint = "ollama",
            InstallCandidates =
            [
                "%LocalAppData%\\Programs\\Ollama",
                "%ProgramFiles%\\Ollama"
            ]
        }
    ];

    /// <summary>
    /// Candidate MCP configuration files, written in the same unexpanded %VAR% form as the install
    /// candidates.
    /// </summary>
    internal static readonly IReadOnlyList<string> McpConfigCandidates =
    [
        "%UserProfile%\\.mcp\\config.json",
        "%UserProfile%\\.cursor\\mcp.json",
        "%AppData%\\Claude\\mcp.json",
        "%AppData%\\Code\\User\\globalStorage\\**\\mcp*.json",
        "%UserProfile%\\.config\\mcp\\config.json"
    ];

    /// <summary>
    /// The request types use required init-only properties, so every instance must set them when it
    /// is created and cannot change them afterwards.
    /// </summary>
    internal sealed class PathExpansionRequest
    {
        public required string Value { get; init; }
    }

    internal sealed class PathCandidatesRequest
    {
        public required IEnumerable<string> Candidates { get; init; }
    }

    /// <summary>
    /// Private search state passed down the registry walk: first the root, then the sub-path, then
    /// the opened uninstall key, each paired with the same query.
    /// </summary>
    private sealed class RegistryDisplayNameSearchRequest
    {
        public required RegistryKey Root { get; init; }

        public required RegistryDisplayNameQuery Query { get; init; }
    }

    private sealed class RegistryPathSearchRequest
    {
        public required RegistryKey Root { get; init; }

        public required string SubPath { get; init; }

        public required RegistryDisplayNameQuery Query { get; init; }
    }

    private sealed class RegistrySubKeySearchRequest
    {
        public required RegistryKey Uninstall { get; init; }

        public required RegistryDisplayNameQuery Query { get; init; }
    }

    /// <summary>
    /// ContainsText is matched as a case-insensitive substring of each entry's DisplayName.
    /// </summary>
    internal sealed class RegistryDisplayNameQuery
    {
        public required string ContainsText { get; init; }
    }

    internal sealed class JsonPathRequest
    {
        public required string Path { get; init; }
    }

    internal sealed class AiToolDefinition
    {
        public required string Name { get; init; }

        public required string Vendor { get; init; }

        public required string ProcessHint { get; init; }

        public required IReadOnlyList<string> InstallCandidates { get; init; }
    }
}
