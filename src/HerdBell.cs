/*
 * Implements a buildable bell that, when the local player uses it, asks every tamed creature in
 * reach with stored yields to drop them at one chosen spot, and tells peers to play its swing and
 * sound. A bell joins the static All list in Start only when its network view is valid, and leaves
 * the list on destroy; InReach scans that list. Interact picks the drop spot through DropSpot,
 * then calls RequestCollect on each qualifying HerdYield. The ring RPC sets the start time that
 * Update animates. Hover text is rebuilt at most every half second, from static buffers shared by
 * all bells, with creatures grouped by their localized name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace HerdBellMod
{
    // A bell you build that, when you interact with it, collects the stored yields of every
    // tamed animal within BellRadius.
    public class HerdBell : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Registered in Start and invoked in Interact; both sides must use this same string.
        /// </summary>
        private const string RpcRing = "sylero_hb_ring";

        /// <summary>
        /// Seconds the cached hover text is reused before BuildText runs again.
        /// </summary>
        private const float TextRefresh = 0.5f;
        /// <summary>
        /// Once this many seconds have passed since the ring, Update snaps the swing back to rest
        /// and stops.
        /// </summary>
        private const float SwingTime = 3f;
        /// <summary>
        /// Peak swing angle in degrees, before any decay.
        /// </summary>
        private const float SwingAmplitude = 30f;
        /// <summary>
        /// Full swings per second.
        /// </summary>
        private const float SwingFrequency = 1.4f;
        /// <summary>
        /// Decay time in seconds: at 0.9 s the swing is down to about 37% of its peak, and at 3 s
        /// to about 3.6%, roughly 1 degree.
        /// </summary>
        private const float SwingDecay = 0.9f;

        /// <summary>
        /// The part that swings. When it is not set, no animation plays, but the sound still does.
        /// </summary>
        public Transform m_swing;

        /// <summary>
        /// Every bell that started with a valid network view. The list is shared by all instances
        /// and read by InReach.
        /// </summary>
        internal static readonly List<HerdBell> All = new List<HerdBell>();

        private ZNetView m_nview;
        private bool m_registered;
        private AudioSource m_audio;
        private bool m_swinging;
        private float m_ringStart = -100f;
        /// <summary>
        /// Captured in Start. Each swing frame is applied on top of it, and it is restored when the
        /// swing ends.
        /// </summary>
        private Quaternion m_swingRest = Quaternion.identity;

        /// <summary>
        /// A null value forces the next hover to rebuild the text.
        /// </summary>
        private string m_cachedText;
        private float m_cachedAt = -100f;
        /// <summary>
        /// Starts far in the past so the first press is never held back by the 2.5 s cooldown.
        /// </summary>
        private float m_lastLocalRing = -100f;

        /// <summary>
        /// Per-name tallies for the hover text. Count covers every tamed creature in reach, Young
        /// counts those not grown, Ready sums the stores of grown ones, and Hungry counts grown
        /// hungry ones only when feeding is required.
        /// </summary>
        private sealed class Group
        {
            public string Name;
            public int Count;
            public int Ready;
            public int Hungry;
            public int Young;
            public string Yields;
        }

        /// <summary>
        /// These three buffers are shared by every bell. BuildText clears them on each call, so
        /// their contents hold only during one call.
        /// </summary>
        private static readonly StringBuilder s_text = new StringBuilder();
        private static readonly Dictionary<string, Group> s_groups = new Dictionary<string, Group>();
        private static readonly List<Group> s_sorted = new List<Group>();

        private void Start()
        {
            m_nview = GetComponent<ZNetView>();
            // Without a valid view the bell never joins All and never registers the RPC, so
            // IsValid stays false: the hover shows only the name and Interact refuses.
            if (m_nview == null || !m_nview.IsValid())
            {
                return;
            }

            All.Add(this);
            // Tells OnDestroy that this bell must be taken back out of All.
            m_registered = true;

            m_nview.Register(RpcRing, RPC_Ring);

            if (m_swing != null)
            {
                m_swingRest = m_swing.localRotation;
            }

            // A full 3D sound (spatialBlend 1) that fades linearly from 4 m to 70 m, with doppler
            // off so the pitch is not shifted by movement.
            m_audio = gameObject.AddComponent<AudioSource>();
            m_audio.playOnAwake = false;
            m_audio.spatialBlend = 1f;
            m_audio.rolloffMode = AudioRolloffMode.Linear;
            m_audio.minDistance = 4f;
            m_audio.maxDistance = 70f;
            m_audio.dopplerLevel = 0f;
        }

        private void OnDestroy()
        {
            if (m_registered)
            {
                All.Remove(this);
            }
        }

        internal bool IsValid
        {
            // Also checks the view again, since it can stop being valid after Start.
            get { return m_registered && m_nview != null && m_nview.IsValid(); }
        }

        // Whether a spot counts as within reach of this bell: within BellRadius on the level,
        // and no more than 20 m above or below the bell.
        internal bool Reaches(Vector3 point)
        {
            Vector3 offset = point - transform.position;
            // Height is checked first. A creature 25 m above the bell is out of reach whatever the
            // radius.
            if (Mathf.Abs(offset.y) > 20f)
            {
                return false;
            }

            offset.y = 0f;
            float radius = HerdBellPlugin.BellRadius.Value;
            // Compares squared lengths, so no square root is taken. With a radius of 30, a point
            // 20 m east and 25 m north gives 1025, which is more than 900, so it is out of reach.
            return offset.sqrMagnitude <= radius * radius;
        }

        // Whether any working bell covers a point.
        internal static bool InReach(Vector3 point)
        {
            // Returns on the first bell that covers the point. Destroyed bells compare equal to
            // null and are skipped.
            for (int i = 0; i < All.Count; i++)
            {
                HerdBell bell = All[i];
                if (bell != null && bell.IsValid && bell.Reaches(point))
                {
                    return true;
                }
            }
            return false;
        }

        // --- Hoverable ---

        public string GetHoverName()
        {
            return "Herd bell";
        }

        public float GetHoverOffset()
        {
            return 0.5f;
        }

        public string GetHoverText()
        {
            try
            {
                if (!IsValid)
                {
                    return "Herd bell";
                }

                // Within half a second of the last build, the same string is returned.
                if (m_cachedText != null && Time.time - m_cachedAt < TextRefresh)
                {
                    return m_cachedText;
                }

                m_cachedText = BuildText();
                m_cachedAt = Time.time;
                return m_cachedText;
            }
            catch (Exception ex)
            {
                // A failure is logged at debug level and only the name is shown, so hovering never
                // throws.
                HerdBellPlugin.Log.LogDebug("Herd bell hover failed: " + ex.Message);
                return "Herd bell";
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held press does nothing; only a fresh press rings.
            if (hold)
            {
                return false;
            }

            Player player = user as Player;
            // Only the local player's own use goes further; any other user gets false.
            if (player == null || player != Player.m_localPlayer || !IsValid)
            {
                return false;
            }

            try
            {
                // Local cooldown: a ring at 10.0 s blocks a press at 11.9 s and allows one at 12.5
                // s. The time is stamped only after the access check passes.
                if (Time.time - m_lastLocalRing < 2.5f)
                {
                    return false;
                }

                // The bell can only be rung by someone allowed in the private area it stands in.
                if (!PrivateArea.CheckAccess(transform.position, 0f, true, false))
                {
                    return false;
                }

                // Clearing the cache makes the next hover rebuild the text, so the emptied stores
                // show at once.
                m_lastLocalRing = Time.time;
                m_cachedText = null;

                // Sent to every peer, so each one runs RPC_Ring and plays the swing and the sound.
                m_nview.InvokeRPC(ZNetView.Everybody, RpcRing);

                Vector3 bellAt = transform.position;
                Vector3 standing = player.transform.position;

                // The old spot: a step from the bell towards the player, kept above the land.
                Vector3 at = DropSpot.OldSpot(bellAt, standing, transform.forward);
                float land;
                // Land is used only when GetHeight reports that a height was found.
                bool haveLand = Heightmap.GetHeight(at, out land);
                // Example: with land at 12.0 and the spot at 11.8, the spot is raised to 12.5.
                Vector3 old = DropSpot.LiftToLand(at, haveLand, land);

                // With the drop at the player switched on, the loot lands in front of the
                // player instead.
                bool atPlayer = HerdBellPlugin.DropAtPlayer.Value;
                // The spot by the bell is the default. why carries the reason into the log line.
                Vector3 spot = old;
                string why = "old spot by the bell, Yields drop at your feet is off";
                if (atPlayer)
                {
                    try
                    {
                        // AtPlayer fills why with its own account of how the spot was chosen.
                        spot = DropSpot.AtPlayer(player, bellAt, out why);
                    }
                    catch (Exception ex)
                    {
                        // If the spot check throws, the loot goes to the player's feet, lifted by
                        // DropSpot.Lift.
                        spot = player.transform.position + Vector3.up * DropSpot.Lift;
                        why = "the spot check failed (" + ex.Message + "), so at the feet";
                    }
                }

                int stored = 0;
                int animals = 0;
                foreach (HerdYield h in HerdYield.All)
                {
                    // Stored is read once per creature. Only creatures with something stored are
                    // asked, and every one of them gets the same spot.
                    if (h != null && h.IsValid && h.IsTamed && Reaches(h.transform.position))
                    {
                        int n = h.Stored;
                        if (n > 0)
                        {
                            stored += n;
                            animals++;
                            h.RequestCollect(spot);
                        }
                    }
                }

                // The log line is written only when something was collected, through Talk's
                // rate-limited "ring" kind.
                if (stored > 0)
                {
                    Vector3 feet = player.transform.position;
                    Talk.Info("ring", "Bell rung by " + player.GetPlayerName() +
                        " standing at " + DropSpot.P(feet) + ": " + stored + (stored == 1 ? " yield" : " yields") +
                        " from " + animals + (animals == 1 ? " animal" : " animals") +
                        " drop " + (atPlayer ? "at the player" : "by the bell") +
                        ", at " + DropSpot.P(spot) + " (" + why + ")." +
                        " The old spot would have been " + DropSpot.P(old) +
                        (haveLand ? "; the land height there is " + DropSpot.M(land) +
                            ", " + DropSpot.M(land - feet.y) + " m above the player's feet."
                            : "; no land height found there."));
                }

                // The centre message always appears. When nothing is ready, it mentions feeding
                // only if feeding is required.
                player.Message(MessageHud.MessageType.Center,
                    stored > 0
                        ? "The herd brings in " + stored + (stored == 1 ? " yield" : " yields") +
                              " from " + animals + (animals == 1 ? " animal" : " animals")
                        : (HerdBellPlugin.RequireFed.Value ? "Nothing ready yet. Keep the herd fed."
                                                          : "Nothing ready yet"));

                return true;
            }
            catch (Exception ex)
            {
                // Any failure during the ring is logged as a warning with the full exception, and
                // the press counts as not handled.
                HerdBellPlugin.Log.LogWarning("Ringing the Herd bell failed: " + ex);
                return false;
            }
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // Using an item on the bell does nothing.
            return false;
        }

        private void RPC_Ring(long sender)
        {
            // A new ring restarts the swing from zero, even in the middle of a swing.
            m_ringStart = Time.time;
            m_swinging = true;

            try
            {
                if (m_audio != null)
                {
                    // Route the bell through the game's sound effects mixer once it is known,
                    // so it follows the sound effects volume.
                    if (m_audio.outputAudioMixerGroup == null)
                    {
                        m_audio.outputAudioMixerGroup = BellVisuals.SfxMixer;
                    }

                    // The pitch varies by up to 4% either way, so repeated rings do not sound the
                    // same.
                    m_audio.pitch = UnityEngine.Random.Range(0.96f, 1.04f);
                    m_audio.PlayOneShot(BellVisuals.BellClip, HerdBellPlugin.BellVolume.Value);
                }
            }
            catch (Exception ex)
            {
                HerdBellPlugin.Log.LogDebug("Bell sound failed: " + ex.Message);
            }
        }

        private void Update()
        {
            if (!m_swinging || m_swing == null)
            {
                return;
            }

            // Example at t = 0.2 s: sin(1.76) is 0.982 and exp(-0.222) is 0.80, so the angle is
            // about 23.6 degrees.
            float t = Time.time - m_ringStart;
            if (t > SwingTime)
            {
                // The exact rest rotation is restored so no tilt is left behind.
                m_swing.localRotation = m_swingRest;
                m_swinging = false;
                return;
            }

            float angle = SwingAmplitude *
                Mathf.Sin(t * Mathf.PI * 2f * SwingFrequency) *
                Mathf.Exp(-t / SwingDecay);

            // Rotates about the swing's local z axis, on top of its rest rotation.
            m_swing.localRotation = m_swingRest * Quaternion.Euler(0f, 0f, angle);
        }

        private string BuildText()
        {
            s_groups.Clear();
            int tamedCount = 0;
            int readyCount = 0;

            foreach (HerdYield h in HerdYield.All)
            {
                // Creatures with no products are counted nowhere, not even in the tamed total.
                if (h == null || !h.IsValid || !h.IsTamed || !Reaches(h.transform.position) ||
                    h.Products.Count == 0)
                {
                    continue;
                }

                // Groups are keyed by display name, so two prefabs sharing one name share a group,
                // and its Yields text comes from whichever creature is seen first.
                string name = Localization.instance != null
                    ? Localization.instance.Localize(h.Character.m_name)
                    : h.Character.m_name;

                Group g;
                if (!s_groups.TryGetValue(name, out g))
                {
                    g = new Group { Name = name, Yields = YieldTable.Describe(h.Products) };
                    s_groups.Add(name, g);
                }

                g.Count++;
                tamedCount++;

                // A young creature counts toward Count but adds nothing to Ready or Hungry.
                if (!h.IsGrown)
                {
                    g.Young++;
                    continue;
                }

                int n = h.Stored;
                g.Ready += n;
                readyCount += n;
                if (HerdBellPlugin.RequireFed.Value && h.IsHungry)
                {
                    g.Hungry++;
                }
            }

            s_text.Length = 0;
            s_text.Append("Herd bell");
            s_text.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Ring the bell");
            s_text.Append(readyCount > 0
                ? " - " + readyCount + (readyCount == 1 ? " yield" : " yields") + " ready"
                : " - nothing ready yet");

            // With no tamed creature in reach, the text returns early with the radius printed as a
            // whole number, for example 30.
            if (tamedCount == 0)
            {
                s_text.Append(
                    "\n<color=#c0c0c0>No tamed animals within " +
                    HerdBellPlugin.BellRadius.Value.ToString("0") + " m</color>");
                // The whole text goes through the game's localization, so the $KEY_Use token is
                // resolved there.
                return Localization.instance == null
                    ? s_text.ToString()
                    : Localization.instance.Localize(s_text.ToString());
            }

            s_sorted.Clear();
            s_sorted.AddRange(s_groups.Values);
            // Sorted by Count, largest first. List.Sort is not stable, so groups with equal counts
            // may come out in any order.
            s_sorted.Sort(delegate(Group a, Group b) { return b.Count.CompareTo(a.Count); });

            // At most six kinds are listed: with nine kinds, six lines are followed by "… and 3
            // more kinds".
            const int Max = 6;
            int shown = 0;
            foreach (Group g in s_sorted)
            {
                if (shown == Max)
                {
                    int more = s_sorted.Count - shown;
                    s_text.Append("\n<color=#c0c0c0>… and " + more + (more == 1 ? " more kind" : " more kinds") + "</color>");
                    break;
                }

                s_text.Append("\n").Append(g.Name).Append(" x").Append(g.Count).Append(": ");

                var parts = new List<string>();
                if (g.Ready > 0)
                {
                    parts.Add(g.Ready + " ready");
                }
                if (g.Hungry > 0)
                {
                    parts.Add("<color=#ff9a7a>" + g.Hungry + " hungry</color>");
                }
                if (g.Young > 0)
                {
                    parts.Add(g.Young + " young");
                }
                // A grown, fed creature with nothing stored is shown as "working".
                if (parts.Count == 0)
                {
                    parts.Add("working");
                }

                s_text.Append(string.Join(", ", parts.ToArray()));
                s_text.Append(" <color=#c0c0c0>(").Append(g.Yields).Append(")</color>");

                shown++;
            }

            return Localization.instance == null
                ? s_text.ToString()
                : Localization.instance.Localize(s_text.ToString());
        }
    }
}
