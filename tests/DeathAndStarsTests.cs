/*
 * Checks what happens to a creature's stored yields when it dies, and how star level changes kill
 * drops and looks. Helpers build each scene through Session. One raises a fed boar holding three
 * Bronze yields, one rigs a boar's drop table to a single leather-scrap entry and returns the
 * rolled amount, and one reads a spawned boar's level effects. Each test starts a fresh session
 * first, because settings changed with Session.Set stay in force until the next Start.
 */
using System.Collections.Generic;
using System.Linq;
using HerdBellMod;
using UnityEngine;
using Xunit;

namespace HerdBellTests
{
    public class DeathAndStarsTests
    {
        /// <summary>
        /// Ranch sets 300 s a yield, and the boar's clock starts within its first 20 s, so 1000 s
        /// of world time leaves it holding 3 yields of one Bronze each.
        /// </summary>
        static HerdYield FedBoarHolding3Bronze()
        {
            Session.Ranch(Vector3.zero);
            Session.Yields("Boar", "Bronze 1");
            HerdYield boar = Session.Animal("Boar", new Vector3(4f, 0f, 2f));
            Engine.Run(1000f);
            return boar;
        }

        [Fact]
        public void AnAnimalThatDiesHoldingYieldsDropsThemWhereItFell()
        {
            HerdYield boar = FedBoarHolding3Bronze();
            Vector3 fell = boar.transform.position;
            // Zero health kills the boar, and its destroyed component then compares equal to null.
            // The 3 held Bronze and the boar's own leather-scrap drop must all lie within 1.5 m of
            // where it stood.
            boar.GetComponent<Character>().SetHealth(0f);
            Assert.True(boar == null);
            Assert.Equal(3, Session.Count("Bronze"));
            Assert.All(Session.Items("Bronze").Concat(Session.Items("LeatherScraps")),
                i => Assert.True(Vector3.Distance(i.transform.position, fell) < 1.5f));
            Assert.True(Session.Count("LeatherScraps") >= 1);

            // In a fresh session, switching the death drop off means the 3 stored Bronze are lost
            // rather than dropped.
            boar = FedBoarHolding3Bronze();
            Session.Set("1 - Ranch", "Stored yield drops on death", false);
            boar.GetComponent<Character>().SetHealth(0f);
            Assert.Equal(0, Session.Count("Bronze"));
        }

        /// <summary>A boar whose only kill drop is always <paramref name="amount"/> leather scraps.</summary>
        static int KillDrop(int level, int amount = 2, bool tamed = true)
        {
            // Single throws unless the rigged table rolls exactly one entry.
            CharacterDrop drops = Session.Animal("Boar", Vector3.zero, level, tamed).GetComponent<CharacterDrop>();
            drops.m_drops = new List<CharacterDrop.Drop> { new CharacterDrop.Drop { m_prefab = ObjectDB.instance.GetItemPrefab("LeatherScraps"), m_amountMin = amount, m_amountMax = amount + 1 } };
            return drops.GenerateDropList().Single().Value;
        }

        [Fact]
        public void KillDropsGrowWithStarsLikeTheBellsYieldsNotByDoubling()
        {
            Session.Start();
            // Stars count as in the bell (+50% for 2 stars), so the 4 stars of level 5 add 100%
            // and 2 scraps become 4 rather than the game's 2 x 16 = 32.
            Assert.Equal(2, KillDrop(1));
            Assert.Equal(4, KillDrop(5));
        }

        [Fact]
        public void TheDoublingCurveTheWildAndTheCapAreHandled()
        {
            Session.Start();
            Assert.Equal(20, KillDrop(5, amount: 10)); // 160 capped at 100 is worked back to 160, then 2x not 16x
            Session.Set("5 - Star drops", "Wild creatures too", false);
            // With wild creatures switched off, an untamed level-5 boar keeps the game's doubling
            // (2 x 16 = 32), while the tamed one on the next line still gets 4.
            Assert.Equal(32, KillDrop(5, tamed: false));
            Assert.Equal(4, KillDrop(5));
            Session.Set("5 - Star drops", "Like the bell", false);
            Assert.Equal(8, KillDrop(3)); // up to 2 stars the game's doubling
            Assert.Equal(14, KillDrop(6)); // 4x, then +1x for each of 3 stars more: 7x instead of 32x
        }

        static Transform Looks(int level, out float hue, out float saturation, out float value)
        {
            LevelEffects fx = Session.Animal("Boar", Vector3.zero, level).GetComponentInChildren<LevelEffects>();
            fx.GetColorChanges(out hue, out saturation, out value);
            return fx.transform;
        }

        [Fact]
        public void ACreatureAboveTheTopLookKeepsItAndGrowsPerStar()
        {
            Session.Start();
            // A level-6 boar is expected at the two-star scale of 1.2 times a further 1.18. It
            // keeps the two-star colour shift of (-0.1, 0.2, 0.1).
            Assert.Equal(1.2f * 1.18f, Looks(6, out float hue, out float saturation, out float value).localScale.x, 4);
            Assert.Equal((-0.1f, 0.2f, 0.1f), (hue, saturation, value));
        }

        [Fact]
        public void AsInTheGameLeavesTheLookAndSameAsTwoStarsDoesNotGrow()
        {
            Session.Start();
            // AsInTheGame gives a level-6 boar plain scale 1 and no hue shift. SameAsTwoStars
            // freezes it at 1.2 scale and -0.1 hue without further growth.
            Session.Set("3 - Display", "Looks above 2 stars", StarLooks.Look.AsInTheGame);
            Assert.Equal(1f, Looks(6, out float hue, out _, out _).localScale.x);
            Assert.Equal(0f, hue);
            Session.Set("3 - Display", "Looks above 2 stars", StarLooks.Look.SameAsTwoStars);
            Assert.Equal(1.2f, Looks(6, out hue, out _, out _).localScale.x);
            Assert.Equal(-0.1f, hue);
        }
    }
}
