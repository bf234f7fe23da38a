using System;
using RENSAREN.Core;
using RENSAREN.World;
using UnityEngine;
using Xunit;
using static RENSAREN.World.RensarenJobTradeSystem;

namespace Rensaren.Tests
{
    /// <summary>
    /// The rules that skill damage, hit chance and trade rewards rest on: a monster's debuffs and
    /// statuses as the skills lay them (in this process, so the collection runs alone), and the
    /// caravan's sale rate.
    /// </summary>
    [Collection("PlayerStats rules")]
    public class CombatRulesTests : IDisposable
    {
        public CombatRulesTests() => PlayerLoop.Reset();

        public void Dispose() => PlayerLoop.Reset();

        static RensarenMonsterAI Spawn(int rarity = 0)
        {
            var def = new RensarenMobDef { id = 1, name = "Mob", level = 5, maxHp = 100, phyDef = 200, magDef = 400, parryRate = 80, rarity = rarity, canKnockdown = true };
            var mob = new GameObject("Mob").AddComponent<RensarenMonsterAI>();
            mob.Init(def, Vector3.zero, 30f, null);
            return mob;
        }

        [Fact]
        public void Debuffs_keep_the_stronger_and_longer_a_hit_wakes_a_sleeper_and_a_boss_shrugs_off_control()
        {
            var mob = Spawn();
            mob.ApplyStatusEffect("decay", 10f, null, magnitude: 50);
            mob.ApplyStatusEffect("decay", 2f, null, magnitude: 20);
            mob.ApplyStatusEffect("parry_down", 10f, null, magnitude: 30);
            Assert.Equal((50, 0, 30), (mob.DecayPhyDefPenalty, mob.WeakenMagDefPenalty, mob.ParryPenalty));
            PlayerLoop.RunFrame(5f);
            Assert.Equal(50, mob.DecayPhyDefPenalty);
            PlayerLoop.RunFrame(6f);
            Assert.Equal(0, mob.DecayPhyDefPenalty);

            mob.ApplyStatusEffect("sleep", 5f, null);
            Assert.Equal("sleep", mob.ActiveStatusEffect);
            int hp = mob.CurrentHp;
            mob.TakeDamage(10, false, null);
            Assert.Equal("", mob.ActiveStatusEffect);
            Assert.Equal(hp - 10, mob.CurrentHp);
            mob.TakeDamage(1000, false, null);
            Assert.True(mob.IsDead);

            var boss = Spawn(rarity: 3);
            boss.ApplyStatusEffect("stun", 3f, null);
            Assert.NotEqual("stun", boss.ActiveStatusEffect);
        }

        [Fact]
        public void Cargo_sells_at_home_at_a_loss_further_down_the_road_for_more_and_stolen_goods_at_a_flat_rate()
        {
            Assert.Equal(new[] { 0, 1, 2, 5 }, new[] { GetTradeStarRating(0), GetTradeStarRating(510), GetTradeStarRating(511), GetTradeStarRating(9999) });
            Assert.Equal(0.9f, GetRouteProfitMultiplier(1, 1, 5, 7, false), 3);
            Assert.Equal(1.75f, GetRouteProfitMultiplier(1, 2, 1, 1, false), 3);
            Assert.Equal(5.25f * 1.35f * 1.18f, GetRouteProfitMultiplier(20, 1, 3, 4, false), 3);
            Assert.Equal(2.4f * 1.12f, GetRouteProfitMultiplier(1, 20, 5, 3, true), 3);
            // Taklamakan (30) and Núi Roc (35) sit past Hòa Điền on the way to Samarkand, Alexandria (40)
            // one leg past Constantinople: a sale to another city is never the home-town loss.
            Assert.Equal(new[] { 1.75f, 2.65f, 1.75f, 1.75f, 1.75f, 5.25f }, new[] {
                GetRouteProfitMultiplier(30, 5, 1, 1, false), GetRouteProfitMultiplier(30, 1, 1, 1, false),
                GetRouteProfitMultiplier(35, 25, 1, 1, false), GetRouteProfitMultiplier(30, 35, 1, 1, false),
                GetRouteProfitMultiplier(40, 20, 1, 1, false), GetRouteProfitMultiplier(40, 1, 1, 1, false) });
        }
    }
}
