using UnityEngine;

namespace RENSAREN.World
{
    /// <summary>The monster's side of the skill hit rules: its level, defences, grade flags and debuff hooks.</summary>
    public partial class RensarenMonsterAI : MonoBehaviour
    {
        private float _blockHealingRatePct;

        public int CurrentLevel => Def != null ? Def.level : 1;

        /// <summary>Unique bosses ignore healing blocks and the other boss-only exemptions.</summary>
        public bool isBoss => IsUniqueBoss;

        /// <summary>Grade rank for the hit rules: 5 unique, 4 giants, 3 party champion and sub-boss, 2 elite, 1 party and champion, 0 normal.</summary>
        public int monsterGrade => IsUniqueBoss ? 5 : (IsPartyGiant || IsGiant) ? 4 : (IsPartyChampion || IsSubBoss) ? 3 : IsElite ? 2 : (IsParty || IsChampion) ? 1 : 0;

        /// <summary>1 for party-grade monsters (their party glow), else 0.</summary>
        public int pk2Glow => IsAnyPartyGrade ? 1 : 0;

        /// <summary>1 for humanoid job NPCs, which count as human defenders, else 0.</summary>
        public int pk2TwKind => JobNpcRole > 0 ? 1 : 0;

        /// <summary>Share of healing blocked, in percent; it only holds while a healing-block status is on.</summary>
        public float BlockHealingRatePct
        {
            get { return ActiveStatusEffect == "invalid_recovery" || ActiveStatusEffect == "invalid_light" ? _blockHealingRatePct : 0f; }
            set { _blockHealingRatePct = value; }
        }

        /// <summary>Parry after the parry-down penalty.</summary>
        public int DefenseRate() => Def != null ? Mathf.Max(0, Def.parryRate - ParryPenalty) : 0;

        /// <summary>Physical defence after division, defence buffs and decay, as the normal attack reads it.</summary>
        public int PhysicalDefense() => Mathf.Max(0, Mathf.RoundToInt(EffectivePhyDef * DivisionDefMult * ActiveDefBuffMult) - DecayPhyDefPenalty);

        public int MagicalDefense() => Mathf.Max(0, Mathf.RoundToInt(EffectiveMagDef * DivisionDefMult * ActiveDefBuffMult) - WeakenMagDefPenalty);

        /// <summary>Magic absorb as a 0–0.9 ratio.</summary>
        public float MagicResistRatio() => Def != null ? Mathf.Clamp(Def.magAbsorb * 0.01f, 0f, 0.9f) : 0f;

        /// <summary>Deals a debuff skill's hit; kind names the status it comes with.</summary>
        public void ApplyStatusDamageOverTime(int amount, string kind)
        {
            if (IsDead || amount <= 0) return;
            TakeDamage(amount, false, RensarenWorldManager.Instance?.PlayerCtrl?.transform);
        }

        /// <summary>
        /// Warlock weakening that lands even on a missed roll: attack weakening (impotent) or
        /// defence breaking (division) by pct, for 6 s unless a longer one already runs.
        /// </summary>
        public void ApplyWarlockWeaken(int pct, bool attackSide)
        {
            if (IsDead) return;
            string key = attackSide ? "impotent" : "division";
            _debuffTimers[key] = Mathf.Max(_debuffTimers.TryGetValue(key, out float t) ? t : 0f, 6f);
            _debuffMaxTimers[key] = Mathf.Max(_debuffMaxTimers.TryGetValue(key, out float m) ? m : 6f, 6f);
            if (pct > 0)
                _debuffMagnitudes[key] = Mathf.Max(_debuffMagnitudes.TryGetValue(key, out int g) ? g : 0, pct);
        }

        /// <summary>A wound from a bleed or curse: the monster flinches unless it is held down.</summary>
        public void ReceivePk2Wounded()
        {
            if (IsDead || ActiveStatusEffect == "knockdown" || ActiveStatusEffect == "freeze" || ActiveStatusEffect == "stone") return;
            PlayAnim("hit", false);
        }

        /// <summary>A spreading curse hands its spread damage to every live monster within 30 of this one.</summary>
        private void SpreadStatusDamage(int amount, string kind)
        {
            var wm = RensarenWorldManager.Instance;
            if (wm?.ActiveMobs == null) return;
            for (int i = 0; i < wm.ActiveMobs.Count; i++)
            {
                var m = wm.ActiveMobs[i];
                if (m == null || m == this || m.IsDead) continue;
                if (Vector3.Distance(m.transform.position, transform.position) <= 30f)
                    m.ApplyStatusDamageOverTime(amount, kind);
            }
        }
    }
}
