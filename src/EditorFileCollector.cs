/*
 * Walks the UI Automation tree of a supported code editor's window and returns the texts that look
 * like open files. The result is a sorted, de-duplicated array, or null when nothing is found. Two
 * nested recursive passes share one element counter and one result set. The first gathers tab-like
 * elements down to depth 6 and then filters out editor chrome labels; the second collects text
 * from file-like controls down to depth 7, skipping non-file regions and elements already visited.
 * Support is decided by lower-cased substring matches against a fixed editor list, and automation
 * errors are swallowed and logged at debug level.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using FlaUI.Core;

/// <summary>
/// Best-effort extraction of open file/editor paths for supported editors using UI Automation.
/// </summary>
public sealed class EditorFileCollector
    {
        /// <summary>
        /// Pairs substrings matched against the lower-cased process name with substrings matched
        /// against the lower-cased app name; a match on either side is enough.
        /// </summary>
        public sealed record SupportedEditor(string[] ProcessNames, string[] NameMatches);

        // Common patterns for file names in UI elements
        private static readonly HashSet<ControlType> FileControlTypes = new()
        {
            ControlType.TabItem,
            ControlType.TreeItem,
            ControlType.ListItem,
            ControlType.Button,
            ControlType.MenuItem,
        };
        
        // Control types to skip for performance
        private static readonly HashSet<ControlType> SkipControlTypes = new()
        {
            ControlType.Edit,
            ControlType.Image,
            ControlType.Unknown,
            ControlType.StatusBar,
            ControlType.ToolBar,
            ControlType.MenuBar,
        };

        private readonly AquaLogger _logger;
        
        /// <summary>
        /// Result wrapper. When returned from CollectOpenFileNamesIfSupported, AxTexts is
        /// ordinal-sorted and has at least one entry.
        /// </summary>
        public class Extraction
        {
            public string[] AxTexts { get; set; } = Array.Empty<string>();
        }

        private const int MaxDepth = 10;

        public EditorFileCollector()
        {
            _logger = AquaLogger.Shared;
        }

        /// <summary>
        /// Returns null both for unsupported apps and for supported apps where neither pass found
        /// any text, so the result alone does not tell the two apart.
        /// </summary>
        public Extraction? CollectOpenFileNamesIfSupported(string appName, string processName, AutomationElement rootElement)
        {
            var overallStopwatch = Stopwatch.StartNew();
            
            if (!IsSupported(appName, processName))
            {
                _logger.Debug($"EditorFileCollector: App '{appName}' (process: '{processName}') is not supported for file extraction");
                return null;
            }

            // Ordinal comparison, so the same text added by both passes collapses to one entry,
            // while Main.cs and main.cs stay separate.
            var allFileNames = new HashSet<string>(StringComparer.Ordinal);
            // Only the second pass uses this set. The tab pass does no cycle detection and relies
            // on its depth limit.
            var visited = new HashSet<string>(StringComparer.Ordinal); // For cycle detection
            // Shared by both passes, so every element the tab pass visits counts toward the second
            // pass's 700-element budget. For example, if the tab pass visits 650 elements, the
            // second pass examines 51 more before the counter exceeds 700; after 701 or more it
            // examines none.
            int elementCount = 0;
            
            // Collect all potential tab items first
            var possibleTabs = new List<(String name, String info)>();
            
            // PRIMARY METHOD: Find all visible tabs (including multiline)
            void FindAllPossibleTabs(AutomationElement node, int depth, string parentContext)
            {
                // Together with the depth < 6 check below, nodes at depths 0 through 6 are
                // examined, and depth-6 nodes are never expanded.
                if (depth > 6)
                    return; // Reasonable depth limit
                    
                elementCount++;
                
                var controlType = node.Properties.ControlType.ValueOrDefault;
                var className = node.Properties.ClassName.ValueOrDefault ?? "";
                var name = node.Properties.Name.ValueOrDefault;
                
                // Quick skip for obviously non-tab elements
                if (controlType == ControlType.StatusBar || (controlType == ControlType.Group && depth > 4))
                    return;

                // Text falls back from Name to Value to HelpText. A null result fails the length
                // check below, so the node is not a tab, but its children are still searched.
                var elementText = GetElementText(node);
                
                // Kept with each candidate. It is passed down as parentContext when this node's
                // class name contains Tab, which is how a Button under a Tab-classed container
                // qualifies.
                var info = $"{controlType}|{className}|Depth:{depth}";
                
                // Check if this looks like a tab
                bool isTab = false;
                
                // Only texts of 1 to 99 characters can be tabs. A 100-character label is not taken
                // as a tab, but its subtree is still traversed.
                if (!string.IsNullOrWhiteSpace(elementText) && elementText.Length > 0 && elementText.Length < 100)
                {
                    // Tab and TabItem elements are always tabs
                    if (controlType == ControlType.TabItem || controlType == ControlType.Tab)
                    {
                        isTab = true;
                    }
                    // Buttons with tab patterns
                    else if (controlType == ControlType.Button && (className.Contains("Tab") || parentContext.Contains("Tab")))
                    {
                        isTab = true;
                    }
                    // List items near the top of the tree
                    else if (controlType == ControlType.ListItem && depth < 5)
                    {
                        isTab = true;
                    }
                    // Text elements near the top of the tree
                    else if (controlType == ControlType.Text && depth < 5)
                    {
                        isTab = true;
                    }
                    // Custom elements with Tab in className
                    else if (controlType == ControlType.Custom && className.Contains("Tab"))
                    {
                        isTab = true;
                    }
                }
                
                if (isTab)
                {
                    // Stored trimmed; the chrome-label filter runs only after the whole tab pass
                    // has finished.
                    possibleTabs.Add((elementText.Trim(), info));
                }
                
                // Always try to get children to find nested tabs
                if (depth < 6)
                {
                    try
                    {
                        var children = node.FindAllChildren();
                        // A node with 150 or more children is not expanded in this pass; for
                        // example, a list of 200 items contributes none of its items here.
                        if (children != null && children.Length < 150)
                        {
                            // Inside a Tab-classed container, its info string is inherited by
                            // every descendant until a deeper Tab-classed node replaces it.
                            var newParentContext = className.Contains("Tab") ? info : parentContext;
                            
                            foreach (var child in children)
                            {
                                FindAllPossibleTabs(child, depth + 1, newParentContext);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure here abandons only this node's children; siblings and
                        // candidates already collected are kept.
                        _logger.Debug($"EditorFileCollector: Error in FindAllPossibleTabs at depth {depth}: {ex.Message}");
                    }
                }
            }
            
            // SECONDARY METHOD: Find other file-like elements (if needed)
            void FindOtherFiles(AutomationElement node, int depth)
            {
                // Depths 0 to 7 are examined, one level deeper than the tab pass, and the pass
                // ends once the shared counter exceeds 700.
                if (depth > 7 || elementCount > 700) 
                    return;
                
                elementCount++;
                
                // Cycle detection
                var key = GetElementKey(node);
                // Add returns false for a key already seen, so an element reached twice is
                // processed once. Elements keyed by a fresh GUID never match an earlier key.
                if (!visited.Add(key)) 
                    return;
                
                var controlType = node.Properties.ControlType.ValueOrDefault;
                
                // Skip obvious non-file elements
                if (SkipControlTypes.Contains(controlType) || 
                    controlType == ControlType.Separator || 
                    controlType == ControlType.ScrollBar || 
                    controlType == ControlType.Thumb)
                    return;
                
                // Skip group/pane areas that aren't file explorers
                if (depth > 4)
                {
                    // Beyond depth 4, group and pane containers are pruned with their whole
                    // subtree unless their name contains Explorer, Files or Folder, or their class
                    // name contains Tree or Explorer. These substring checks are case-sensitive.
                    if (controlType == ControlType.Group || controlType == ControlType.Pane)
                    {
                        var className = node.Properties.ClassName.ValueOrDefault ?? "";
                        var name = node.Properties.Name.ValueOrDefault ?? "";
                        
                        // Only traverse if it looks like a file explorer
                        if (!name.Contains("Explorer") && !name.Contains("Files") && !className.Contains("Tree") && !className.Contains("Explorer") && !name.Contains("Folder"))
                            return;
                    }
                }

                // Look for file-like elements (excluding tabs as they're handled separately)
                if (controlType != ControlType.TabItem && FileControlTypes.Contains(controlType))
                {
                    // TabItems are left to the tab pass, where the chrome filter applies. Every
                    // other type in FileControlTypes is added here without that filter, as long as
                    // the trimmed text is at most 200 characters.
                    var elementText = GetElementText(node);
                    if (!string.IsNullOrWhiteSpace(elementText))
                    {
                        var text = elementText.Trim();
                        
                        // Allow other file-like elements (filenames, paths, etc)
                        if (!string.IsNullOrEmpty(text) && text.Length <= 200)
                        {
                            allFileNames.Add(text);
                        }
                    }
                }

                // Traverse children with conservative limits
                if (depth < 7)
                {
                    try
                    {
                        var children = node.FindAllChildren();
                        if (children != null && children.Length > 0)
                        {
                            foreach (var child in children)
                            {
                                FindOtherFiles(child, depth + 1);
                                // Stops iterating siblings as soon as the shared budget is
                                // exceeded, instead of calling into each remaining child only to
                                // return.
                                if (elementCount > 700) break; // Global element limit
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Debug($"EditorFileCollector: Error in FindOtherFiles at depth {depth}: {ex.Message}");
                    }
                }
            }

            // Run primary method first
            FindAllPossibleTabs(rootElement, 0, "");
            
            // Add tab candidates, skipping editor chrome labels
            foreach (var (name, info) in possibleTabs)
            {
                // The filter is a lower-case substring test, so Close Editor and Terminal 1 are
                // both dropped.
                var trimmedName = name.Trim();
                var lowerName = trimmedName.ToLower();
                if (
                    !lowerName.Contains("close") &&
                    !lowerName.Contains("split") &&
                    !lowerName.Contains("menu") &&
                    !lowerName.Contains("more") &&
                    !lowerName.Contains("open editors") &&
                    !lowerName.Contains("...") &&
                    !lowerName.Contains("section") &&
                    !lowerName.Contains("outline") &&
                    !lowerName.Contains("timeline") &&
                    !lowerName.Contains("terminal")
                )
                {
                    allFileNames.Add(trimmedName);
                }
            }
            
            // Run secondary method to find other file elements
            FindOtherFiles(rootElement, 0);

            // Ordinal sort gives an order that does not depend on culture; for example, Z.cs sorts
            // before a.cs.
            var results = allFileNames.OrderBy(s => s, StringComparer.Ordinal).ToArray();
            overallStopwatch.Stop();
            
            _logger.Info($"EditorFileCollector: Completed in {overallStopwatch.ElapsedMilliseconds}ms, traversed {elementCount} elements, found {results.Length} items");

            if (results.Length == 0)
            {
                return null;
            }
            return new Extraction { AxTexts = results };
        }

        /// <summary>
        /// Builds the visited-set key. It first tries the runtime ID parts joined with dots, so
        /// [42, 7, 3] gives 42.7.3. Otherwise it uses window handle and name, and as a last resort
        /// a fresh GUID, so that element counts as new every time.
        /// </summary>
        private static string GetElementKey(AutomationElement element)
        {
            try
            {
                // Try to use runtime ID first
                var runtimeId = element.Properties.RuntimeId.ValueOrDefault;
                if (runtimeId != null && runtimeId.Length > 0)
                {
                    return string.Join(".", runtimeId);
                }
                
                // Fallback to handle + name
                var handle = element.Properties.NativeWindowHandle.ValueOrDefault;
                var name = element.Properties.Name.ValueOrDefault ?? "";
                if (handle != IntPtr.Zero)
                {
                    return $"{handle}:{name}";
                }
            }
            catch { }
            
            // Last resort - random GUID
            return Guid.NewGuid().ToString();
        }

        /// <summary>
        /// Returns the first non-blank value of Name, the Value pattern's value and HelpText. Any
        /// automation exception yields null.
        /// </summary>
        private static string? GetElementText(AutomationElement element)
        {
            try
            {
                // Try Name first (most reliable)
                var name = element.Properties.Name.ValueOrDefault;
                if (!string.IsNullOrWhiteSpace(name)) return name;
                
                // Try Value pattern
                var valuePattern = element.Patterns.Value.PatternOrDefault;
                if (valuePattern != null)
                {
                    var value = valuePattern.Value.ValueOrDefault;
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
                
                // Try HelpText as last resort
                var helpText = element.Properties.HelpText.ValueOrDefault;
                if (!string.IsNullOrWhiteSpace(helpText)) return helpText;
            }
            catch { }
            
            return null;
        }

        /// <summary>
        /// Lower-cases both inputs and every list entry and uses substring matching, so the app
        /// name main.cs - Visual Studio Code matches visual studio code. Empty inputs never match.
        /// </summary>
        private static bool IsSupported(string appName, string processName)
        {
            var name = appName.ToLowerInvariant();
            var proc = processName.ToLowerInvariant();

            foreach (var entry in DefaultSupportedEditors())
            {
                // Check process names using contains matching
                if (entry.ProcessNames.Any(p => !string.IsNullOrEmpty(proc) && proc.Contains(p.ToLowerInvariant())))
                    return true;

                // Check name matches using contains
                if (entry.NameMatches.Any(n => !string.IsNullOrEmpty(name) && name.Contains(n.ToLowerInvariant())))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Rebuilt on every IsSupported call. Each editor entry needs both a process-name list and
        /// an app-name list.
        /// </summary>
        private static IReadOnlyList<SupportedEditor> DefaultSupportedEditors() => new List<SupportedEditor>
        {
            new(new[] { "cursor" }, new[] { "cursor" }),
            new(
                new[] { "code", "code - insiders" }, 
                new[] { "visual studio code", "vs code", "vscode" }),
            new(new[] { "windsurf" }, new[] { "windsurf" }),
            new(new[] { "antigravity" }, new[] { "antigravity" }),
        };
    }
