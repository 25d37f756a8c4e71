/*
 * Exposes a save-dialog filter for .lbrn2 projects and passes layout export to
 * SvgExporter.ExportLightBurn, returning that method's list unchanged.
 */
using System.Collections.Generic;
using PelmeTix.Domain;

namespace PelmeTix.Dxf
{
    public static class LightBurnExporter
    {
        public static string SaveFilter => L.T("Projekt LightBurn (*.lbrn2)|*.lbrn2|Všechny soubory (*.*)|*.*");

        /// <summary>
        /// Options default to null and are passed on as given, so any defaulting happens inside
        /// SvgExporter.ExportLightBurn.
        /// </summary>
        public static IReadOnlyList<string> ExportLayout(ProjectState state, string filePath, DxfExportOptions options = null)
        {
            return SvgExporter.ExportLightBurn(state, filePath, options);
        }
    }
}
