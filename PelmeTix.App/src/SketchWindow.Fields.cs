/*
 * Fields holding the sketch window's state: the editor and canvas, the input boxes and toggles of
 * its panels, and tables that map 2D tools, constraint kinds (keys set up front with null buttons)
 * and 3D tools to their toggle buttons. The window state and canvas view saved before entering 3D
 * sit beside the 3D view itself. SyncTools3D reconciles these buttons with whether the 3D view is
 * showing and which 3D and 2D tools are active, so only one toolbar shows a selection.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Controls.Primitives; using System.Windows.Input; using System.Windows.Media; using PelmeTix.Editor; using PelmeTix.Editor.Sketching; using PelmeTix.Dxf; using PelmeTix.Dxf.Sketching; namespace PelmeTix.App{public sealed partial class SketchWindow:Window{readonly SketchEditor _editor;readonly SketchCanvas _canvas;readonly Func<IReadOnlyList<StandardPartResult>,string> _send;readonly TextBox _command;readonly TextBlock _prompt,_message,_note,_coords,_contours,_selectionInfo;readonly TextBox _name,_quantity,_dimValue;readonly StackPanel _dimPanel;readonly CheckBox _ortho,_snap;readonly TextBox _gridSize;ToggleButton _gridVisible,_gridSnapOn,_objectSnapOn,_toggle3d;Grid _drawingHost;Border _sep3d;ToggleButton _primButton;readonly Dictionary<Part3DView.Tool3D,ToggleButton> _tools3d=new Dictionary<Part3DView.Tool3D,ToggleButton>();UIElement _sidePanel,_palettePanel;WindowState _stateBefore3d;(double X,double Y,double Z)? _canvasViewBefore3d;Part3DView _view3d;readonly ComboBox _polar;readonly StackPanel _props;readonly TextBox _offset;SketchEntity _propsFor;readonly Dictionary<SketchTool,ToggleButton> _toolButtons=new Dictionary<SketchTool,ToggleButton>();readonly Dictionary<ConstraintKind,ToggleButton> _relateButtons=new Dictionary<ConstraintKind,ToggleButton>{{ConstraintKind.Coincident,null},{ConstraintKind.Perpendicular,null},{ConstraintKind.Tangent,null},{ConstraintKind.Parallel,null},{ConstraintKind.Horizontal,null},{ConstraintKind.Vertical,null},{ConstraintKind.Equal,null},{ConstraintKind.Symmetric,null},{ConstraintKind.Fix,null}};readonly ComboBox _orientation;readonly CheckBox _intelli;readonly TextBlock _dof;readonly StackPanel _variables;readonly TextBox _dimName;readonly CheckBox _dimDriving;string _variablesKey;readonly UnitFormatter _units;readonly int _defaultQuantity;string _path;bool _sent;readonly TextBox _dx,_dy,_angle,_scale,_cols,_rows,_pitchX,_pitchY,_polarCount,_polarX,_polarY,_fillW,_fillH,_fillGap;readonly Popup _flyout;readonly WrapPanel _drawBar;ToggleButton _flyoutOwner;readonly Style _iconToggleStyle;Button _themeButton;bool _dark;readonly Action<bool> _themeChanged;readonly Action<SketchPreferences> _preferencesChanged;readonly Canvas _overlay;readonly TextBox _inline;readonly List<Guid> _inlineQueue=new List<Guid>();readonly List<(int Index,Border Circle)> _swatches=new List<(int Index,Border Circle)>();int _inlineIndex;string _lastMeasure;ToggleButton _relationsToggle;ComboBox _fontBox;double _wandLevel=100.0;RadioButton _modeCut,_modeFill;ToggleButton _hideColor,_lockColor;bool _updatingMode;readonly WrapPanel _textBar;readonly StackPanel _sizeBar;readonly TextBox _sizeW,_sizeH;readonly ToggleButton _sizeLock;readonly Border _toast;System.Windows.Threading.DispatcherTimer _toastTimer;

// Mostra/oculta os controles do 3D e marca a ferramenta ativa em funcao do modo.
void SyncTools3D()
{
    // 3D counts as on only when a view exists and is visible, so a hidden view behaves like plain
    // 2D.
    bool on=_view3d!=null&&_view3d.Visibility==Visibility.Visible;
    // These two fields may still be unset, so they are null-checked before use.
    if(_sep3d!=null)_sep3d.Visibility=on?Visibility.Visible:Visibility.Collapsed;
    if(_primButton!=null)_primButton.Visibility=on?Visibility.Visible:Visibility.Collapsed;
    // With no view, this falls back to None, which leaves every 3D button unchecked.
    var active=_view3d?.CurrentTool3D??Part3DView.Tool3D.None;
    foreach(var kv in _tools3d)
    {
        kv.Value.Visibility=on?Visibility.Visible:Visibility.Collapsed;
        // Only the active tool's button is checked, and only while 3D is on, even if the hidden
        // view still holds a tool.
        kv.Value.IsChecked=on&&kv.Key==active;
    }
    bool sketching=on&&active!=Part3DView.Tool3D.None;
    // While a 3D tool is active, every 2D tool button is cleared; otherwise only the editor's
    // current tool is checked.
    foreach(var kv2 in _toolButtons)kv2.Value.IsChecked=!sketching&&kv2.Key==_editor.Tool;
    // The prompt is blank while a 3D tool is active; otherwise it shows the editor's prompt.
    _prompt.Text=sketching?"":_editor.Prompt;
}
}}
