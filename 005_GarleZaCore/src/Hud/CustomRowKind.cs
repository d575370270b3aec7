/*
 * Four row kinds with explicit byte-sized values from 0 to 3.
 */
namespace GarleZa.Core.Hud;

public enum CustomRowKind : byte
{
    Stat = 0,
    Formula = 1,
    Bar = 2,
    Text = 3,
}
