namespace RENSAREN.World
{
    /// <summary>Another player's character, as a world-map selection can name it.</summary>
    public class RensarenNetworkCharacter
    {
    }
}
