/*
 * Defines six weather kinds, numbered implicitly from Clear as 0 to Sandstorm as 5.
 */
namespace RENSAREN.World
{
    public enum RensarenWeatherKind
    {
        Clear,
        Cloudy,
        Rain,
        Storm,
        Snow,
        Sandstorm,
    }
}
