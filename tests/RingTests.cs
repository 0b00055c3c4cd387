/*
 * Checks ringing the bell: the herd's stored yields are dropped near the player as item stacks.
 * Where they land depends on walls, floors and how far below the land the bell stands. Each test
 * fills the herd, calls Interact with the session's player, and then inspects the items, the
 * message shown, the log and the bell's swing.
 */
using System.Linq;
using HerdBellMod;
using UnityEngine;
using Xunit;

namespace HerdBellTests
{
    public class RingTests
    {
        /// <summary>A bell at the origin with two boars by it, each holding 3 yields of 2 leather
        /// scraps; the second has 2 stars (+50%). The player is 3 m from the bell, facing it.</summary>
        static (HerdBell bell, HerdYield plain, HerdYield starred) Herd(Vector3 bellAt)
        {
            HerdBell bell = Session.Ranch(bellAt);
            Session.Player.transform.position = bellAt + new Vector3(0f, 0f, -3f);
            Session.Yields("Boar", "LeatherScraps 2");
            HerdYield plain = Session.Animal("Boar", bellAt + new Vector3(4f, 0f, 2f));
            HerdYield starred = Session.Animal("Boar", bellAt + new Vector3(-4f, 0f, 2f), level: 3);
            // At 1000 s and 300 s a yield, each boar holds 3 yields. The starred boar's 2 scraps
            // grow by half to 3.
            Engine.Run(1000f);
            return (bell, plain, starred);
        }

        static Vector3[] Dropped() => Session.Items("LeatherScraps").Select(i => i.transform.position).ToArray();

        [Fact]
        public void RingingDropsTheHerdsYieldsInFrontOfThePlayer()
        {
            var (bell, plain, starred) = Herd(Vector3.zero);
            long mark = Session.LogMark();
            Assert.True(bell.Interact(Session.Player, false, false));

            // The plain boar gives 3 yields x 2 scraps and the starred one 3 x 3, so 15 items
            // drop, while the message and the log count 6 yields.
            Assert.Equal(3 * 2 + 3 * 3, Session.Count("LeatherScraps"));
            Assert.Equal(0, plain.Stored + starred.Stored);
            // The landing spot is 0.8 m ahead of the player (who stands at z -3) toward the bell,
            // and 0.4 m up.
            Assert.All(Dropped(), p => Assert.True(Vector3.Distance(p, new Vector3(0f, 0.4f, -2.2f)) < 0.8f));
            Assert.Equal("The herd brings in 6 yields from 2 animals", MessageHud.s_shown.Last());
            Assert.Contains("Bell rung by Tester standing at (0.0, 0.0, -3.0): 6 yields from 2 animals drop at the player", Session.LogSince(mark));

            Quaternion rest = bell.m_swing.localRotation;
            // After 0.2 s the swing's z rotation component must have moved by more than 0.05, and
            // the bell's AudioSource must be playing.
            Engine.Step(0.2f);
            Assert.True(System.Math.Abs(bell.m_swing.localRotation.z - rest.z) > 0.05f);
            Assert.True(bell.GetComponent<AudioSource>().isPlaying);

            // Dropping automatically, switched on since the last pass, still hands it all to the ringer.
            (bell, _, _) = Herd(Vector3.zero);
            // Automatic dropping is switched on only after the yields were stored, so the ring
            // still drops them at the player and not at each animal.
            Session.Set("1 - Ranch", "Drop automatically", true);
            bell.Interact(Session.Player, false, false);
            Assert.Equal(3 * 2 + 3 * 3, Session.Count("LeatherScraps"));
            Assert.All(Dropped(), p => Assert.True(Vector3.Distance(p, new Vector3(0f, 0.4f, -2.2f)) < 0.8f));
        }

