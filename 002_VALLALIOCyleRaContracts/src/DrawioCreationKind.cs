/*
 * Ways a diagram can be created; explicit values keep each member's number fixed even if members
 * are reordered.
 */
namespace VALLALIO.CyleRa.Contracts;

public enum DrawioCreationKind
{
    New = 0,
    Import = 1,
    Duplicate = 2
}
