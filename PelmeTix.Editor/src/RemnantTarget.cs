/*
 * Three remnant targets: Project, Warehouse and DxfFolder; Project is zero.
 */
namespace PelmeTix.Editor;

public enum RemnantTarget
{
    Project,
    Warehouse,
    DxfFolder,
}
