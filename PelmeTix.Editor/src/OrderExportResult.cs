namespace PelmeTix.Editor;

/// <summary>
/// Výsledek zápisu zakázky.
/// </summary>
/// <param name="Order">Název zakázky.</param>
/// <param name="Folder">Složka, kam se zapsal.</param>
/// <param name="Files">Všechny soubory zápisu.</param>
/// <param name="SharedSheets">Počet archů sdílených s jinými zakázkami.</param>
public sealed record OrderExportResult(string Order, string Folder, IReadOnlyList<string> Files, int SharedSheets);
