/*
 * Rewrites a captured event into readable wording for saved guides. Normalize resolves one label
 * from the element name, automation id and control type. It uses that label to build the action
 * sentence, with past-tense click verbs, an "on <label>" phrase, the surface name in parentheses
 * and the bracketed automation id. The same label builds the element line, prefixed as web or
 * desktop. Key events keep their original description but still receive the rewritten element
 * line, and all methods are static and stateless.
 */
using System.Linq;
using ValbeRia.States;

namespace ValbeRia.Services;

public static class CaptureEventPresentationService
{
    /// <summary>
    /// Declares whether the captured surface is web (browser/web app) or desktop. Controls how
    /// events are worded in saved artifacts: the surface name is added to the description, and
    /// element lines get a "Web element:" or "Desktop element:" prefix.
    /// </summary>
    public enum CaptureSurface
    {
        BrowserContent,
        WebApp,
        DesktopApp
    }

    /// <summary>
    /// Labels that indicate a browser container/legacy-wrapper rather than real page
    /// content. Labels matching any of these are replaced by a friendlier control type name.
    /// </summary>
    private static readonly string[] _genericLabels =
    [
        "page",
        "document",
        "client",
        "pane",
        "window",
        "browser content",
        "legacy window",
        "chrome legacy window",
        "chrome_widgetwin_1",
        "chrome renderwidgethosthwnd",
        "browserframe"
    ];

    private sealed class FirstNonEmptyRequest
    {
        public required IReadOnlyList<string?> Values { get; init; }
    }

    private sealed class KeyEventRequest
    {
        public required string Description { get; init; }
    }

    private sealed class ActionNormalizationRequest
    {
        public required string Description { get; init; }
    }

    private sealed class AutomationIdAppendRequest
    {
        public required string Description { get; init; }
        public string? AutomationId { get; init; }
    }

    private sealed class ContainsRequest
    {
        public required string Value { get; init; }
        public required string Term { get; init; }
    }

    private sealed class LabelResolutionRequest
    {
        public string? ElementName { get; init; }
        public string? ControlType { get; init; }
        public string? AutomationId { get; init; }
    }

    private sealed class DescriptionRequest
    {
        public required string Description { get; init; }
        public required string Label { get; init; }
        public required CaptureSurface Surface { get; init; }
        public string? AutomationId { get; init; }
    }

    private sealed class ElementLineRequest
    {
        public required string Label { get; init; }
        public required CaptureSurface Surface { get; init; }
    }

    /// <summary>
    /// Returns a copy of <paramref name="entry"/> whose Description has been normalized (click
    /// verbs put in past tense, surface tokens inserted) and whose ElementName has been resolved from
    /// generic accessibility labels into a human-friendly form.
    /// </summary>
    public static CaptureEventEntry Normalize(CaptureEventEntry entry, CaptureSurface surface)
    {
        // The same resolved label feeds both the description and the element line, so they always
        // name the element the same way.
        var resolvedLabel = ResolveLabel(new LabelResolutionRequest
        {
            ElementName = entry.ElementName,
            ControlType = entry.ControlType,
            AutomationId = entry.AutomationId
        });
        var normalizedDescription = BuildDescription(new DescriptionRequest
        {
            Description = entry.Description,
            Label = resolvedLabel,
            Surface = surface,
            AutomationId = entry.AutomationId
        });
        var normalizedElement = BuildElementLine(new ElementLineRequest
        {
            Label = resolvedLabel,
            Surface = surface
        });

        // ControlType and AutomationId are carried over unchanged; only the two text fields are
        // replaced.
        return entry with
        {
            Description = normalizedDescription,
            ElementName = normalizedElement
        };
    }

    private static string ResolveLabel(LabelResolutionRequest request)
    {
        // Element name wins over automation id, which wins over control type, and the chosen value
        // is trimmed.
        var candidate = FirstNonEmpty(new FirstNonEmptyRequest
        {
            Values = [request.ElementName, request.AutomationId, request.ControlType]
        });

        if (!IsGenericLabel(candidate))
        {
            return candidate!;
        }

        // When the best value is blank or generic, the control type decides. Example: name "Pane"
        // with control type "ControlType.Button" gives candidate "Pane", which is generic, so the
        // result is "button".
        var mapped = MapControlType(request.ControlType);
        if (!string.IsNullOrWhiteSpace(mapped))
        {
            return mapped;
        }

        // Reached only when the control type is blank, so the result is the generic candidate
        // itself, or "element" when all three fields are blank.
        return candidate ?? "element";
    }

