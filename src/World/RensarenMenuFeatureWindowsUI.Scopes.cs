using System;
using RENSAREN.Core;
using RENSAREN.Data;
using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>
    /// The captured state of the handler scopes in MF.AlchemyScopes, .RecoverScopes
    /// and .RecoverClosures: the window they belong to and the locals of the
    /// refresh that built them.
    /// </summary>
    public partial class RensarenMenuFeatureWindowsUI : MonoBehaviour
    {
        // One alchemy window build: its panel, slot sprites and the selections it resolved.
        private sealed partial class AlchemyScope
        {
            internal RensarenMenuFeatureWindowsUI window;
            internal RensarenSavedCharacter ch;
            internal RectTransform mainPanel;
            internal Sprite slotOpenSp, slotClosedSp, stuffFxSp;
            internal Material addMat;
            internal float[] sockX;
            internal float sockY;
            internal RensarenInvItemEntry selEnt;
            internal RensarenGameItemDef selDef, selStoneDef, selMatDef, selSockStDef, selUpgStDef, primaryDef;
            internal int primaryPickerKind, eqDegForPow, lPow, immCntOnEq, ownD12Charm;
            internal bool isNasrunEquip;
        }

        // One Auto Bot window build: its shared root and the values its rows were drawn with.
        private sealed partial class RecoverPanelScope
        {
            internal RecoverRootScope root;
            internal Sprite latLU;
            internal RectTransform potBox;
            internal int curRad, curBatch, durPct;
            internal bool berserkAutoEffective;
        }

        private sealed partial class WeaponRowScope
        {
            /// <summary>Assigns this row's weapon to the picker's group.</summary>
            internal void AssignWeapon()
            {
                new WeaponAssignClosure { picker = picker, capId = capId, wd = wd }.AssignWeapon();
            }
        }

        private sealed partial class WeaponAssignClosure
        {
            internal WeaponPickerScope picker;
            internal int capId;
            internal RensarenGameItemDef wd;
        }
    }
}
