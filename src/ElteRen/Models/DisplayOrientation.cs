/*
 * Orientation values as distinct bit flags over uint, None being zero.
 */
namespace ElteRen.Models;

public enum DisplayOrientation : uint
{
    None = 0,
    Landscape = 1,
    Portrait = 2,
    LandscapeFlipped = 4,
    PortraitFlipped = 8,
}
