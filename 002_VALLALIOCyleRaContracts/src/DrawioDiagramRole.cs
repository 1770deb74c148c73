/*
 * Diagram access roles with explicit numbers that rise from Viewer 0 through Editor 1 to Owner 2.
 */
namespace VALLALIO.CyleRa.Contracts;

public enum DrawioDiagramRole
{
    Viewer = 0,
    Editor = 1,
    Owner = 2
}
