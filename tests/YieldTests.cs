/*
 * Checks how herd animals earn and report yields near a bell. Ranch gives each test a fresh
 * session with a bell, a yield every 300 s and room for 20. Animals are spawned fed and tamed,
 * world time is run, and then the stored counts, hover texts, dropped items and resolved product
 * lists are read back. Settings changed mid-test take effect on the next pass or lookup without a
 * restart.
 */
using System.Linq;
using HerdBellMod;
using UnityEngine;
using Xunit;

namespace HerdBellTests
{
    public class YieldTests
    {
        /// <summary>A bell at the origin, 5 minutes (300 s) a yield, room for 20.</summary>
        static void Ranch()
        {
            Session.Ranch(Vector3.zero);
            Session.Set("1 - Ranch", "Max stored yields", 20);
        }

        [Fact]
        public void AFedBoarNearABellStoresAYieldForEachSpanOfWorldTime()
        {
            Ranch();
            HerdYield boar = Session.Animal("Boar", new Vector3(4f, 0f, 2f));
            Engine.Run(1000f); // its clock starts at its first pass, 2 to 20 s in
            // 1000 s minus a start of up to 20 s, divided by 300 s and rounded down, gives 3.
            Assert.Equal(3, boar.Stored);
        }

        [Fact]
        public void EarningStopsWhenHungryFullAwayFromABellOrYoungAndBigCreaturesTakeLonger()
        {
            Ranch();
            HerdYield hungry = Session.Animal("Boar", new Vector3(4f, 0f, 2f));
            // Fed for only 700 s, this boar earns 2 yields before going hungry, against 4 for the
            // fed boar over 1300 s.
            hungry.GetComponent<Tameable>().m_fedDuration = 700f;
            // 30 m is past the default bell reach of 20.
            HerdYield away = Session.Animal("Boar", new Vector3(30f, 0f, 0f));
            HerdYield young = Session.Animal("Boar_piggy", new Vector3(0f, 0f, 5f));
            HerdYield big = Session.Animal("Boar", new Vector3(-4f, 0f, 2f));
            // Raised health makes this a big creature, expected to earn 2 where a normal boar
            // earns 4.
            big.GetComponent<Character>().m_health = 1000f;
            HerdYield fed = Session.Animal("Boar", new Vector3(-4f, 0f, -2f));
            Engine.Run(1300f);
            Assert.Equal(4, fed.Stored);
            Assert.Equal(2, hungry.Stored);
            Assert.Equal(2, big.Stored);
            Assert.Equal(0, away.Stored);
            Assert.Equal(0, young.Stored);

            // Lowering the cap mid-run stops the fed boar at 5, where 1900 s would otherwise give
            // 6.
            Session.Set("1 - Ranch", "Max stored yields", 5);
            Engine.Run(600f);
            Assert.Equal(5, fed.Stored);
        }

        [Fact]
        public void TheBellsHoverCountsTheHerdAndABoarsHoverSaysWhatItYields()
        {
            Ranch();
            HerdBell bell = HerdBell.All.Single();
            Session.Animal("Boar", new Vector3(4f, 0f, 2f));
            // Fed for only 100 s, this boar goes hungry before its first yield. The 4 ready
            // therefore come from the other two adult boars at 2 each.
            Session.Animal("Boar", new Vector3(-4f, 0f, 2f)).GetComponent<Tameable>().m_fedDuration = 100f;
            Session.Animal("Boar_piggy", new Vector3(0f, 0f, 5f));
            HerdYield boar = Session.Animal("Boar", new Vector3(4f, 0f, -2f));
            Engine.Run(700f);
            string hover = bell.GetHoverText();
            Assert.Contains("[<color=yellow><b>E</b></color>] Ring the bell - 4 yields ready", hover);
            Assert.Contains("Boar x3: 4 ready, <color=#ff9a7a>1 hungry</color> <color=#c0c0c0>(Leather scraps)</color>", hover);
            Assert.Contains("Piggy x1: 1 young", hover);

            string line = boar.GetComponent<Tameable>().GetHoverText().Split('\n')[1];
            // After 700 s the boar holds 2 of 20 with its next yield a few minutes off, so the
            // pattern allows 1 to 5 minutes.
            Assert.Matches(@"^<color=#e3c77a>Yields</color> Leather scraps - 2/20 ready, next in [1-5] min$", line);
        }

        [Fact]
        public void WithDropAutomaticallyEachYieldLiesAtTheAnimalsFeet()
        {
            Ranch();
            Session.Set("1 - Ranch", "Drop automatically", true);
            Session.Yields("Boar", "Bronze 1");
            HerdYield boar = Session.Animal("Boar", new Vector3(4f, 0f, 2f));
            Engine.Run(700f);
            Assert.Equal(0, boar.Stored);
            // 700 s gives 2 yields of one Bronze each, dropped within 1.5 m of the boar instead of
            // stored.
            Assert.Equal(2, Session.Count("Bronze"));
            Assert.All(Session.Items("Bronze"), i => Assert.True(Vector3.Distance(i.transform.position, boar.transform.position) < 1.5f));
        }

        [Fact]
        public void WhatACreatureYieldsComesFromItsLineTheOverridesOrItsOwnDrops()
        {
            Session.Start();
            HerdYield boar = Session.Animal("Boar", Vector3.zero);
            string Yields(HerdYield h) => string.Join(", ", h.Products.Select(p => p.Prefab.name + " " + p.Min + "-" + p.Max + " " + p.Chance));

            Assert.Equal("LeatherScraps 1-2 1", Yields(boar));
            Assert.Equal("LeatherScraps 1-2 1", Yields(Session.Animal("Boar_piggy", Vector3.zero))); // Boar_ starts a new word
            // The unknown item Nope is left out, and 50% becomes a chance of 0.5.
            Session.Yields("Boar", "Bronze 2-3 50%, Nope 1");
            Assert.Equal("Bronze 2-3 0.5", Yields(boar));
            Session.Yields("Boar", "none");
            Assert.Equal("", Yields(boar));
            // With the creature's line blanked, the override supplies the product, and a single
            // amount gives Min = Max = 4.
            Session.Set("2 - Products", "Product overrides", "Boar = Wood 4");
            Session.Yields("Boar", "");
            Assert.Equal("Wood 4-4 1", Yields(boar));
            Session.Set("2 - Products", "Product overrides", "");
            Assert.Equal("LeatherScraps 1-3 1", Yields(boar)); // its own drops: no meat, no trophy
            // Excluding "Leather" also removes LeatherScraps, so exclusions are not matched by
            // exact name only.
            Session.Set("2 - Products", "Excluded items", "Leather");
            Assert.Equal("", Yields(boar));

            Session.Yields("Boar", "Wood 1");
            // A boss yields nothing unless Bosses yield is on, even when its own line is set.
            boar.GetComponent<Character>().m_boss = true;
            Session.Set("2 - Products", "Bosses yield", true);
            Assert.Equal("Wood 1-1 1", Yields(boar));
            Session.Set("2 - Products", "Bosses yield", false);
            Assert.Equal("", Yields(boar));
        }
    }
}
