namespace RENSAREN.Core
{
    /// <summary>
    /// Coarse device tiers for mobile UI density, control sizing, and pinch-zoom policy.
    /// Distinct from <see cref="RENSAREN.Data.RensarenRace"/> (in-game playable faction on the character select screen).
    /// </summary>
    public enum BraviTraleDeviceTier
    {
        /// <summary>Desktop or non-touch editor runs.</summary>
        Desktop = 0,

        /// <summary>Small phone.</summary>
        SmallPhone = 1,

        /// <summary>Standard phone.</summary>
        StandardPhone = 2,

        /// <summary>Foldable unfolded or mini-tablet.</summary>
        FoldableOrMiniTablet = 3,

        /// <summary>Large tablet.</summary>
        LargeTablet = 4,
    }
}
