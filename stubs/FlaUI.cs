// Stand-in for FlaUI (UI Automation), which needs Windows and which no registry here serves: only
// the members that the bridge calls, under FlaUI's namespaces. The desktop it shows is read from
// the JSON file named by DESKTOP_JSON, again at each FocusedElement call:
// {"windows": [element...]}, where an element is {"controlType", "name", "className", "helpText",
// "processId", "value", "readOnly", "selection": [start, end], "focused", "children": [...]}, all
// optional. processId is inherited from the nearest ancestor; "value" gives the Value pattern;
// "selection" gives the Text pattern over "value". The runtime id is the element's place in the
// tree. Windows have no parent.
using System.Text.Json;
using FlaUI.Core;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;
using FlaUI.Core.Patterns;

namespace FlaUI.Core.Definitions
{
    /// <summary>
    /// Holds fewer names than FlaUI's ControlType, which also has members such as CheckBox,
    /// ComboBox, List and Hyperlink, so a "controlType" in the desktop file outside this list makes
    /// Enum.Parse throw.
    /// </summary>
    public enum ControlType
    {
        Unknown, Button, Custom, Document, Edit, Group, Image, ListItem, MenuBar, MenuItem, Pane,
        ScrollBar, Separator, StatusBar, Tab, TabItem, Text, Thumb, ToolBar, Tree, TreeItem, Window
    }

    public enum TextPatternRangeEndpoint { Start, End }
}

namespace FlaUI.Core
{
    /// <summary>A property that an element may or may not support.</summary>
    public class AutomationProperty<T>
    {
        private readonly T value;
        private readonly bool isSupported;

        public AutomationProperty(T value, bool isSupported)
        {
            this.value = value;
            this.isSupported = isSupported;
        }

        /// <summary>
        /// An unsupported property throws InvalidOperationException in this stub, where FlaUI
        /// throws its PropertyNotSupportedException.
        /// </summary>
        public T Value => isSupported ? value : throw new InvalidOperationException("Property not supported");
        public T ValueOrDefault => isSupported ? value : default!;
    }

    /// <summary>A pattern that an element may or may not support.</summary>
    public class AutomationPattern<T> where T : class
    {
        public AutomationPattern(T? pattern) => PatternOrDefault = pattern;

        public T? PatternOrDefault { get; }

        public bool TryGetPattern(out T pattern)
        {
            pattern = PatternOrDefault!;
            return pattern != null;
        }
    }
}

namespace FlaUI.Core.Patterns
{
    public interface IValuePattern
    {
        AutomationProperty<string> Value { get; }
        AutomationProperty<bool> IsReadOnly { get; }
    }

    public interface ITextPattern
    {
        ITextRange DocumentRange { get; }
        ITextRange[] GetSelection();
    }

    public interface ITextRange
    {
        string GetText(int maxLength);
        ITextRange Clone();
        void MoveEndpointByRange(TextPatternRangeEndpoint srcEndPoint, ITextRange targetRange, TextPatternRangeEndpoint targetEndPoint);
    }

    internal sealed class ValuePattern : IValuePattern
    {
        public ValuePattern(string value, bool readOnly)
        {
            Value = new AutomationProperty<string>(value, true);
            IsReadOnly = new AutomationProperty<bool>(readOnly, true);
        }

        public AutomationProperty<string> Value { get; }
        public AutomationProperty<bool> IsReadOnly { get; }
    }

    internal sealed class TextPattern : ITextPattern
    {
        private readonly string text;
        private readonly int selectionStart, selectionEnd;

        public TextPattern(string text, int selectionStart, int selectionEnd)
        {
            this.text = text;
            this.selectionStart = Math.Max(0, Math.Min(selectionStart, text.Length));
            this.selectionEnd = Math.Max(this.selectionStart, Math.Min(selectionEnd, text.Length));
        }

        public ITextRange DocumentRange => new TextRange(text, 0, text.Length);
        public ITextRange[] GetSelection() => [new TextRange(text, selectionStart, selectionEnd)];
    }

    /// <summary>A span of the element's text, by character offsets.</summary>
    internal sealed class TextRange : ITextRange
    {
        private readonly string text;
        private int start, end;

        public TextRange(string text, int start, int end)
        {
            this.text = text;
            this.start = start;
            this.end = end;
        }

        public string GetText(int maxLength)
        {
            var length = maxLength < 0 ? end - start : Math.Min(maxLength, end - start);
            return text.Substring(start, length);
        }

        public ITextRange Clone() => new TextRange(text, start, end);

        /// <summary>Moving one endpoint past the other collapses the range there.</summary>
        public void MoveEndpointByRange(TextPatternRangeEndpoint srcEndPoint, ITextRange targetRange, TextPatternRangeEndpoint targetEndPoint)
        {
            var target = (TextRange)targetRange;
            var offset = targetEndPoint == TextPatternRangeEndpoint.Start ? target.start : target.end;
            if (srcEndPoint == TextPatternRangeEndpoint.Start)
            {
                start = offset;
                end = Math.Max(end, offset);
            }
            else
            {
                end = offset;
                start = Math.Min(start, offset);
            }
        }
    }
}

