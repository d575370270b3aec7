/*
 * Public four-value enum with Normal as the zero default, followed by Good, Warn and Danger.
 */
namespace GarleZa.UI;

public enum ReadoutTone
{
    Normal,
    Good,
    Warn,
    Danger
}
