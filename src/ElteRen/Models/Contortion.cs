/*
 * The four contortion states a provider can report.
 */
namespace ElteRen.Models;

public enum Contortion
{
    Closed,
    Clamshell,
    Tent,
    Tablet,
}
