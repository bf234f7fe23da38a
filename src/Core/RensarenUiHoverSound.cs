/*
 * Plays the shared UI hover sound each time the pointer enters this object, when an audio manager
 * instance exists.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace RENSAREN.Core
{
    public class RensarenUiHoverSound : MonoBehaviour, IPointerEnterHandler
    {
        public void OnPointerEnter(PointerEventData eventData)
        {
            RensarenAudioManager.Instance?.PlayUiHover();
        }
    }
}
