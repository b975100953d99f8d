/*
 * Holds a JSON-bound snapshot of the focused application and its text field, with nullable members
 * for data that may be absent.
 */
using System.Text.Json.Serialization;

public class Context {
  [JsonPropertyName("activeApplication")] public string? ActiveApplication { get; set; }

  [JsonPropertyName("activeApplicationBundleId")]
  public string? ActiveApplicationBundleId { get; set; }

  [JsonPropertyName("textFieldContent")] public string? TextFieldContent { get; set; }

  /// <summary>
  /// As plain ints these read as 0 when the JSON omits them, which cannot be told apart from a
  /// selection at offset 0.
  /// </summary>
  [JsonPropertyName("selectionStart")] public int SelectionStart { get; set; }
  [JsonPropertyName("selectionEnd")] public int SelectionEnd { get; set; }

  [JsonPropertyName("canPaste")] public bool CanPaste { get; set; }

  [JsonPropertyName("axTexts")] public string[]? AxTexts { get; set; }

  [JsonPropertyName("fileNames")] public string[]? FileNames { get; set; }

  [JsonPropertyName("slackUsers")] public string[]? SlackUsers { get; set; }

  [JsonPropertyName("deepContext")] public string? DeepContext { get; set; }

  [JsonPropertyName("focusedElementDescription")] public string? FocusedElementDescription { get; set; }
}
