/*
 * Defines eight monster states, numbered implicitly from Idle as 0 to Respawning as 7.
 */
namespace RENSAREN.World
{
    public enum RensarenMonsterState
    {
        Idle,
        Patrol,
        Chase,
        Attack,
        Returning,
        Controlled,
        Dead,
        Respawning,
    }
}
