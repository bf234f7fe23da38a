/*
 * Defines the playable genders, with implicit values Male 0 and Female 1.
 */
namespace RENSAREN.Data
{
    /// <summary>Playable gender.</summary>
    public enum RensarenGender
    {
        Male,
        Female
    }
}
