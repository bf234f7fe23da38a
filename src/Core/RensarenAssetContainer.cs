/*
 * Declares an empty ScriptableObject type that adds no fields or behaviour of its own.
 */
using UnityEngine;

namespace RENSAREN.Core
{
    public class RensarenAssetContainer : ScriptableObject
    {
    }
}
