using UnityEngine;
using RENSAREN.Core;

namespace RENSAREN.World
{
    /// <summary>
    /// Luôn giữ đối tượng con của nhân vật ở đúng vị trí Pelvis (cộng thêm offset).
    /// </summary>
    public class RensarenPelvisFollowAnchor : MonoBehaviour
    {
        /// <summary>
        /// Pins this object to the assembler's pelvis each frame, whatever transform it is parented
        /// under.
        /// </summary>
        RensarenCharacterAssembler _asm;
        Vector3 _extraLocalOffset;

        /// <param name="extraLocalOffset">Bù lệch tâm EFP không khớp node tâm trên RENSAREN (spine/root)</param>
        public void Init(RensarenCharacterAssembler asm, Vector3 extraLocalOffset)
        {
            _asm = asm;
            _extraLocalOffset = extraLocalOffset;
            // Syncs at once so the first frame does not show the object at its old local position.
            SyncNow();
        }

        void LateUpdate()
        {
            SyncNow();
        }

        void SyncNow()
        {
            // Without a parent there is no space to convert into, so the object is left where it
            // is.
            if (_asm == null || transform.parent == null) return;
            Vector3 wp = _asm.transform.TransformPoint(
                _asm.GetPelvisLocalPosition() + _extraLocalOffset);
            // Converting through world space keeps the result correct even when the parent is not
            // the assembler.
            transform.localPosition = transform.parent.InverseTransformPoint(wp);
        }
    }
}
