namespace RENSAREN.Data
{
    /// <summary>
    /// Values of <see cref="RensarenQuestProgressEntry.state"/>. A quest with no progress entry is
    /// Available; completing it hands out the rewards, so Completed and Awarded are one state.
    /// </summary>
    public enum RensarenQuestState
    {
        Available = 0,
        Active = 1,
        Turn = 2,
        Completed = 3,
        Awarded = Completed,
    }
}
