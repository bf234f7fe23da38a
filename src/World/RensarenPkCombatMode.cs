namespace RENSAREN.World
{
    /// <summary>Player combat policy for PK gates.</summary>
    public enum RensarenPkCombatMode
    {
        /// <summary>
        /// Values are pinned explicitly, so stored or serialized numbers keep their meaning if
        /// members are reordered.
        /// </summary>
        Peace = 0,
        FreePvp = 1,
        Murder = 2,
    }
}