        [Fact]
        public void HoldingOrASecondPressDoesNothingAndAnEmptyHerdIsTold()
        {
            Session.Start();
            HerdBell bell = Session.Bell(Vector3.zero);
            // A hold (third argument true) is refused. A first press on an empty herd is accepted
            // and shows the nothing-ready message.
            Assert.False(bell.Interact(Session.Player, true, false));
            Assert.True(bell.Interact(Session.Player, false, false));
            Assert.Equal("Nothing ready yet. Keep the herd fed.", MessageHud.s_shown.Last());
            int shown = MessageHud.s_shown.Count;
            Engine.Step(2f);
            // A press 2 s later is refused and adds no message.
            Assert.False(bell.Interact(Session.Player, false, false));
            Assert.Equal(shown, MessageHud.s_shown.Count);
        }

        [Fact]
        public void AWallAheadKeepsTheLootBackAndWithNoFloorAheadItLandsAtTheFeet()
        {
            var (bell, _, _) = Herd(Vector3.zero);
            var wall = new GameObject("wall") { layer = LayerMask.NameToLayer("static_solid") };
            wall.transform.position = new Vector3(0f, 1f, -2f);
            // The 0.2 m wall spans z -2.1 to -1.9 between the player and the bell, so the loot
            // must stay on the player's side, between -3.6 and -2.1.
            wall.AddComponent<BoxCollider>().size = new Vector3(4f, 2f, 0.2f);
            bell.Interact(Session.Player, false, false);
            Assert.All(Dropped(), p => Assert.InRange(p.z, -3.6f, -2.1f));

            (bell, _, _) = Herd(Vector3.zero);
            var ledge = new GameObject("ledge") { layer = LayerMask.NameToLayer("piece") };
            ledge.transform.position = new Vector3(0f, 4.5f, -3f);
            ledge.AddComponent<BoxCollider>();
            // The player stands on the top of a 1 m box at y 5 with nothing ahead, so the loot
            // falls back to 0.4 m above the feet.
            Session.Player.transform.position = new Vector3(0f, 5f, -3f);
            bell.Interact(Session.Player, false, false);
            Assert.All(Dropped(), p => Assert.True(Vector3.Distance(p, new Vector3(0f, 5.4f, -3f)) < 0.8f));
        }

        [Fact]
        public void UnderTheLandTheLootStaysOnThePlayersFloorOrIsLiftedOntoTheLandByTheBell()
        {
            foreach (bool atFeet in new[] { true, false })
            {
                // Bell and player sit 10 m below the origin, on a piece-layer floor whose top is
                // at y -10.
                var (bell, _, _) = Herd(new Vector3(0f, -10f, 0f));
                Session.Set("6 - Collecting", "Yields drop at your feet", atFeet);
                var floor = new GameObject("cave floor") { layer = LayerMask.NameToLayer("piece") };
                floor.transform.position = new Vector3(0f, -10.5f, 0f);
                floor.AddComponent<BoxCollider>().size = new Vector3(20f, 1f, 20f);
                bell.Interact(Session.Player, false, false);
                // At the feet, the usual spot is kept 10 m down. Otherwise the asserted spot is at
                // y 0.5, 1.5 m from the bell on the player's side.
                Vector3 spot = atFeet ? new Vector3(0f, -9.6f, -2.2f) : new Vector3(0f, 0.5f, -1.5f);
                Assert.All(Dropped(), p => Assert.True(Vector3.Distance(p, spot) < 0.8f));
            }
        }

        [Fact]
        public void ARollLargerThanAStackDropsSeveralStacks()
        {
            Session.Start();
            HerdBell bell = Session.Bell(Vector3.zero);
            // One stored yield of 60 scraps must come out as stacks of 50 and 10, so a roll is
            // split by stack size.
            Session.Set("1 - Ranch", "Max stored yields", 1);
            Session.Yields("Boar", "LeatherScraps 60");
            Session.Animal("Boar", new Vector3(4f, 0f, 2f));
            Engine.Run(1000f);
            bell.Interact(Session.Player, false, false);
            Assert.Equal(new[] { 10, 50 }, Session.Items("LeatherScraps").Select(i => i.m_itemData.m_stack).OrderBy(n => n));
        }
    }
}
