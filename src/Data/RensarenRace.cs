/*
 * Defines the races China as 0 and Europe as 1, each with an alias.
 */
namespace RENSAREN.Data
{
    /// <summary>Playable faction / race.</summary>
    public enum RensarenRace
    {
        China,
        Europe,
        Chinese = China,
        European = Europe
    }
}
