/*
 * Checks the player stats component's rules for level-ups, skill points, kill rewards, damage,
 * walls, item buffs and bad statuses. Each test binds a new saved character to a stats component
 * on a fresh GameObject and calls it directly. Timed effects advance only through the shared
 * static PlayerLoop, which is reset before and after every test. The tests also share the database
 * singleton, so the collection runs alone.
 */
using System;
using System.Collections.Generic;
using RENSAREN.Core;
using RENSAREN.Data;
using RENSAREN.World;
using UnityEngine;
using Xunit;

namespace Rensaren.Tests
{
    /// <summary>
    /// Turning off parallel runs keeps tests that share the static PlayerLoop from ticking or
    /// resetting each other's effects.
    /// </summary>
    [CollectionDefinition("PlayerStats rules", DisableParallelization = true)]
    public class PlayerStatsRulesCollection { }

    /// <summary>
    /// The rules that damage and rewards rest on, through the player's stats component as the
    /// world manager adds and binds it (in this process, so the collection runs alone).
    /// </summary>
    [Collection("PlayerStats rules")]
    public class PlayerStatsRulesTests : IDisposable
    {
        readonly RensarenWorldDatabase _db = RensarenWorldDatabase.Instance;

        /// <summary>
        /// Resetting in both the constructor and Dispose means each test starts and ends with an
        /// empty loop, even after a failed assertion.
        /// </summary>
        public PlayerStatsRulesTests() => PlayerLoop.Reset();

        public void Dispose() => PlayerLoop.Reset();

        RensarenPlayerStats Enter(int level = 1)
        {
            // Setting maxExp from the table for this level makes the first level-up threshold
            // match what the database expects.
            var ch = new RensarenSavedCharacter { characterName = "Tester", level = level, maxExp = _db.GetExpForLevel(level) };
            var stats = new GameObject("PlayerAvatar_Tester").AddComponent<RensarenPlayerStats>();
            stats.Bind(ch);
            return stats;
        }

        static void Frames(int seconds)
        {
            // Each second is four frames of 0.25 s, so Frames(4) runs 16 frames.
            for (int i = 0; i < seconds * 4; i++) PlayerLoop.RunFrame(0.25f);
        }

        /// <summary>Hits until one lands (the hit curve always leaves a small miss chance).</summary>
        static int Hit(RensarenPlayerStats st, int raw, bool magic, out string result)
        {
            // Up to 50 tries make a run of misses very unlikely to fail a test. If none lands, the
            // exception makes the test fail loudly instead of checking a miss.
            for (int i = 0; i < 50; i++)
            {
                int applied = st.TakeDamage(raw, magic, 500, out result, null);
                if (result != "miss") return applied;
            }
            throw new Exception("no hit landed");
        }

        [Fact]
        public void Exp_for_several_levels_raises_one_event_each_and_stops_at_the_active_cap()
        {
            int cap = RensarenWorldDatabase.ActiveLevelCap;
            var st = Enter(level: cap - 2);
            var levels = new List<int>();
            st.OnLeveledUp += levels.Add;
            // A quarter of long.MaxValue is more experience than the remaining levels need.
            // Gaining exactly 2 levels and ending with exp equal to maxExp shows the cap holds the
            // overflow.
            st.AddRewards(long.MaxValue / 4, 0, 0L, out _, out int gained);
            Assert.Equal(2, gained);
            Assert.Equal(new[] { cap - 1, cap }, levels);
            Assert.Equal(cap, st.CharData.level);
            Assert.Equal(st.CharData.maxExp, st.CharData.exp);
        }

        [Fact]
        public void Sp_exp_turns_into_skill_points_and_keeps_the_remainder()
        {
            var st = Enter();
            var entry = _db.GetLevelEntry(1);
            // The test falls back to 400 when level 1 has no entry or its spExpMax is zero. With
            // 400, the call grants 807 SP exp, which gives 2 points and leaves 7.
            int per = entry != null && entry.spExpMax > 0 ? entry.spExpMax : 400;
            st.AddRewards(0, per * 2 + 7, 30L, out int points, out _);
            Assert.Equal(2, points);
            Assert.Equal(2, st.CharData.sp);
            Assert.Equal(7, st.CharData.spExp);
            Assert.Equal(30L, st.CharData.gold);
        }

