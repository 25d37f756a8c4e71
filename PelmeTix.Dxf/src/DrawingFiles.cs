namespace PelmeTix.Dxf;

/// <summary>
/// Které soubory aplikace dokáže importovat jako výkres.
/// </summary>
public static class DrawingFiles
{
    /// <summary>True pro DXF, SVG a LightBurn projekty.</summary>
    public static bool IsImportable(string path) =>
        path.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase)
        || SvgImporter.IsSvg(path)
        || LightBurnImporter.IsLightBurn(path);

    /// <summary>Soubory ve složce, které lze importovat jako výkres.</summary>
    public static IEnumerable<string> Enumerate(string folder, System.IO.SearchOption option) =>
        System.IO.Directory.EnumerateFiles(folder, "*", option)
            .Where(IsImportable);

    /// <summary>Filtr souborů obrázků pro dialog (PNG, JPEG, JFIF, BMP, GIF, TIFF, WEBP).</summary>
    public static string ImageFilter =>
        L.T("Obrázky (*.png, *.jpg, *.jfif, *.bmp, *.gif, *.tif, *.webp)|*.png;*.jpg;*.jpeg;*.jfif;*.jpe;*.bmp;*.gif;*.tif;*.tiff;*.webp" +
        "|Všechny soubory (*.*)|*.*");

    /// <summary>
    /// Filtr pro otevření výkresu nebo obrázku v jednom dialogu.
    /// </summary>
    public static string DrawingOrImageFilter =>
        L.T("Výkresy a obrázky (*.dxf, *.svg, *.lbrn2, *.png, *.jpg…)|*.dxf;*.svg;*.svgz;*.lbrn2;*.lbrn;" +
        "*.png;*.jpg;*.jpeg;*.jfif;*.jpe;*.bmp;*.gif;*.tif;*.tiff;*.webp" +
        "|Obrázky (*.png, *.jpg, *.jfif, *.bmp, *.gif, *.tif, *.webp)|*.png;*.jpg;*.jpeg;*.jfif;*.jpe;*.bmp;*.gif;*.tif;*.tiff;*.webp" +
        "|Všechny soubory (*.*)|*.*");

    /// <summary>
    /// True pro rastrové obrázky podle přípony souboru.
    /// </summary>
    public static bool IsImage(string path)
    {
        // Path.GetExtension keeps the leading dot and returns an empty string when there is no
        // extension, so extensionless files are never images. The list must stay in step with the
        // patterns in ImageFilter and DrawingOrImageFilter, including the aliases .jpe, .jfif and
        // .tiff.
        var ext = System.IO.Path.GetExtension(path).ToLowerInvariant();
        return ext is ".png" or ".jpg" or ".jpe" or ".bmp" or ".gif" or ".tif"
            or ".jpeg" or ".jfif" or ".tiff" or ".webp";
    }

    /// <summary>Filtr ukazovaný v dialogu pro otevření výkresu – vedle DXF i SVG a LightBurn.</summary>
    public static string OpenFilter =>
        L.T("Výkresy DXF, SVG a LightBurn (*.dxf, *.svg, *.lbrn2)|*.dxf;*.svg;*.svgz;*.lbrn2;*.lbrn" +
        "|Výkres DXF (*.dxf)|*.dxf" +
        "|Výkres SVG (*.svg)|*.svg;*.svgz" +
        "|Projekt LightBurn (*.lbrn2, *.lbrn)|*.lbrn2;*.lbrn" +
        "|Všechny soubory (*.*)|*.*");

    /// <summary>Filtr ukazovaný v dialogu pro uložení výkresu jako SVG.</summary>
    public static string SvgSaveFilter =>
        L.T("Výkres SVG (*.svg)|*.svg|Všechny soubory (*.*)|*.*");
}
