using System.IO;
using PelmeTix.Domain;
using PelmeTix.Dxf;
using PelmeTix.Geometry;

namespace PelmeTix.Editor;

/// <summary>
/// Převod importovaného DXF souboru s uzavřeným obrysem na zbytek plechu.
/// </summary>
public static class RemnantImport
{
    /// <summary>
    /// Vrací zbytek plechu z největšího bezchybného obrysu v importovaném dokumentu.
    /// Materiál a tloušťka se vezmou ze šablony plechu; chybová zpráva je vyplněná, když z dokumentu
    /// nejde zbytek postavit.
    /// </summary>
    public static (SheetStock? Sheet, string? ErrorMessage) FromImport(DxfImportResult result, SheetStock? template)
    {
        ArgumentNullException.ThrowIfNull(result);

        // Only parts without errors qualify; an empty list returns an error message naming the
        // file instead of a sheet.
        var candidates = result.Parts.Where(p => !p.HasErrors).ToList();
        if (candidates.Count == 0)
        {
            return (null, L.T("V souboru {0} není žádný uzavřený obrys, který by šlo použít jako zbytek plechu.",
                Path.GetFileName(result.FilePath)));
        }

        // Při více obrysech v jednom souboru bereme ten největší.
        ImportedPart chosen = candidates.OrderByDescending(p => p.Geometry.AreaMm2).First();

        // The name is built from the file name without extension, so two files with the same base
        // name give the same remnant name.
        string name = L.T("Zbytek {0}", Path.GetFileNameWithoutExtension(result.FilePath));
        // Without a template, thickness falls back to 2.0 and material to "Mild Steel".
        double thickness = template?.ThicknessMm ?? 2.0;
        string material = template?.Material ?? "Mild Steel";

        return (SheetStock.FromRemnant(name, chosen.Geometry, thickness, material, 1), null);
    }
}
