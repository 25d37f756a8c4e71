/*
 * Enumerates rotation modes with explicit values from None through Free.
 */
namespace PelmeTix.Domain;

public enum RotationMode
{
   None     = 0,
   Step90   = 1,
   Step45   = 2,
   Step15   = 3,
   Step5    = 4,
   CustomStep = 5,
   List     = 6,
   Free     = 7,
}
