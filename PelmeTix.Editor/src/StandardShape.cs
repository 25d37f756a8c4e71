/*
 * Fourteen standard shape kinds, from Rectangle, the zero default, to TaperedLug.
 */
namespace PelmeTix.Editor;

public enum StandardShape
{
    Rectangle,
    Circle,
    Ring,
    Triangle,
    RoundFlange,
    SquareFlange,
    LShape,
    UShape,
    Lug,
    BaseWithTwoLugs,
    SlopedSupport,
    GridPlate,
    TopRoundedPlate,
    TaperedLug,
}