namespace FlaUI.Core.AutomationElements
{
    public class AutomationElementProperties
    {
        internal AutomationElementProperties(JsonElement json, int? processId, int[] runtimeId, bool isWindow)
        {
            // Without "controlType" an element gets Window at the top level and Custom below it,
            // whereas FlaUI reports the type that UI Automation gives.
            var controlType = isWindow ? Definitions.ControlType.Window : Definitions.ControlType.Custom;
            if (json.TryGetProperty("controlType", out var type))
                controlType = (ControlType)Enum.Parse(typeof(ControlType), type.GetString()!);
            ControlType = new AutomationProperty<ControlType>(controlType, true);
            Name = StringProperty(json, "name");
            ClassName = StringProperty(json, "className");
            HelpText = StringProperty(json, "helpText");
            ProcessId = new AutomationProperty<int>(processId ?? 0, processId != null);
            RuntimeId = new AutomationProperty<int[]>(runtimeId, true);
            // The native window handle is never supported in this stub, whereas FlaUI returns the
            // handle of elements that are backed by a window.
            NativeWindowHandle = new AutomationProperty<IntPtr>(IntPtr.Zero, false);
        }

        public AutomationProperty<ControlType> ControlType { get; }
        public AutomationProperty<string> Name { get; }
        public AutomationProperty<string> ClassName { get; }
        public AutomationProperty<string> HelpText { get; }
        public AutomationProperty<int> ProcessId { get; }
        public AutomationProperty<int[]> RuntimeId { get; }
        public AutomationProperty<IntPtr> NativeWindowHandle { get; }

        private static AutomationProperty<string> StringProperty(JsonElement json, string key)
        {
            return json.TryGetProperty(key, out var value)
                ? new AutomationProperty<string>(value.GetString()!, true)
                : new AutomationProperty<string>(null!, false);
        }
    }

    public class AutomationElementPatterns
    {
        internal AutomationElementPatterns(JsonElement json)
        {
            IValuePattern? value = null;
            ITextPattern? text = null;
            if (json.TryGetProperty("value", out var valueJson))
            {
                var content = valueJson.GetString() ?? "";
                value = new ValuePattern(content, json.TryGetProperty("readOnly", out var readOnly) && readOnly.GetBoolean());
                if (json.TryGetProperty("selection", out var selection))
                    text = new TextPattern(content, selection[0].GetInt32(), selection[1].GetInt32());
            }
            Value = new AutomationPattern<IValuePattern>(value);
            Text = new AutomationPattern<ITextPattern>(text);
        }

        public AutomationPattern<IValuePattern> Value { get; }
        public AutomationPattern<ITextPattern> Text { get; }
    }

    /// <summary>One element of the desktop file, with its parent and children.</summary>
    public class AutomationElement
    {
        private readonly AutomationElement[] children;

        internal AutomationElement(JsonElement json, AutomationElement? parent, int? inheritedProcessId, int[] runtimeId)
        {
            Parent = parent;
            int? processId = json.TryGetProperty("processId", out var pid) ? pid.GetInt32() : inheritedProcessId;
            Properties = new AutomationElementProperties(json, processId, runtimeId, parent == null);
            Patterns = new AutomationElementPatterns(json);
            IsFocused = json.TryGetProperty("focused", out var focused) && focused.GetBoolean();
            children = json.TryGetProperty("children", out var list)
                ? list.EnumerateArray().Select((child, i) => new AutomationElement(child, this, processId, [.. runtimeId, i])).ToArray()
                : [];
        }

        public AutomationElementProperties Properties { get; }
        public AutomationElementPatterns Patterns { get; }
        public AutomationElement? Parent { get; }
        internal bool IsFocused { get; }

        /// <summary>
        /// Returns the same array built when the file was read, so it does not follow later changes
        /// to the file; FlaUI asks UI Automation for the current children on each call.
        /// </summary>
        public AutomationElement[] FindAllChildren() => children;

        internal AutomationElement? FindFocused()
        {
            return IsFocused ? this : children.Select(child => child.FindFocused()).FirstOrDefault(found => found != null);
        }
    }
}

namespace FlaUI.UIA3
{
    public class UIA3Automation : IDisposable
    {
        /// <summary>
        /// The first element marked focused in the desktop file; null when there is no file or
        /// no focused element.
        /// </summary>
        public AutomationElement? FocusedElement()
        {
            var path = Environment.GetEnvironmentVariable("DESKTOP_JSON");
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return null;
            using var desktop = JsonDocument.Parse(File.ReadAllText(path));
            if (!desktop.RootElement.TryGetProperty("windows", out var windows))
                return null;
            return windows.EnumerateArray()
                .Select((window, i) => new AutomationElement(window.Clone(), null, null, [i]))
                .Select(window => window.FindFocused())
                .FirstOrDefault(found => found != null);
        }

        /// <summary>
        /// Does nothing in this stub; FlaUI's Dispose releases its UI Automation COM objects.
        /// </summary>
        public void Dispose() { }
    }
}
