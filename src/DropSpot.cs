using System.Globalization;
using UnityEngine;

namespace HerdBellMod
{
    // Where a ring puts the loot: a step out in front of the player, kept back from whatever
    // stands in the way, and set on the floor found below that spot.
    internal static class DropSpot
    {
        // How far out in front of the player the loot is meant to land.
        internal const float Ahead = 0.8f;

        // Kept clear of whatever is in front.
        internal const float Room = 0.35f;

        // How far above the floor the loot is put.
        internal const float Lift = 0.4f;

        // How a floor is looked for: down from this much above the spot, over this distance.
        internal const float FloorFrom = 1f;
        /// <summary>
        /// A floor from more than 1.5 m below the spot is out of reach, because the ray starts 1 m
        /// above the spot and runs 2.5 m.
        /// </summary>
        internal const float FloorReach = 2.5f;

        // The heights above the feet at which a wall in front is looked for.
        internal static readonly float[] WallHeights = new float[] { 0.4f, 1f };

        // Only things that can be in the way count - stones, walls, pieces, the ground and
        // vehicles - not characters or items.
        private static int s_mask;
        internal static int Mask
        {
            get
            {
                // Zero means "not worked out yet". GetMask asks the engine by layer name, so the
                // mask is built on first use and not in a static initializer.
                if (s_mask == 0)
                {
                    s_mask = LayerMask.GetMask("Default", "static_solid",
                        "Default_small", "piece", "terrain", "vehicle");
                }
                return s_mask;
            }
        }

        // The way the player looks, without tilting the drop up or down the hill.
        internal static Vector3 Flat(Vector3 facing, Vector3 fallback)
        {
            facing.y = 0f;
            // A player looking almost straight up or down has nearly no level part, so normalising
            // it would be unstable; the direction towards the bell is used then.
            if (facing.sqrMagnitude > 1e-4f)
            {
                return facing.normalized;
            }

            fallback.y = 0f;
            // The last fallback is world forward, for when the player also stands right on the
            // bell.
            return fallback.sqrMagnitude > 1e-4f ? fallback.normalized : Vector3.forward;
        }

        // How far out the drop comes: what is wanted, cut back so the room is kept before the
        // nearest hit. A negative hit means nothing was hit at that height. Kept apart from
        // the raycasts so the rule itself can be tested off the game.
        internal static float Keep(float want, float room, float[] hits)
        {
            float keep = want;
            if (hits != null)
            {
                for (int i = 0; i < hits.Length; i++)
                {
                    if (hits[i] < 0f)
                    {
                        continue;
                    }
                    // A hit closer than the room gives zero, not a negative step. For example, a
                    // wall 0.9 m ahead with 0.35 room gives min(0.8, 0.55) = 0.55.
                    keep = Mathf.Min(keep, Mathf.Max(0f, hits[i] - room));
                }
            }
            // Wanting a negative length also gives zero.
            return Mathf.Max(0f, keep);
        }

        // Where the loot stands for a drop of that length along that way. A drop with no
        // floor found under it keeps the feet's own height.
        internal static Vector3 Place(Vector3 feet, Vector3 dir, float keep, bool floorFound,
            float floorY, float lift)
        {
            Vector3 at = feet + dir * keep;
            // The lift is added on either branch, so loot with no floor found still floats Lift
            // above the feet.
            at.y = (floorFound ? floorY : feet.y) + lift;
            return at;
        }

        // The spot by the bell: up to a step and a half from the bell towards the player, or
        // along the bell's own facing when the player stands right on it.
        internal static Vector3 OldSpot(Vector3 bell, Vector3 player, Vector3 bellForward)
        {
            Vector3 toward = player - bell;
            toward.y = 0f;
            // The check is on the squared length: within 0.1 m of the bell on the level, the
            // player's direction is useless.
            if (toward.sqrMagnitude < 0.01f)
            {
                toward = bellForward;
            }
            // Min keeps a nearby player from being passed: a player 1 m away gives a spot 1 m out,
            // and one 5 m away gives 1.5 m. The fallback facing is normalised after its height is
            // kept, so a tilted bell also lifts the spot.
            return bell + toward.normalized * Mathf.Min(1.5f, toward.magnitude) + Vector3.up * 0.6f;
        }

