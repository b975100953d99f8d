/*
 * Builds a Context for the element that has keyboard focus. It records the window title, which
 * becomes the address bar URL for the listed browsers, and the executable name. It also records
 * the field's text, the selection offsets, whether pasting is possible and, on request, the
 * results of the editor and Slack collectors. GetContext runs FillContext on a pool thread and
 * returns whatever FillContext set before any exception. FillContext reads the element, then its
 * window and process, then its Text or Value pattern, then applies the Notion or Gemini cleanup,
 * and only after that runs the collectors. Found browser URLs are cached per window runtime id in
 * a concurrent dictionary until ClearBrowserUrlCache empties it.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using FlaUI.UIA3;

/// <summary>
/// Reads the focused app and text field through UI Automation. It never throws: a failure is
/// logged and what was found until then is returned.
/// </summary>
public class ContextGatherer : IDisposable
{
    /// <summary>
    /// Matched against GetProcessFileName's result, so entries carry the ".exe" suffix, and the
    /// comparer lets "Chrome.exe" match as well.
    /// </summary>
    private static readonly HashSet<string> BrowserProcessNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome.exe", "msedge.exe", "firefox.exe", "brave.exe"
    };

    private readonly UIA3Automation automation = new UIA3Automation();
    private readonly EditorFileCollector editorFileCollector = new EditorFileCollector();
    private readonly SlackUserCollector slackUserCollector = new SlackUserCollector();
    private readonly AquaLogger logger = AquaLogger.Shared;
    /// <summary>
    /// Address bar values by window runtime id, kept until ClearBrowserUrlCache.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> browserUrlCache = new();

    /// <summary>
    /// Runs on the thread pool, so slow automation queries do not hold up the caller's thread.
    /// </summary>
    public Task<Context> GetContext(bool includeAxTexts)
    {
        return Task.Run(() =>
        {
            var context = new Context();
            try
            {
                FillContext(context, includeAxTexts);
            }
            catch (Exception ex)
            {
                logger.Error($"Failed to gather context: {ex.Message}");
            }
            return context;
        });
    }

    public void ClearBrowserUrlCache()
    {
        browserUrlCache.Clear();
    }

    private void FillContext(Context context, bool includeAxTexts)
    {
        var element = automation.FocusedElement();
        if (element == null)
            return;

        // Falls back to the focused element itself when no parent window is found, so the title,
        // URL and collector steps still have an element to read.
        var window = element.GetParentWindow() ?? element;
        context.ActiveApplication = window.Properties.Name.ValueOrDefault;
        context.ActiveApplicationBundleId = GetProcessFileName(element.Properties.ProcessId.ValueOrDefault);
        // The title is replaced only when the process is a listed browser and an address bar value
        // was actually found; otherwise the window name stays.
        if (context.ActiveApplicationBundleId != null && BrowserProcessNames.Contains(context.ActiveApplicationBundleId)
            && GetBrowserUrl(window) is string url)
        {
            context.ActiveApplication = url;
        }

        var textPattern = element.Patterns.Text.PatternOrDefault;
        var valuePattern = element.Patterns.Value.PatternOrDefault;
        // The Text pattern is tried first because only it exposes a selection; with just a Value
        // pattern the selection offsets are not set here.
        if (textPattern != null)
        {
            var document = textPattern.DocumentRange;
            context.TextFieldContent = document.GetText(-1);
            var selection = textPattern.GetSelection().FirstOrDefault();
            if (selection != null)
            {
                // The text from the document start to the selection start gives its offset.
                var beforeSelection = document.Clone();
                // Moving the clone's end to the selection start leaves the text before the
                // selection, so for "hello world" with "world" selected this gives "hello " and
                // SelectionStart 6, then SelectionEnd 6 + 5 = 11.
                beforeSelection.MoveEndpointByRange(TextPatternRangeEndpoint.End, selection, TextPatternRangeEndpoint.Start);
                context.SelectionStart = beforeSelection.GetText(-1).Length;
                context.SelectionEnd = context.SelectionStart + selection.GetText(-1).Length;
            }
            context.CanPaste = true;
        }
        else if (valuePattern != null)
        {
            context.TextFieldContent = valuePattern.Value.ValueOrDefault;
            context.CanPaste = !valuePattern.IsReadOnly.ValueOrDefault;
        }

        (string Content, int CursorPosition)? processed = null;
        // Notion is checked first, so an app that matches both helpers gets only the Notion
        // processing.
        if (AppSpecificTextProcessing.IsNotionApp(context.ActiveApplicationBundleId, context.ActiveApplication))
            processed = AppSpecificTextProcessing.RemoveNotionPlaceholders(context.TextFieldContent, context.SelectionStart);
        else if (AppSpecificTextProcessing.IsGeminiApp(context.ActiveApplicationBundleId, context.ActiveApplication))
            processed = AppSpecificTextProcessing.ProcessGeminiText(context.TextFieldContent, context.SelectionStart);
        // A helper result replaces the content and puts both selection ends at its cursor,
        // collapsing any selection to a caret; a null result leaves the values as read.
        if (processed is var (content, cursor))
        {
            context.TextFieldContent = content;
            context.SelectionStart = cursor;
            context.SelectionEnd = cursor;
        }

        context.FocusedElementDescription = $"{element.Properties.ControlType.ValueOrDefault}: {element.Properties.Name.ValueOrDefault}";

        // The collectors walk the window only when asked, and a null result from either leaves its
        // field null; the editor collector gets empty strings for missing names, the Slack
        // collector gets them as they are.
        if (includeAxTexts)
        {
            context.AxTexts = editorFileCollector.CollectOpenFileNamesIfSupported(
                context.ActiveApplication ?? "", context.ActiveApplicationBundleId ?? "", window)?.AxTexts;
            context.SlackUsers = slackUserCollector.CollectSlackUsersIfSupported(
                context.ActiveApplication, context.ActiveApplicationBundleId, window)?.UserNames;
        }
    }

    /// <summary>
    /// The process name plus ".exe", e.g. "slack.exe"; null, logged, when the process is gone.
    /// </summary>
    private string? GetProcessFileName(int processId)
    {
        try
        {
            // GetProcessById throws when no process has that id, and the catch turns that into
            // null; the using disposes the Process handle.
            using var process = Process.GetProcessById(processId);
            return process.ProcessName + ".exe";
        }
        catch (Exception ex)
        {
            logger.Error($"Failed to read the process of the focused element ({processId}): {ex.Message}");
            return null;
        }
    }

    private string? GetBrowserUrl(AutomationElement window)
    {
        // The runtime id parts are joined with dots, so [42, 7] gives "42.7"; an unsupported id
        // yields an empty key shared by every such window.
        var key = string.Join(".", window.Properties.RuntimeId.ValueOrDefault ?? []);
        if (browserUrlCache.TryGetValue(key, out var cached))
            return cached;
        var url = FindAddressBar(window)?.Patterns.Value.PatternOrDefault?.Value.ValueOrDefault;
        // Only found URLs are stored, so a window whose address bar was not found is searched
        // again on the next call, while a stored URL is returned until the cache is cleared.
        if (url != null)
            browserUrlCache[key] = url;
        return url;
    }

    /// <summary>
    /// The first Edit below the element, depth first, whose name contains "address" in any case.
    /// </summary>
    private static AutomationElement? FindAddressBar(AutomationElement element)
    {
        // Each child is tested before its own subtree, and a child's whole subtree is searched
        // before the next sibling is tried.
        foreach (var child in element.FindAllChildren())
        {
            if (child.Properties.ControlType.ValueOrDefault == ControlType.Edit
                && (child.Properties.Name.ValueOrDefault ?? "").IndexOf("address", StringComparison.OrdinalIgnoreCase) >= 0)
                return child;
            if (FindAddressBar(child) is AutomationElement found)
                return found;
        }
        return null;
    }

    public void Dispose()
    {
        automation.Dispose();
    }
}
