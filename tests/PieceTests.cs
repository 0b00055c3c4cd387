/*
 * Checks the Herd bell build piece. It must appear in the Hammer's piece table with its cost,
 * station, icon and bell model, and the recipe setting must be parsed with fallbacks. No piece may
 * be added when the game has no wood pole prefab. HammerBell looks the piece up by name on each
 * call, so it reflects the recipe after each setting change.
 */
using System.Linq;
using HerdBellMod;
using UnityEngine;
using Xunit;

namespace HerdBellTests
{
    public class PieceTests
    {
        /// <summary>
        /// SingleOrDefault returns null when the Hammer lists no Herd bell, which the no-pole test
        /// relies on, and throws if it lists two.
        /// </summary>
        static Piece HammerBell() => ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces
            .m_pieces.Select(p => p.GetComponent<Piece>()).SingleOrDefault(p => p != null && p.m_name == "Herd bell");

        /// <summary>
        /// Joins the cost as amount and item name in recipe order, for example "6 Wood, 2 Bronze".
        /// </summary>
        static string Cost(Piece piece) => string.Join(", ", piece.m_resources.Select(r => r.m_amount + " " + r.m_resItem.name));

        [Fact]
        public void OnceThePrefabsLoadTheHammerListsTheDressedBellWithItsRecipe()
        {
            Session.Start();
            Piece piece = HammerBell();
            Assert.NotNull(piece);
            Assert.Equal("6 Wood, 2 Bronze, 2 LeatherScraps", Cost(piece));
            Assert.Equal("$piece_workbench", piece.m_craftingStation.m_name);
            Assert.Equal(64, piece.m_icon.texture.width);
            // The piece must be the very prefab registered with ZNetScene under the plug-in's
            // prefab name.
            Assert.Same(piece.gameObject, ZNetScene.instance.GetPrefab(HerdBellPlugin.BellPrefabName));

            Transform swing = piece.GetComponent<HerdBell>().m_swing;
            Assert.Equal("sylero_bell_swing", swing.name);
            string[] parts = swing.GetComponentsInChildren<MeshFilter>(true).Select(m => m.name).ToArray();
            Assert.Contains("bell", parts);
            Assert.Contains("clapper", parts);
            Assert.Contains("pull_rope", parts);
            // The box collider sits on the swing's parent, and the bell is expected not to support
            // other pieces.
            Assert.NotNull(swing.parent.GetComponent<BoxCollider>());
            Assert.False(piece.GetComponent<WearNTear>().m_supports);
        }

        [Fact]
        public void TheRecipeSkipsUnknownItemsFallsBackToWoodAndFollowsTheSetting()
        {
            Session.Start();
            long mark = Session.LogMark();
            Session.Set("1 - Ranch", "Bell recipe", "Wood:10,Nope:1,Bronze:3");
            Assert.Equal("10 Wood, 3 Bronze", Cost(HammerBell()));
            Assert.Contains("Bell recipe: no item called Nope", Session.LogSince(mark));

            // Neither entry is usable, one for its amount and one for having none, so the recipe
            // falls back to 6 Wood, as it does for an empty setting.
            Session.Set("1 - Ranch", "Bell recipe", "Bronze:x,Wood");
            Assert.Equal("6 Wood", Cost(HammerBell()));
            Session.Set("1 - Ranch", "Bell recipe", "");
            Assert.Equal("6 Wood", Cost(HammerBell()));
        }

        [Fact]
        public void WithNoPoleTheErrorIsLoggedAndNoPieceIsAdded()
        {
            var poles = GameHost.Prefabs.Where(p => p.name.StartsWith("wood_pole")).ToList();
            GameHost.Prefabs.RemoveAll(poles.Contains);
            long mark = Session.LogMark();
            try { Session.Start(); }
            finally { GameHost.Prefabs.InsertRange(0, poles); }
            Assert.Contains("No vanilla pole found to build the Herd bell from", Session.LogSince(mark));
            Assert.Null(HammerBell());
        }
    }
}
