/*
 * A planned resin support column: X/Y are the pixel column and row on the mask, Top is the last
 * free layer below the model contact, and a Diameter of 0 means the settings' default shaft.
 */
namespace DorlaLix.Core;

public sealed record ResinSupportColumn(int X, int Y, int Top, double Diameter);
