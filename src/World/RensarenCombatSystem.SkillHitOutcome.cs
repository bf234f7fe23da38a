/*
 * Private value type that bundles an int count, a string, a float and a second int.
 */
using System.Runtime.InteropServices;
using UnityEngine;

namespace RENSAREN.World
{
    public partial class RensarenCombatSystem : MonoBehaviour
    {
        /// <summary>
        /// Auto layout lets the runtime reorder these fields in memory.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct SkillHitOutcome
        {
            public int hits;
            public string stEff;
            public float stDur;
            public int dotDps;
        }
    }
}
