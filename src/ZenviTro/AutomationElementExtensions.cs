/*
 * Walks from a UI Automation element up through its parents and returns the first one whose
 * control type is Window.
 */
namespace ZenviTro;
using FlaUI.Core.AutomationElements;
using FlaUI.Core.Definitions;

/// <summary>
/// AutomationElement用の拡張メソッド群
/// </summary>
public static class AutomationElementExtensions
{
    /// <summary>
    /// 指定された要素の親ウィンドウを取得します
    /// </summary>
    /// <param name="element">AutomationElement</param>
    /// <returns>親ウィンドウのAutomationElement、見つからない場合はnull</returns>
    public static AutomationElement GetParentWindow(this AutomationElement element)
    {
        var current = element;
        while (current != null)
        {
            // The starting element is tested first, so a window passed in returns itself. Reaching
            // a null parent ends the loop, and the method returns null.
            if (current.Properties.ControlType.Value == ControlType.Window)
            {
                return current;
            }
            current = current.Parent;
        }
        return null;
    }
}
