/*
 * Names three skeleton cut directions with fixed values zero to two.
 */
namespace PelmeTix.Domain;

public enum SkeletonCutDirection
{
   Across = 0,
   Along  = 1,
   Both   = 2,
}
