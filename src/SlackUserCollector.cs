/*
 * Gathers likely user names from the Slack window's UI Automation tree and returns them sorted.
 * CollectSlackUsersIfSupported first checks the app name or process, then finds the embedded web
 * content. It reads direct-message names at a fixed depth under the sidebar tree, and it scans for
 * @mentions only when fewer than five names came back. A single elementCount passes by reference
 * through every phase, so nodes spent finding the sidebar count toward the later caps.
 * IsLikelyUserName filters candidates in both phases.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using FlaUI.Core.Patterns;

public sealed class SlackUserCollector
{
    /// <summary>
    /// These depth and node caps apply only to the mention scan. The sidebar phases stop at 500 and
    /// 2000 on the same shared counter.
    /// </summary>
    private const int MaxDepth = 35;
    private const int MaxElements = 5000;

    /// <summary>
    /// During the mention scan, nodes of these types are neither read nor descended into.
    /// </summary>
    private static readonly HashSet<ControlType> SkipControlTypes = [
        ControlType.Image, ControlType.ScrollBar, ControlType.Separator, ControlType.Thumb, ControlType.Unknown
    ];

    private readonly AquaLogger _logger = AquaLogger.Shared;

    /// <summary>
    /// When built by CollectSlackUsersIfSupported, UserNames is ordinally sorted and holds no
    /// duplicates.
    /// </summary>
    public class Extraction
    {
        public string[] UserNames { get; set; } = Array.Empty<string>();
    }

    /// <summary>
    /// Returns null for non-Slack apps, which sets them apart from a Slack window with no names,
    /// which yields an empty array. A null root finds nothing in every phase and also gives an
    /// empty array.
    /// </summary>
    public Extraction? CollectSlackUsersIfSupported(string? appName, string? processName, AutomationElement? rootElement)
    {
        if (!IsSlackApp(appName, processName))
        {
            return null;
        }

        // Ordinal comparison keeps "Ana" and "ana" as two separate entries.
        var users = new HashSet<string>(StringComparer.Ordinal);
        // This counter is shared by reference across all phases. For example, 300 nodes spent
        // finding the sidebar leave about 1700 for the depth collection before its 2000 cap.
        int elementCount = 0;

        // First, find the web area (accessibility tree is nested inside it)
        var webArea = FindWebArea(rootElement);
        // When no Document or renderer pane lies within ten levels, the later phases search from
        // the window root itself.
        var targetElement = webArea ?? rootElement;

        // Collect DM names from the sidebar
        var properDMs = FindDMsProperlyTargeted(targetElement!, ref elementCount);
        users.UnionWith(properDMs);

        // Only if we get very few results, try limited user mentions
        if (users.Count < 5)
        {
            // This runs only when the sidebar gave fewer than five names: four names trigger it
            // and five skip it. It continues the shared count, so a costly sidebar phase shrinks
            // its 5000-node budget.
            var userMentions = FindUserMentions(targetElement!, ref elementCount);
            users.UnionWith(userMentions);
        }

        var sorted = users.OrderBy(x => x, StringComparer.Ordinal).ToArray();
        return new Extraction { UserNames = sorted };
    }

    /// <summary>
    /// Matches when the app name contains "slack" in any case, for example "Slack - Workspace", or
    /// when the process name is exactly slack or slack.exe. A null name counts as empty.
    /// </summary>
    private bool IsSlackApp(string? appName, string? processName)
    {
        var appNameLower = appName?.ToLower() ?? "";
        var processNameLower = processName?.ToLower() ?? "";
        
        return appNameLower.Contains("slack") || 
               processNameLower == "slack" || 
               processNameLower == "slack.exe";
    }

    private AutomationElement? FindWebArea(AutomationElement? root)
    {
        return FindWebAreaRecursive(root, 0);
    }

    /// <summary>
    /// Depth-first search, to ten levels below the root, for the first Document or for a Pane whose
    /// class name contains Chrome_RenderWidgetHostHWND.
    /// </summary>
    private AutomationElement? FindWebAreaRecursive(AutomationElement? element, int depth)
    {
        if (element == null || depth > 10) return null;
        
        try
        {
            var controlType = element.Properties.ControlType.ValueOrDefault;
            
            // Looking for Document type (webarea in AX tree)
            if (controlType == ControlType.Document)
            {
                return element;
            }
            
            // Also check for Pane with Chrome renderer (another way Electron web content appears)
            if (controlType == ControlType.Pane)
            {
                var className = element.Properties.ClassName.ValueOrDefault ?? "";
                if (className.Contains("Chrome_RenderWidgetHostHWND"))
                {
                    return element;
                }
            }
            
            // Recursively search children
            var children = element.FindAllChildren();
            foreach (var child in children)
            {
                var found = FindWebAreaRecursive(child, depth + 1);
                if (found != null)
                {
                    return found;
                }
            }
        }
        catch (Exception ex)
        {
            // A failure here abandons only this node's subtree, and the parent goes on to the next
            // sibling.
            _logger.Debug($"Error finding web area at depth {depth}: {ex.Message}");
        }
        
        return null;
    }

    /// <summary>
    /// Reads names three levels below the sidebar tree when it is found, and seven levels below the
    /// root otherwise.
    /// </summary>
    private HashSet<string> FindDMsProperlyTargeted(AutomationElement root, ref int elementCount)
    {
        var users = new HashSet<string>(StringComparer.Ordinal);
        
        // Step 1: Find the sidebar tree
        var sidebarTree = FindSidebarTree(root, ref elementCount);
        
        if (sidebarTree != null)
        {
            // Step 2: Navigate to the specific path: Window → Pane → Pane → Tree → TreeItem → Button → Text (Name)
            // Window = root, Pane = 1, Pane-2 = 2, Tree = 3, TreeItem = 4, Button = 5, Text = 6, Text Name = 7
            // The sidebar tree is at level 3, so the text we want is at level 3 + 4 = 7
            CollectDepth7TextElements(sidebarTree, 0, ref elementCount, users, 3);
        }
        else
        {
            // Fallback: if sidebar not found, try collecting from root with depth 7
            CollectDepth7TextElements(root, 0, ref elementCount, users, 7);
        }
        
        return users;
    }

    /// <summary>
    /// Looks for a Tree whose accessible name is exactly "Channels and direct messages", at most
    /// six levels down.
    /// </summary>
    private AutomationElement? FindSidebarTree(AutomationElement root, ref int elementCount)
    {
        // Look for the sidebar tree control by its name
        return FindElementByNameAndType(root, "Channels and direct messages", ControlType.Tree, 0, 6, ref elementCount);
    }

    /// <summary>
    /// Depth-first search for an element matching both name and control type exactly. Once the
    /// shared counter passes 500 it returns null, even if a match lies within maxDepth.
    /// </summary>
    private AutomationElement? FindElementByNameAndType(AutomationElement? element, string targetName, ControlType targetType, 
        int currentDepth, int maxDepth, ref int elementCount)
    {
        if (element == null || currentDepth > maxDepth || elementCount > 500) return null;
        
        elementCount++;
        
        try
        {
            var elementName = element.Properties.Name.ValueOrDefault;
            var elementType = element.Properties.ControlType.ValueOrDefault;
            
            // Check if this is the element we're looking for
            if (elementName == targetName && elementType == targetType)
            {
                return element;
            }
            
            // Recursively search children
            var children = element.FindAllChildren();
            foreach (var child in children)
            {
                var found = FindElementByNameAndType(child, targetName, targetType, currentDepth + 1, maxDepth, ref elementCount);
                if (found != null) return found;
            }
        }
        catch (Exception ex)
        {
            _logger.Debug($"Error searching for element at depth {currentDepth}: {ex.Message}");
        }
        
        return null;
    }

    /// <summary>
    /// Only Text nodes at exactly targetDepth are read. Shallower nodes are expanded, and non-Text
    /// nodes that reach targetDepth are neither read nor expanded.
    /// </summary>
    private void CollectDepth7TextElements(AutomationElement? element, int depth, ref int elementCount, 
        HashSet<string> users, int targetDepth)
    {
        // The 2000 cap counts the sidebar search before this phase too, not just the nodes visited
        // here.
        if (element == null || depth > targetDepth + 1 || elementCount > 2000) return;
        
        elementCount++;
        
        try
        {
            var elementType = element.Properties.ControlType.ValueOrDefault;
            
            // At the target depth, if this is a Text element, collect it
            if (depth == targetDepth && elementType == ControlType.Text)
            {
                var name = element.Properties.Name.ValueOrDefault;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    // The trimmed name must pass the substring and prefix tests below and then
                    // IsLikelyUserName. For example, "3:45 PM" fails on ':' and "#general" fails
                    // on its leading '#'.
                    var trimmed = name.Trim();
                    
                    // Basic filtering for valid usernames
                    if (trimmed.Length >= 1 && trimmed.Length <= 30 && // Reasonable username length
                        !trimmed.Contains(':') && // Not timestamps
                        !trimmed.Contains("PM") && !trimmed.Contains("AM") &&
                        !trimmed.Contains("/") && !trimmed.Contains("http") &&
                        !trimmed.Contains("www.") && !trimmed.StartsWith("#") &&
                        !trimmed.StartsWith("@") && // Not mentions
                        !trimmed.StartsWith("Channel ", StringComparison.OrdinalIgnoreCase) &&
                        !trimmed.StartsWith("Message to ", StringComparison.OrdinalIgnoreCase) &&
                        !trimmed.Contains("(") && !trimmed.Contains("|") &&
                        !trimmed.Contains("Press enter") && !trimmed.Contains(" views") &&
                        !trimmed.EndsWith(".png") && !trimmed.EndsWith(".jpg") &&
                        IsLikelyUserName(trimmed))
                    {
                        users.Add(trimmed);
                    }
                }
                return; // Don't go deeper once we hit target depth
            }
            
            // Continue searching for the target depth
            if (depth < targetDepth)
            {
                var children = element.FindAllChildren();
                if (children != null && children.Length > 0)
                {
                    foreach (var child in children)
                    {
                        CollectDepth7TextElements(child, depth + 1, ref elementCount, users, targetDepth);
                        if (elementCount > 2000) break;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Debug($"Error collecting at depth {depth}: {ex.Message}");
        }
    }

    private HashSet<string> FindUserMentions(AutomationElement root, ref int elementCount)
    {
        var users = new HashSet<string>(StringComparer.Ordinal);
        // A local function cannot capture a ref parameter, so the count is copied in here and
        // written back after the traversal.
        int localElementCount = elementCount; // Use local counter for the lambda

        void Traverse(AutomationElement element, int depth)
        {
            if (depth > MaxDepth || localElementCount > MaxElements) return;
            localElementCount++;

            try
            {
                // Get the control type safely
                var controlType = element.Properties.ControlType.ValueOrDefault;
                if (SkipControlTypes.Contains(controlType))
                {
                    return; // Skip traversing children if this is a UI element container
                }

                // One node can yield both its Name and its Value, so a handle may be seen twice;
                // the set absorbs the duplicate.
                var candidates = new List<string>();

                // Collect text from various sources
                var name = element.Properties.Name.ValueOrDefault;
                if (!string.IsNullOrEmpty(name))
                    candidates.Add(name);

                // Add text from specific control types
                if (controlType == ControlType.Text || controlType == ControlType.Edit)
                {
                    // Nodes without the Value pattern contribute only their Name.
                    if (element.Patterns.Value.TryGetPattern(out var valObj))
                    {
                        var val = valObj.Value.ValueOrDefault;
                        if (!string.IsNullOrEmpty(val))
                            candidates.Add(val);
                    }
                }

                // Extract user mentions from collected text
                foreach (var text in candidates)
                {
                    // The pattern takes the run of letters, digits, '_', '.' and '-' after each
                    // '@'. For example, "cc @build-bot, thanks" yields "build-bot", because the
                    // comma ends the match.
                    if (text.Contains('@'))
                    {
                        // Extract @username mentions
                        var matches = System.Text.RegularExpressions.Regex.Matches(text, @"@([a-zA-Z0-9_.-]+)");
                        foreach (System.Text.RegularExpressions.Match match in matches)
                        {
                            if (match.Groups.Count > 1)
                            {
                                var username = match.Groups[1].Value;
                                if (IsLikelyUserName(username))
                                {
                                    users.Add(username);
                                }
                            }
                        }
                    }
                }

                // Children are expanded even after a match, so mentions nested inside a matching
                // node are also read.
                var children = element.FindAllChildren();
                if (children != null)
                {
                    foreach (var child in children)
                    {
                        Traverse(child, depth + 1);
                        if (localElementCount > MaxElements) break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Log but continue - some elements might not be accessible
                _logger.Debug($"SlackUserCollector: Error in traverse at depth {depth}: {ex.Message}");
            }
        }

        Traverse(root, 0);
        elementCount = localElementCount; // Update the original counter
        return users;
    }

    /// <summary>
    /// Rejects text that is blank, over 50 characters, an exact UI label from the list (ignoring
    /// case), an int, or made of characters outside the allowed letters, digits, whitespace and ' -
    /// . _ ( ). For example, "Settings" and "42" fail while "José" passes.
    /// </summary>
    private bool IsLikelyUserName(string text)
    {
        if (string.IsNullOrWhiteSpace(text) || text.Length > 50) return false;

        var lowerText = text.ToLower();
        var uiNoises = new[]
        {
            // Window controls and navigation UI
            "history navigation", "back in history", "forward in history", "show history",
            "minimize", "maximize", "restore", "close", "add channels", "add apps", "invite people", 
            "direct messages", "starred", "threads", "drafts", "saved items", "mentions & reactions", 
            "all unreads", "all dms", "files", "canvases", "more", "apps",
            
            // UI context and menu items
            "channels and direct messages", "sidebar width", "open in new window", "you",
            "home", "dms", "activity", "messages", "add canvas", "canvas", "list", "folder", 
            "huddles", "directories", "search",
            
            // User interface options
            "help", "settings", "preferences", "sign out", "downloads", "what's new",
            "keyboard shortcuts", "open in", "copy link",
            
            // Status indicators (not usernames)
            "active", "away", "do not disturb", "in a meeting", "commuting",
            
            // Additional UI elements
            "channels", "apps", "connections", "recent apps"
        };

        // The match is on the whole string, so "Settings" is rejected but "Settings page" is not.
        if (uiNoises.Contains(lowerText)) return false;

        // Skip pure numbers
        if (int.TryParse(text, out _)) return false;

        // Basic username pattern validation - allow international chars
        if (!System.Text.RegularExpressions.Regex.IsMatch(text, @"^[a-zA-ZÀ-ÿĀ-žА-я0-9\s'\-\._()]+$")) return false;

        return true;
    }

    private string GetElementText(AutomationElement element)
    {
        try
        {
            // Try name first
            var name = element.Properties.Name.ValueOrDefault;
            if (!string.IsNullOrWhiteSpace(name))
                return name;

            // Try value pattern
            var controlType = element.Properties.ControlType.ValueOrDefault;
            if (controlType == ControlType.Text || controlType == ControlType.Edit)
            {
                if (element.Patterns.Value.TryGetPattern(out var valObj))
                {
                    var val = valObj.Value.ValueOrDefault;
                    if (!string.IsNullOrWhiteSpace(val))
                        return val;
                }
            }

            return string.Empty;
        }
        catch
        {
            return string.Empty;
        }
    }
}
