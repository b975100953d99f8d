/*
 * Decides from a bundle ID or app name whether the target looks like Notion or Gemini, and
 * rewrites text captured from those apps. Each text method checks its input and returns a
 * (content, cursor) pair. When the input is empty or the cursor is out of range, the pair comes
 * back unchanged. The Notion path replaces one listed string that ends exactly at the cursor with
 * ". ". The Gemini path clears everything when the content starts with a listed prompt.
 */
namespace ZenviTro;
public static class AppSpecificTextProcessing
{
    /// <summary>
    /// アプリケーションがNotionであるかを判定します
    /// </summary>
    /// <param name="bundleId">アプリケーションのBundle ID</param>
    /// <param name="appName">アプリケーション名</param>
    /// <returns>Notionアプリケーションの場合はtrue、そうでなければfalse</returns>
    public static bool IsNotionApp(string bundleId, string appName)
    {
        // Returns false only when both inputs are null or empty. If just one is missing, it
        // becomes "" below, so a match on the other input still counts.
        if (string.IsNullOrEmpty(bundleId) && string.IsNullOrEmpty(appName))
        {
            return false;
        }
        
        string lowercaseBundleId = bundleId?.ToLowerInvariant() ?? "";
        string lowercaseAppName = appName?.ToLowerInvariant() ?? "";
        
        // This is a case-insensitive substring match. For example, a bundle ID of "com.x.Notion"
        // lowercases to contain "notion" and returns true.
        return lowercaseBundleId.Contains("notion") || lowercaseAppName.Contains("notion");
    }
    
    /// <summary>
    /// アプリケーションがGeminiであるかを判定します
    /// </summary>
    /// <param name="bundleId">アプリケーションのBundle ID</param>
    /// <param name="appName">アプリケーション名</param>
    /// <returns>Geminiアプリケーションの場合はtrue、そうでなければfalse</returns>
    public static bool IsGeminiApp(string bundleId, string appName)
    {
        // Only appName is checked here and bundleId is ignored, so the match depends entirely on
        // the name text.
        if (string.IsNullOrEmpty(appName))
        {
            return false;
        }
        
        // For example, an appName of "Gemini.Google.com - Browser" lowercases to contain
        // "gemini.google.com" and returns true.
        return appName.ToLowerInvariant().Contains("gemini.google.com");
    }
    
    public static (string Content, int CursorPosition) RemoveNotionPlaceholders(string content, int cursorPosition)
    {
        if (string.IsNullOrEmpty(content))
        {
            return (content, cursorPosition);
        }

        // This guard keeps the Substring calls below from throwing on a cursor outside 0..Length.
        if (cursorPosition < 0 || cursorPosition > content.Length)
        {
            return (content, cursorPosition);
        }

        // Entries are tried in list order and the first suffix match wins, so at most one
        // replacement is made per call.
        var placeholderTexts = new List<string>
        {
            "Add icon Add cover Add comment New page",
            "Write, press ‘space’ for AI, ‘/’ for commands…",
            "Heading 1",
            "Heading 2",
            "Heading 3",
            "Toggle",
            "To-do",
            "List",
            "Agregar un ícono Agregar portada Agregar comentario Nueva página",
            "Escribe, presiona 'Espacio' para la IA o '/' para los comandos...",
            "Encabezado 1",
            "Encabezado 2",
            "Encabezado 3",
            "Desplegable",
            "Lista",
            "Tarea",
            "アイコンを追加カバー画像を追加コメントを追加新規ページ",
            "AI機能は半角スペースキーを、コマンドは半角「/」か全角「；」を入力…",
            "見出し1",
            "見出し2",
            "見出し3",
            "リスト",
            "トグル",
            "ToDo"
        };

        // Only the text before the cursor is examined, so a listed string matches only when it
        // ends exactly at the cursor.
        var result = content.Substring(0, cursorPosition);
        foreach (var placeholderText in placeholderTexts)
        {
            if (result.EndsWith(placeholderText))
            {
                // Worked example: content "Heading 1xyz" with cursor 9. The prefix "Heading 1" is
                // removed and ". " is added, so the result is ". xyz".
                result = result.Substring(0, result.Length - placeholderText.Length) + ". ";
                var afterString = content.Substring(cursorPosition);
                var replacedString = result + afterString;
                
                // Continuing the example, the new cursor is 9 - 9 + 2 = 2, which places it right
                // after the inserted ". ".
                int adjustedCursorPosition = cursorPosition - placeholderText.Length + ". ".Length;
                
                return (replacedString, adjustedCursorPosition);
            }
        }

        return (content, cursorPosition);
    }

    public static (string Content, int CursorPosition) ProcessGeminiText(string content, int cursorPosition)
    {
        if (string.IsNullOrEmpty(content))
        {
            return (content, cursorPosition);
        }

        if (cursorPosition < 0 || cursorPosition > content.Length)
        {
            return (content, cursorPosition);
        }

        var placeholderPrefixes = new List<string>
        {
            "Enter a prompt for Gemini",
            "Describe your video",
            "Describe your image",
            "Let's write or build together",
            "What do you want to learn?",
            "What do you want to research?",
            "Gemini へのプロンプトを入力",
            "動画の説明を入力",
            "画像の説明を入力",
            "一緒に文章を書いたり、コンテンツを作成したりしましょう",
            "何について学習したいですか？",
            "調べたい内容を入力",
            "Ingresa una instrucción para Gemini",
            "Describe tu video",
            "Describe tu imagen",
            "Escribamos o creemos juntos",
            "¿Qué quieres aprender?",
            "¿Qué quieres investigar?"
        };

        // The whole content is tested from its start, regardless of the cursor. Any match clears
        // the text and sets the cursor to 0.
        foreach (var prefix in placeholderPrefixes)
        {
            if (content.StartsWith(prefix))
            {
                return ("", 0);
            }
        }

        return (content, cursorPosition);
    }
}