        [Fact]
        public void Kill_rewards_drop_for_out_levelled_mobs_except_unique_bosses()
        {
            var st = Enter(level: 20);
            var mob = new RensarenMobDef { level = 10, exp = 100, spExp = 40 };
            st.CalculateKillRewards(mob, false, out long exp, out int sp, out _);
            // A mob ten levels below a level 20 player gives 40% of both rewards: 100 exp becomes
            // 40 and 40 SP becomes 16.
            Assert.Equal((40L, 16), (exp, sp));
            mob.level = 5;
            st.CalculateKillRewards(mob, false, out exp, out _, out _);
            // At fifteen levels below, the same 100 exp drops to 18.
            Assert.Equal(18L, exp);
            st.CalculateKillRewards(mob, true, out exp, out _, out _);
            // Passing true for the boss flag restores the full 100.
            Assert.Equal(100L, exp);
        }

        [Fact]
        public void Damage_is_cut_by_defence_walls_absorb_until_they_break_and_zero_hp_is_death()
        {
            var st = Enter();
            var ch = st.CharData;
            float hp0 = ch.hp;
            int applied = Hit(st, 100, false, out string result);
            Assert.Equal("hit", result);
            // Defence must cut a raw 100 to something between 1 and 99, and hp falls by exactly
            // the applied amount.
            Assert.InRange(applied, 1, 99);
            Assert.Equal(hp0 - applied, ch.hp);

            st.ActiveBuffs.Add(new RensarenActiveBuff { skillId = 1, name = "Wall", totalSec = 60f, remainingSec = 60f, isWallShield = true, isPhysicalWall = true, wallShieldHp = 50, wallShieldMaxHp = 50 });
            float hp1 = ch.hp;
            // A magic hit goes past a physical-only wall and lowers hp.
            Hit(st, 30, true, out result);
            Assert.Equal("hit", result);
            Assert.True(ch.hp < hp1);
            hp1 = ch.hp;
            applied = Hit(st, 30, false, out result);
            Assert.Equal("wall_absorb", result);
            Assert.Equal(hp1, ch.hp);
            // While the wall holds, hp stays the same and the applied damage is taken off the
            // wall's 50 hp.
            Assert.Equal(50 - applied, st.ActiveBuffs[0].wallShieldHp);
            // A 60 hit is more than the wall has left, so the wall is removed and hp drops.
            Hit(st, 60, false, out result);
            Assert.Equal("hit", result);
            Assert.DoesNotContain(st.ActiveBuffs, b => b.isWallShield);
            Assert.True(ch.hp < hp1);

            Hit(st, 100000, false, out _);
            Assert.True(st.IsDead);
            // Once the player is dead, further damage applies nothing.
            Assert.Equal(0, st.TakeDamage(100, false, 500, out _, null));
        }

        [Fact]
        public void A_paused_item_buff_gives_no_bonus_and_skill_buffs_cannot_be_paused()
        {
            var st = Enter();
            int atk0 = st.PhyAtkMax;
            var item = new RensarenActiveBuff { skillId = -993, name = "Damage", totalSec = 10f, remainingSec = 10f, phyDmgBonusPct = 50 };
            st.ActiveBuffs.Add(item);
            // Adding a buff straight to the list changes no stats until Recalculate runs.
            st.Recalculate();
            Assert.True(st.PhyAtkMax > atk0);

            var skill = new RensarenActiveBuff { skillId = 7, name = "Skill", totalSec = 10f, remainingSec = 10f };
            st.ActiveBuffs.Add(skill);
            Assert.False(st.ToggleBuffPaused(skill));

            Assert.True(st.ToggleBuffPaused(item));
            // No Recalculate call follows here, so pausing the buff must itself drop the bonus and
            // bring attack back to atk0.
            Assert.Equal(atk0, st.PhyAtkMax);
        }

        [Fact]
        public void Bad_statuses_burn_each_second_control_the_player_and_sleep_ends_with_a_hit()
        {
            var st = Enter();
            var ch = st.CharData;
            st.ApplyBadStatus("burn", 3f, 10, 0, Vector3.zero);
            st.ApplyBadStatus("stun", 5f, 10, 0, Vector3.zero);
            Assert.True(st.IsHardControlled);
            float hp0 = ch.hp;
            Frames(4);
            Assert.False(st.HasBadStatus("burn"));
            // Three burn ticks less what a standing player recovers in four seconds.
            Assert.InRange(hp0 - ch.hp, 30f - 4f * ch.maxHp * 0.005f - 0.01f, 30f);

            st.ApplyBadStatus("sleep", 10f, 10, 0, Vector3.zero);
            Assert.True(st.IsSleeping);
            // Any landed hit, whatever its size, ends sleep.
            Hit(st, 50, false, out _);
            Assert.False(st.IsSleeping);
        }
    }
}
