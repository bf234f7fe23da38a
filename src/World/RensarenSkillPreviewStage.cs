using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>
    /// Render target of the skill window's preview. It keeps the character and skill shown last;
    /// the texture is made on first use, like the equipment preview's.
    /// </summary>
    public class RensarenSkillPreviewStage : MonoBehaviour
    {
        private RenderTexture _rt;
        private bool _visible;
        private RensarenSavedCharacter _character;
        private RensarenSkillDef _skill;

        public RenderTexture PreviewTexture
        {
            get
            {
                if (_rt == null)
                {
                    _rt = new RenderTexture(512, 512, 24, RenderTextureFormat.ARGB32);
                    _rt.name = "RensarenSkillPreviewRT";
                    _rt.Create();
                }
                return _rt;
            }
        }

        public void SetVisible(bool visible)
        {
            _visible = visible;
        }

        public void ShowSkill(RensarenSavedCharacter ch, RensarenSkillDef skill)
        {
            _character = ch;
            _skill = skill;
        }
    }
}
