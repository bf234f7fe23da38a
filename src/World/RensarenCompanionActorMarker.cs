/*
 * Empty sealed component whose only effect is its presence on a GameObject.
 */
using UnityEngine;

namespace RENSAREN.World
{
    public sealed class RensarenCompanionActorMarker : MonoBehaviour
    {
    }
}
