/*
 * Length and count limits for corporate Draw.io palettes and the profiles, keys and style strings
 * they hold.
 */
namespace VALLALIO.CyleRa.Contracts;

public static class DrawioCorporateCatalogContract
{
    public const int MaxPaletteNameLength = 120;
    public const int MaxProfileNameLength = 120;
    public const int MaxProfileKeyLength = 80;
    public const int MaxStyleLength = 2048;
    public const int MaxProfilesPerPalette = 200;
}
