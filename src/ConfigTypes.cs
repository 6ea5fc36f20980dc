/*
 * Configuration kinds; None is zero, the enum's default value.
 */
using GisCore.Configuration;

namespace GpsPlugin
{
    public enum ConfigTypes
    {
        None = 0,
        Serial = 1,
        File = 2,
        BlackBox = 3
    }
}
