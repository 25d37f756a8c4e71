using PelmeTix.Dxf;

namespace PelmeTix.App;

/// <summary>
/// Postprocesory G-kódu na výběr: vestavěné z <see cref="GCodePost.BuiltIn"/> a za nimi vlastní
/// profily uživatele (ty drží nastavení, <c>AppSettings.GCodeCustomPosts</c>).
/// </summary>
public static class PostCatalog
{
    /// <summary>Vlastní profily, jak je má nastavení; editor je sem dosadí před úpravou.</summary>
    public static IReadOnlyList<GCodePost> Custom { get; set; } = [];

    /// <summary>Vestavěné profily, pak vlastní; první je vždy <see cref="GCodePost.Default"/>.</summary>
    public static IReadOnlyList<GCodePost> All => [.. GCodePost.BuiltIn, .. Custom];

    /// <summary>Odebere vlastní profil daného jména (bez ohledu na velikost písmen); vestavěné zůstanou.</summary>
    public static void DeleteCustom(string name) =>
        Custom = Custom.Where(p => !string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)).ToList();
}
