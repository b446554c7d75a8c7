/*
 * Defines the component source options and the dial sensitivity levels.
 */
namespace Hardware
{
    public enum ComponentSource
    {
        Database = 0,
        Turret = 1,
    }

    public enum EnumDialSensitivity
    {
        Coarse = 1,
        Fine = 4,
        XFine = 7,
    }
}
