namespace RENSAREN.World
{
    /// <summary>Mood signal for the portrait emote.</summary>
    public enum RensarenPortraitMood
    {
        /// <summary>
        /// Explicit values keep stored moods stable; new moods should take fresh numbers rather
        /// than reuse these.
        /// </summary>
        Normal = 0,
        Combat = 1,
        Hurt = 2,
        Berserk = 3,
        Joy = 4,
        Dead = 5,
    }
}