    private static string BuildDescription(DescriptionRequest request)
    {
        // Descriptions containing "Key " are returned untouched, without surface text or
        // automation id.
        if (IsKeyEvent(new KeyEventRequest { Description = request.Description }))
        {
            return request.Description;
        }

        var normalized = NormalizeAction(new ActionNormalizationRequest { Description = request.Description });
        // Example: "Left click" with label "Save" on browser content and id "saveBtn" becomes
        // "left clicked on Save (browser content) [saveBtn]"; when the description already
        // contains the label, only the surface is appended.
        var withSurface = normalized.Contains(request.Label, StringComparison.OrdinalIgnoreCase)
            ? normalized + " (" + ToSurfaceText(request.Surface) + ")"
            : $"{normalized} on {request.Label} ({ToSurfaceText(request.Surface)})";

        // Keep the automation id at the end of the event for reference, unless the
        // description already carries it.
        if (ShouldAppendAutomationId(new AutomationIdAppendRequest
        {
            Description = withSurface,
            AutomationId = request.AutomationId
        }))
        {
            return withSurface + " [" + request.AutomationId + "]";
        }

        return withSurface;
    }

    private static string BuildElementLine(ElementLineRequest request)
    {
        // Both BrowserContent and WebApp produce "Web element".
        var prefix = request.Surface == CaptureSurface.DesktopApp ? "Desktop element" : "Web element";
        return string.IsNullOrWhiteSpace(request.Label) ? prefix : prefix + ": " + request.Label;
    }

    private static bool IsGenericLabel(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return true;

        return _genericLabels.Any(label =>
            value.Equals(label, StringComparison.OrdinalIgnoreCase));
    }

    private static string? MapControlType(string? controlType)
    {
        if (string.IsNullOrWhiteSpace(controlType)) return null;

        var normalized = controlType.Trim();

        // Checks run in order and the first match wins, so a value containing both "menu" and
        // "button" maps to "button", and "ComboBox" maps to "drop down"; "Table" is checked before
        // "tab", which it contains.
        if (ContainsIgnoreCase(new ContainsRequest { Value = normalized, Term = "button" })) return "button";
        if (ContainsIgnoreCase(new ContainsRequest { Value = normalized, Term = "link" }) ||
            ContainsIgnoreCase(new ContainsRequest { Value = normalized, Term = "hyperlink" })) return "link";
        if (ContainsIgnoreCase(new ContainsRequest { Value = normalized, Term = "table" })) return "table";
        if (ContainsIgnoreCase(new ContainsRequest { Value = normalized, Term = "tab" })) return "tab";
        if (ContainsIgnoreCase(new ContainsRequest { Value = normalized, Term = "combo" })) return "drop down";
        if (ContainsIgnoreCase(new ContainsRequest { Value = normalized, Term = "menu" })) return "menu item";

        // Any other non-blank control type is returned trimmed, so ResolveLabel uses it even when
        // it is itself generic, such as "Document".
        return normalized;
    }

    private static bool IsKeyEvent(KeyEventRequest request)
    {
        return request.Description.Contains("Key ", StringComparison.OrdinalIgnoreCase);
    }

    private static string NormalizeAction(ActionNormalizationRequest request)
    {
        // Each replacement writes fixed lowercase text, so "Left Click" becomes "left clicked";
        // other verbs such as double click or wheel pass through unchanged.
        return request.Description
            .Replace("left click", "left clicked", StringComparison.OrdinalIgnoreCase)
            .Replace("right click", "right clicked", StringComparison.OrdinalIgnoreCase)
            .Replace("middle click", "middle clicked", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ShouldAppendAutomationId(AutomationIdAppendRequest request)
    {
        if (string.IsNullOrWhiteSpace(request.AutomationId)) return false;
        // Checks for the bracketed form, so an id that already appears bare because it became the
        // label is still appended in brackets.
        return !request.Description.Contains("[" + request.AutomationId + "]", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ContainsIgnoreCase(ContainsRequest request)
    {
        return request.Value.Contains(request.Term, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// BrowserContent and any undefined enum value fall through to "browser content".
    /// </summary>
    private static string ToSurfaceText(CaptureSurface surface) => surface switch
    {
        CaptureSurface.WebApp => "web app",
        CaptureSurface.DesktopApp => "desktop app",
        _ => "browser content"
    };

    private static string? FirstNonEmpty(FirstNonEmptyRequest request)
    {
        foreach (var value in request.Values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }

        return null;
    }
}