        // Keeps a spot at least half a metre above the land height, where there is one.
        internal static Vector3 LiftToLand(Vector3 spot, bool haveLand, float land)
        {
            if (haveLand && spot.y < land + 0.5f)
            {
                // A spot that is already higher is left alone; only spots below land + 0.5 are
                // raised.
                spot.y = land + 0.5f;
            }
            return spot;
        }

        internal static string P(Vector3 v)
        {
            // Invariant culture keeps the decimal point the same in the log on every system
            // locale.
            return "(" + v.x.ToString("0.0", CultureInfo.InvariantCulture) + ", " +
                v.y.ToString("0.0", CultureInfo.InvariantCulture) + ", " +
                v.z.ToString("0.0", CultureInfo.InvariantCulture) + ")";
        }

        internal static string M(float metres)
        {
            return metres.ToString("0.0", CultureInfo.InvariantCulture);
        }

        // Where the loot lands when it is dropped at the player instead of by the bell, and a
        // note on how it came to be - for the log line. The drop goes a step out where there
        // is the room, or right at the player's feet where no floor is found in front, and
        // stands on the floor found below that spot.
        internal static Vector3 AtPlayer(Player player, Vector3 bell, out string note)
        {
            Vector3 standing = player.transform.position;
            Vector3 dir = Flat(player.transform.forward, bell - standing);

            // A wall is looked for at each height, over the whole step plus the room kept
            // clear in front of it.
            float[] hits = new float[WallHeights.Length];
            for (int i = 0; i < WallHeights.Length; i++)
            {
                RaycastHit wall;
                // The ray reaches Ahead + Room, so a wall just past the wanted spot still pulls it
                // back by the room. Hits on the two heights cover both low walls and overhangs.
                hits[i] = Physics.Raycast(standing + Vector3.up * WallHeights[i], dir,
                    out wall, Ahead + Room, Mask,
                    QueryTriggerInteraction.Ignore)
                    ? wall.distance
                    : -1f;
            }

            float keep = Keep(Ahead, Room, hits);
            // The 0.01 tolerance stops a float rounding step from being reported as a wall.
            note = keep < Ahead - 0.01f
                ? "something solid " + M(keep + Room) +
                      " m ahead, so " + M(keep) + " m in front"
                : M(keep) + " m in front";

            // The floor at the spot itself, not at the feet. With no floor there the drop
            // comes back to the feet and the floor below them is looked for instead.
            RaycastHit floor;
            bool found = Physics.Raycast(standing + dir * keep + Vector3.up * FloorFrom,
                Vector3.down, out floor, FloorReach, Mask,
                QueryTriggerInteraction.Ignore);
            // The feet are tried only when the step went out. With keep already zero, the same ray
            // would give the same result again.
            if (!found && keep > 0f)
            {
                keep = 0f;
                note = "no floor in front, so right at the feet";
                found = Physics.Raycast(standing + Vector3.up * FloorFrom,
                    Vector3.down, out floor, FloorReach, Mask,
                    QueryTriggerInteraction.Ignore);
            }

            // With no floor anywhere, the drop uses the feet's height, and the note says so.
            float floorY = found ? floor.point.y : standing.y;

            note += found ? ", floor " + M(standing.y - floorY) + " m below the feet"
                          : ", no floor found, at the feet's height";

            return Place(standing, dir, keep, found, floorY, Lift);
        }

        // An offset from a spot, cut back so it does not pass into whatever lies along it.
        internal static Vector3 ScatterFrom(Vector3 at, Vector3 offset)
        {
            float want = offset.magnitude;
            if (want < 1e-4f)
            {
                return offset;
            }

            RaycastHit wall;
            // The ray reaches past the wanted length by the room, so something just beyond the end
            // still pulls the offset back.
            float hit = Physics.Raycast(at, offset / want, out wall, want + Room,
                Mask, QueryTriggerInteraction.Ignore)
                ? wall.distance
                : -1f;

            return Scatter(offset, hit, Room);
        }

        // Out to the nearest thing the loot could not stand against, pulled in from there by
        // the room. A negative hit leaves the offset as it is.
        internal static Vector3 Scatter(Vector3 offset, float hit, float room)
        {
            if (hit < 0f)
            {
                return offset;
            }

            float want = offset.magnitude;
            if (want < 1e-4f)
            {
                return offset;
            }

            // Clamped in both directions: never further than wanted, never back past the start.
            float keep = Mathf.Clamp(hit - room, 0f, want);
            return offset * (keep / want);
        }
    }
}
