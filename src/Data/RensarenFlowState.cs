/*
 * Defines the client front-door states. They are numbered implicitly in declaration order, from
 * PreLogo as 0 to InWorld as 9.
 */
namespace RENSAREN.Data
{
    /// <summary>Client front-door state.</summary>
    public enum RensarenFlowState
    {
        PreLogo,
        IntroRoc,
        TitleLogin,
        ServerSelect,
        CharSelect,
        RaceSelect,
        /// <summary>Create-Character China.</summary>
        CreateChina,
        /// <summary>Create-Character Europe.</summary>
        CreateEurope,
        LoadingToWorld,
        InWorld,
    }
}
