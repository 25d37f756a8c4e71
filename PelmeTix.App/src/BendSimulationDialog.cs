using System.Windows;
using PelmeTix.Domain;
using PelmeTix.Dxf.Sketching;

namespace PelmeTix.App;

/// <summary>
/// Díl ve 3D s ručním ohýbáním: okno s <see cref="Part3DView"/> nad geometrií dílu a tloušťkou
/// plechu. Ohyby a rozvin počítá sám pohled (<c>HandBendSimulation</c>); výkresy z pohledu (rozvin, výkres
/// z modelu) předává <c>drawingCreated</c>.
/// </summary>
public sealed class BendSimulationDialog : Window
{
    public BendSimulationDialog(PartGeometry geometry, double thicknessMm, Action<Sketch, string> drawingCreated)
    {
        Title = L.T("Díl ve 3D – simulace ohýbání");
        Width = Math.Min(1280, SystemParameters.WorkArea.Width - 40);
        Height = Math.Min(860, SystemParameters.WorkArea.Height - 40);
        Ui.DialogLook(this);
        var view = new Part3DView(geometry, thicknessMm);
        view.DrawingCreated += drawingCreated;
        Content = view;
    }
}
