/*
 * Holds the scratch grid for the player controller's grid path search, how a goal cell is chosen
 * near a target, and plain data classes for active buffs and bad statuses. PathGrid carries the
 * grid size, per-cell state and heights, and a fixed-size binary min-heap keyed by f score.
 * MinHeapPush and MinHeapPop keep that heap ordered in place through a ref parameter.
 * TryResolvePathSelectTarget classifies nearby cells with ClassifyNavCell and checks them with
 * IsLocalEdgeClear to pick a usable goal cell.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using RENSAREN.Core;
using RENSAREN.Data;

namespace RENSAREN.World
{
    public partial class RensarenPlayerController : MonoBehaviour
    {
        /// <summary>
        /// A struct, so the methods take it by ref; a copy would lose changes to heapCount and
        /// would not be seen by the caller.
        /// </summary>
        private struct PathGrid
        {
            public float minX;
            public float cell;
            public int gw;
            public float minZ;
            public int gh;
            public byte[] state;
            public float[] cellY;
            public RensarenWorldManager wm;
            public bool wideBypass;
            /// <summary>
            /// heapCount is the number of live heap entries; heapNode and heapF are parallel
            /// arrays, and each index holds a node and its f score.
            /// </summary>
            public int heapCount;
            public int[] heapNode;
            public float[] heapF;
        }

        /// <summary>
        /// Checks the original cell first, then square rings of radius 1 to 7. The first cell with
        /// class at least 2 and a clear edge to exactGoal within 1.25 wins. If no cell clears the
        /// edge test, it uses the first cell of class 2 or more. Otherwise it returns false with
        /// the original coordinates.
        /// </summary>
        private bool TryResolvePathSelectTarget(int ox, int oz, Vector3 exactGoal, out int fx, out int fz, ref PathGrid g)
        {
            int originalArea = ClassifyNavCell(ox, oz, exactGoal.y, ref g);
            if (originalArea >= 2 && IsLocalEdgeClear(NavCellToWorld(ox, oz, g.cellY[oz * g.gw + ox], ref g), exactGoal, 1.25f, true))
            {
                fx = ox;
                fz = oz;
                return true;
            }

            int bestAny = -1;
            int bestAnyZ = -1;
            for (int r = 1; r <= 7; r++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    for (int dz = -r; dz <= r; dz++)
                    {
                        // Skips inner cells so only the border of ring r is visited. Radius 1
                        // visits 8 cells and radius 2 visits 16.
                        if (Mathf.Abs(dx) != r && Mathf.Abs(dz) != r) continue;
                        
                        int nx = ox + dx;
                        int nz = oz + dz;
                        if (nx < 0 || nz < 0 || nx >= g.gw || nz >= g.gh) continue;
                        
                        int cArea = ClassifyNavCell(nx, nz, exactGoal.y, ref g);
                        if (cArea < 2) continue;
                        
                        // The nearest walkable cell, taken from the earliest ring, is kept as the
                        // fallback goal.
                        if (bestAny < 0)
                        {
                            bestAny = nx;
                            bestAnyZ = nz;
                        }
                        
                        if (IsLocalEdgeClear(NavCellToWorld(nx, nz, g.cellY[nz * g.gw + nx], ref g), exactGoal, 1.25f, true))
                        {
                            fx = nx;
                            fz = nz;
                            return true;
                        }
                    }
                }
            }

            if (bestAny >= 0)
            {
                fx = bestAny;
                fz = bestAnyZ;
                return true;
            }

            fx = ox;
            fz = oz;
            return false;
        }

        private void MinHeapPush(int node, float f, ref PathGrid g)
        {
            // When the arrays are full, the push is dropped without notice, so that node is never
            // expanded.
            if (g.heapCount >= g.heapNode.Length) return;
            int i = g.heapCount++;
            g.heapNode[i] = node;
            g.heapF[i] = f;
            while (i > 0)
            {
                // The parent of index i is (i-1)>>1; index 5 has parent 2. The loop stops on equal
                // f, so an older entry with the same score stays above.
                int p = (i - 1) >> 1;
                if (g.heapF[p] <= g.heapF[i]) break;

                int tn = g.heapNode[p]; float tf = g.heapF[p];
                g.heapNode[p] = g.heapNode[i]; g.heapF[p] = g.heapF[i];
                g.heapNode[i] = tn; g.heapF[i] = tf;
                i = p;
            }
        }

        /// <summary>
        /// Reads index 0 without checking, so the caller must make sure heapCount is above zero.
        /// The last entry moves to the root and sinks toward the smaller child.
        /// </summary>
        private int MinHeapPop(ref PathGrid g)
        {
            int top = g.heapNode[0];
            int last = --g.heapCount;
            if (last > 0)
            {
                g.heapNode[0] = g.heapNode[last];
                g.heapF[0] = g.heapF[last];
                int i = 0;
                while (true)
                {
                    // The children of i sit at 2i+1 and 2i+2; i=1 has children 3 and 4.
                    int l = (i << 1) + 1, r = l + 1, s = i;
                    if (l < g.heapCount && g.heapF[l] < g.heapF[s]) s = l;
                    if (r < g.heapCount && g.heapF[r] < g.heapF[s]) s = r;
                    if (s == i) break;

                    int tn = g.heapNode[i]; float tf = g.heapF[i];
                    g.heapNode[i] = g.heapNode[s]; g.heapF[i] = g.heapF[s];
                    g.heapNode[s] = tn; g.heapF[s] = tf;
                    i = s;
                }
            }
            return top;
        }
    }

    /// <summary>
    /// One active buff as a mutable record: its timing, its grouping by family, slot and tier, and
    /// flat or percentage stat changes.
    /// </summary>
    public class RensarenActiveBuff
    {
        public int skillId;
        public string name;
        public string desc;
        public string icon;
        public float remainingSec;
        public float totalSec;
        public int overlapSlot;
        public string buffFamily;
        public int tierRank;
        
        public int defBonus;
        public int magDefBonus;
        public int dmgBonus;
        public int magDmgBonusPct;
        public int speedBonusPct;
        public int mpShieldPct;
        public int phyAbsorbPct;
        
        public int hpBonus;
        public int mpBonus;
        public int phyDmgBonusPct;
        public int blockBonus;
        public int critBonus;
        public int rangeBonus;
        public int hitRateBonus;
        public int evadeBonus;
        public int reflectDmgPct;
        public int manaReducePct;
        public int magAtkBonus;
        public int hpPctPenalty;
        public int critResistPct;
        public int statusResistPct;
        public int aggroModPct;
        public int mpStealPct;
        public int retaliateStunChance;

        public bool hasNoise;
        public int noiseProtectMaxLv;
        public int noiseProtectTier;

        public int regenSpeedBonusPct;

        public bool isHarmonyFieldBuff;

        public bool isDisguise;

        public bool isImbue;
        public bool isPhyAtkOnly;
        public bool isWallShield;
        public bool isPhysicalWall;
        public int wallShieldHp;
        public int wallShieldMaxHp;
        public int wallMpDrainPerTick;
        public float wallUpkeepIntervalSec;
        public float wallUpkeepTimer;
        public string wallDefenseEfp;
        public string wallDefenseSfx;
        public int hwanTimeBonusSec;

        public int strBonus;
        public int intBonus;
        public int expBonusPct;
        public int spBonusPct;
        public int magAbsorbPct;

        /// <summary>
        /// These are per-instance timing flags kept with the buff's stat values.
        /// </summary>
        public float subSecAccum;
        public bool isPaused;

        public RensarenActiveBuff() { }
    }

    /// <summary>
    /// One active bad status, identified by key, with its remaining and maximum duration,
    /// damage-over-time rate and timer, and magnitude.
    /// </summary>
    public class RensarenActiveBadStatus
    {
        public string key;
        public float remainingSec;
        public float maxSec;
        public int dotDmgPerSec;
        public float dotTimer;
        public int magnitude;

        public RensarenActiveBadStatus() { }
    }
}
