/*
 * Enumerations for mirror direction and kinds of hand-bend issue.
 */
namespace PelmeTix.Nesting;

public enum MirrorKind
{
    None,
    AcrossX,
    AcrossY,
}

public enum HandBendIssueKind
{
    Overlap,
    ClosedLoop,
    LineDoesNotSeparate,
}
