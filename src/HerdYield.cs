using System;
using System.Collections.Generic;
using UnityEngine;

namespace HerdBellMod
{
    /// <summary>
    /// The part that makes a herd a herd: every tamed creature quietly turns its feed into one of
    /// the things it was bred for, and after a while it has actually put something down.
    ///
    /// Nothing here simulates time per creature. The moment is stored on the creature itself (so it
    /// survives saving and reloading), and every so often the elapsed time is worked out from real
    /// time. The passes are staggered, so a large herd does not catch up all at once.
    /// </summary>
    public class HerdYield : MonoBehaviour
    {
        // Stored on the ZDO, so the bookkeeping (where it paused, what it already owes) survives
        // saving and reloading instead of silently vanishing.
        internal const string KeyLast = "sylero_hb_last";
        internal const string KeyProgress = "sylero_hb_progress";
        internal const string KeyStored = "sylero_hb_stored";
        internal const string RpcCollect = "sylero_hb_collect";

        internal static readonly List<HerdYield> All = new List<HerdYield>();

        private static readonly Dictionary<GameObject, int> s_roll = new Dictionary<GameObject, int>();

        private ZNetView m_nview;
        private Character m_character;
        private Tameable m_tameable;
        private bool m_registered;
        private float m_nextTick;
        private bool m_deathDone;

        private static int s_deathDrops;
        private const int DeathLines = 5;

        internal Character Character => m_character;

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_character = GetComponent<Character>();
            m_tameable = GetComponent<Tameable>();
            // Without a view, a ZDO, a character or a tameable there is nothing to track, so the
            // component switches itself off and never joins All or registers the RPC.
            if (m_nview == null || m_nview.GetZDO() == null || m_character == null || m_tameable == null)
            {
                enabled = false;
                return;
            }
            m_nview.Register<Vector3>(RpcCollect, RPC_Collect);
            All.Add(this);
            m_registered = true;
            // Stagger the first pass too, so neither a loaded world nor a spawn storm lands on one frame.
            m_nextTick = Time.time + UnityEngine.Random.Range(2f, TickSeconds);
        }

        private void OnDestroy()
        {
            // Only a component that made it through Awake is in All, so only that one is removed.
            if (m_registered)
            {
                All.Remove(this);
            }
        }

        /// <summary>
        /// A dead creature counts as invalid, so hover text, Stored and Progress fall back to zero
        /// once it dies.
        /// </summary>
        internal bool IsValid => m_registered && m_nview != null && m_nview.IsValid() && m_character != null && !m_character.IsDead();

        internal bool IsTamed => m_character != null && m_character.IsTamed();

        /// <summary>
        /// Growing creatures carry Growup, so the creature counts as grown only once that component
        /// is gone.
        /// </summary>
        internal bool IsGrown => GetComponent<Growup>() == null;

        internal List<Product> Products => YieldTable.For(m_character);

        internal int Stored => IsValid ? m_nview.GetZDO().GetInt(KeyStored, 0) : 0;

        internal float Progress => IsValid ? m_nview.GetZDO().GetFloat(KeyProgress, 0f) : 0f;

        internal bool IsHungry => m_tameable != null && m_tameable.IsHungry();

        internal float SecondsPerYield
        {
            get
            {
                // Example: 10 minutes gives 600 s. With the size option on, 1000 health multiplies
                // by 1 + log10(10) = 2, giving 1200 s. Health of 100 or less keeps the factor at
                // 1, and the factor reaches its cap of 3 at 10000 health.
                float seconds = HerdBellPlugin.YieldMinutes.Value * 60f;
                if (HerdBellPlugin.SlowerForBigCreatures.Value && m_character != null)
                {
                    float hp = Mathf.Max(1f, m_character.m_health);
                    seconds *= Mathf.Clamp(1f + Mathf.Log10(Mathf.Max(1f, hp / 100f)), 1f, 3f);
                }
                // No setting can push a yield below 30 seconds.
                return Mathf.Max(30f, seconds);
            }
        }

        internal bool NearBell => !HerdBellPlugin.RequireBell.Value || HerdBell.InReach(transform.position);

        private void Update()
        {
            if (Time.time < m_nextTick)
            {
                return;
            }
            // The next tick is scheduled before the work runs, so a pass that throws waits a full
            // interval instead of retrying every frame.
            m_nextTick = Time.time + TickSeconds;
            try
            {
                // Only the peer that owns the creature's ZDO updates it.
                if (IsValid && m_nview.IsOwner() && ZNet.instance != null)
                {
                    Tick();
                }
            }
            catch (Exception e)
            {
                HerdBellPlugin.Log.LogDebug("Herd yield update failed on " + name + ": " + e.Message);
            }
        }

        /// <summary>
        /// One pass of the herd keeper, spent on a single creature. Split from <see cref="Update"/> so
        /// the cheap skip checks stay there and the work is easy to read on its own.
        /// </summary>
        private void Tick()
        {
            // The value out of CatchUp is the whole amount held, not only this pass's gain. A pass
            // that caught up with something to hold therefore drops all of it.
            if (!CatchUp(out int stored) || !HerdBellPlugin.AutoDrop.Value)
            {
                return;
            }
            if (stored > 0) DropStored(Feet);
        }

        /// <summary>Where a gift appears: just behind the beast, a little above its feet.</summary>
        private Vector3 Feet => transform.position + transform.forward * -0.6f + Vector3.up * 0.4f;

        /// <summary>
        /// Credits everything earned since the last pass.
        /// Returns whether there was anything to catch up on at all.
        /// </summary>
        private bool CatchUp(out int stored)
        {
            stored = 0;
            if (!IsTamed)
            {
                return false;
            }
            ZDO zdo = m_nview.GetZDO();
            long now = ZNet.instance.GetTime().Ticks;
            long last = zdo.GetLong(KeyLast, 0L);
            // A fresh creature (or a clock that went backwards) only starts its clock here.
            if (last <= 0 || last > now)
            {
                zdo.Set(KeyLast, now);
                return false;
            }
            // While the creature is growing, has no products or is away from a bell, the clock
            // still moves forward. Time spent that way is lost rather than paid out later.
            if (!IsGrown || Products.Count == 0 || !NearBell)
            {
                zdo.Set(KeyLast, now);
                return false;
            }
            stored = zdo.GetInt(KeyStored, 0);
            float progress = zdo.GetFloat(KeyProgress, 0f);
            // The game's last feeding time bounds how much of the stretch counts.
            long fed = zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L);
            bool changed = Accumulate(last, now, fed, m_tameable.m_fedDuration, HerdBellPlugin.RequireFed.Value, SecondsPerYield, HerdBellPlugin.MaxStored.Value, ref stored, ref progress);
            // The clock always advances even when nothing changed, so the same stretch is never
            // counted twice.
            zdo.Set(KeyLast, now);
            if (changed) { zdo.Set(KeyStored, stored); zdo.Set(KeyProgress, progress); }
            return true;
        }

        /// <summary>
        /// Called as the creature dies: catches up once more and drops everything it still holds
        /// where it fell, then forgets any partial progress.
        /// </summary>
        internal void OnDeath()
        {
            if (HerdBellPlugin.DeathDrop == null || !HerdBellPlugin.DeathDrop.Value)
            {
                return;
            }
            // m_deathDone keeps a second death call from dropping the yield twice. Only the owner
            // drops, so peers cannot each spawn a copy.
            if (m_deathDone || !m_registered || m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner() || ZNet.instance == null || m_character == null)
            {
                return;
            }
            m_deathDone = true;
            ZDO zdo = m_nview.GetZDO();
            // Reading the count before catching up lets the death log tell apart the yield just
            // earned from what was already held.
            int before = zdo.GetInt(KeyStored, 0);
            if (!CatchUp(out int owed))
            {
                // When there was nothing to catch up on, the creature still drops what it already
                // held.
                owed = zdo.GetInt(KeyStored, 0);
            }
            // Partial progress is cleared on death, so nothing carries over into the stored data.
            if (zdo.GetFloat(KeyProgress, 0f) != 0f)
            {
                zdo.Set(KeyProgress, 0f);
            }
            if (owed <= 0)
            {
                return;
            }
            DropStored(Feet, false, null, Math.Max(0, owed - before));
        }

        // ------------------------------------------------------------------
        // The accumulation, kept pure: no ZDO, no ticking, just the arithmetic the whole mod rests on.
        // ------------------------------------------------------------------

        private const double TicksPerSecond = TimeSpan.TicksPerSecond; // 10,000,000 ticks to a second

        // How often a creature takes stock of itself, in seconds.
        private const float TickSeconds = 20f;

        /// <summary>
        /// Adds the yield earned over real seconds from <paramref name="last"/> to <paramref name="now"/>
        /// into <paramref name="stored"/>/<paramref name="progress"/>, and says whether either changed.
        /// When <paramref name="requireFed"/> is on, time only counts from <paramref name="fed"/> up to
        /// <paramref name="fed"/> plus <paramref name="fedDuration"/>, so fed-at-noon must not still be
        /// earning long after the food has run out.
        /// </summary>
        internal static bool Accumulate(long last, long now, long fed, float fedDuration, bool requireFed, float secondsPerYield, int max, ref int stored, ref float progress)
        {
            int storedWas = stored;
            float progressWas = progress;
            // A cap below 1 is treated as 1, so the full check and the room left (max - stored)
            // stay meaningful.
            if (max < 1) max = 1;
            // Already full: nothing to add, and nothing left to remember between yields.
            if (stored >= max) { stored = max; progress = 0f; return stored != storedWas || progress != progressWas; }

            long from = last, to = now;
            if (requireFed)
            {
                // Under the feeding rule, a creature never fed earns nothing. The caller still
                // moves the clock, so that stretch is gone.
                if (fed <= 0) return false;
                // Example: fed at tick F with a fedDuration of 600 s, earning stops at F +
                // 6,000,000,000 ticks. A pass whose window lies wholly after that gets a negative
                // span and returns below.
                long stops = fed + (long)(fedDuration * TicksPerSecond);
                from = Math.Max(last, fed);
                to = Math.Min(now, stops);
            }
            double gained = (to - from) / TicksPerSecond;
            if (gained <= 0 || secondsPerYield <= 0) return false;

            // Example: progress 0.5 plus 900 s at 600 s per yield gives total 2.0. Two whole
            // yields are added, limited by the room left below max, and 0 remains as progress.
            double total = progress + gained / secondsPerYield;
            int whole = (int)Math.Min(Math.Floor(total), max - stored);
            stored += whole;
            total -= whole;
            // Still earning, so keep only the fraction short of the next one. Once full, no
            // partial progress is kept.
            progress = stored >= max ? 0f : (float)Math.Min(total, 0.9999);
            return stored != storedWas || progress != progressWas;
        }

        // ------------------------------------------------------------------
        // Collecting
        // ------------------------------------------------------------------

        internal void RequestCollect(Vector3 dropAt)
        {
            if (IsValid)
            {
                // The RPC goes through the creature's view. The handler below acts only on the
                // owner, so a peer that does not own it just asks.
                m_nview.InvokeRPC(RpcCollect, dropAt);
            }
        }

        private void RPC_Collect(long sender, Vector3 dropAt)
        {
            try
            {
                // Only the owner mutates the ZDO (the count and the clock must change as one), and
                // only a peer that actually holds the creature can spawn its drops - client or host.
                if (!IsValid || !m_nview.IsOwner())
                {
                    return;
                }
                // Catching up first means the collect also hands out what was earned since the
                // last pass.
                CatchUp(out _);
                DropStored(dropAt, HerdBellPlugin.DropAtPlayer.Value, Talk.NameOf(sender));
            }
            catch (Exception e)
            {
                HerdBellPlugin.Log.LogWarning("Collecting from " + name + " failed: " + e.Message);
            }
        }

        private void DropStored(Vector3 at, bool keepOutOfWalls = false, string forWho = null, int deathCaughtUp = -1)
        {
            ZDO zdo = m_nview.GetZDO();
            // The count is zeroed before anything spawns, so a failure partway can lose items but
            // never drop them twice. With no products the count is still cleared.
            int stored = zdo.GetInt(KeyStored, 0);
            if (stored <= 0)
            {
                return;
            }
            List<Product> products = Products;
            zdo.Set(KeyStored, 0);
            if (products.Count == 0)
            {
                return;
            }

            // s_roll is shared by every creature. It is cleared before and after use so no roll
            // leaks into the next drop.
            s_roll.Clear();
            int level = m_character.GetLevel();
            // Each stored yield is rolled on its own against the product table, weighted by the
            // creature's level.
            for (int i = 0; i < stored; i++)
            {
                YieldTable.Roll(products, level, s_roll);
            }

            // The first pile made is remembered as the stacks go down, for the settle check in LogDrop.
            string items = "";
            GameObject first = null;
            string firstName = null;
            Vector3 firstAt = at;
            foreach (KeyValuePair<GameObject, int> kv in s_roll)
            {
                GameObject pile = DropStacks(kv.Key, kv.Value, at, keepOutOfWalls);
                items += (items.Length > 0 ? ", " : "") + kv.Key.name + " x" + kv.Value;
                if (first == null && pile != null) { first = pile; firstName = kv.Key.name; firstAt = pile.transform.position; }
            }
            s_roll.Clear();

            if (deathCaughtUp >= 0)
            {
                // A death drop writes its own capped log line and skips the collect and auto-drop
                // logging.
                try { LogDeathDrop(at, stored, deathCaughtUp, items); }
                catch (Exception e) { HerdBellPlugin.Log.LogDebug("Logging a death drop failed: " + e.Message); }
                return;
            }
            LogDrop(at, stored, items, keepOutOfWalls, forWho, first, firstName, firstAt);
        }

        // One line every time a creature drops its yield, with the land's own height from the
        // Heightmap beside the drop spot, so a spot under the ground shows up in the same line.
        private void LogDrop(Vector3 at, int stored, string items, bool keepOutOfWalls, string forWho, GameObject first, string firstName, Vector3 firstAt)
        {
            try
            {
                string who = Utils.GetPrefabName(gameObject);
                string yields = stored + (stored == 1 ? " yield" : " yields") + " (" + (items.Length > 0 ? items : "nothing rolled") + ")";
                // A spot more than half a metre below the terrain height is flagged as under the
                // ground.
                string land = Heightmap.GetHeight(at, out float groundAt) ? " Land height there " + DropSpot.M(groundAt) + (at.y < groundAt - 0.5f ? ", so the spot is under the ground." : ".") : "";
                if (forWho == null)
                {
                    Talk.Info("auto", who + " dropped " + yields + " by itself at its feet, " + DropSpot.P(at) + "." + land);
                    return;
                }
                Talk.Info("collect", who + " handed out " + yields + " for " + forWho + " at " + DropSpot.P(at) + (keepOutOfWalls ? ", scatter kept out of walls." : ".") + land);
                // Next interesting moment: where the first pile actually ends up - a scattered drop
                // can keep moving after it lands, and the spawn height alone cannot show that.
                if (first != null && Talk.Ready("settle")) StartCoroutine(Settle(first, firstName, who, firstAt));
            }
            catch (Exception e) { HerdBellPlugin.Log.LogDebug("Logging a drop failed: " + e.Message); }
        }

        private System.Collections.IEnumerator Settle(GameObject item, string itemName, string animal, Vector3 droppedAt)
        {
            yield return new WaitForSeconds(2f);
            // A destroyed item means it was picked up or merged into another stack during the
            // wait.
            if (item == null)
            {
                Talk.Info("settle", "2 s later the " + itemName + " from " + animal + " was already picked up or stacked with another.");
                yield break;
            }
            Vector3 later = item.transform.position;
            float lifted = later.y - droppedAt.y;
            Talk.Info("settle", "2 s later the " + itemName + " from " + animal + " is at " + DropSpot.P(later) + ", " + DropSpot.M(Vector3.Distance(later, droppedAt)) + " m from where it appeared" + (lifted > 1.5f ? " and " + DropSpot.M(lifted) + " m higher: something lifted it (onto the land above?)." : "."));
        }

        // Logs what a dying creature dropped where it fell.
        private void LogDeathDrop(Vector3 at, int owed, int caughtUp, string items)
        {
            s_deathDrops++;
            // Once the count reaches DeathLines, that last line says so, and later deaths log
            // nothing.
            if (s_deathDrops > DeathLines) return; // Only the first few per session are logged.
            // GetLevel starts at 1, so the stars shown are the level minus one.
            int stars = Mathf.Max(0, m_character.GetLevel() - 1);
            HerdBellPlugin.Log.LogInfo(Utils.GetPrefabName(gameObject) + " (" + stars + (stars == 1 ? " star" : " stars") + ") died holding " + owed + (owed == 1 ? " yield" : " yields") + (caughtUp > 0 ? " (" + caughtUp + " just earned)" : "") + ": dropped " + (items.Length > 0 ? items : "nothing rolled") + " where it fell, " + DropSpot.P(at) + "." + (s_deathDrops == DeathLines ? " (Further death drops this session are not logged.)" : ""));
        }

        /// <summary>
        /// Drops one item <paramref name="amount"/> times, in piles of at most the prefab's own
        /// stack size, so a huge roll never makes one pile too big to pick up. Returns the first
        /// pile made, so a caller has something concrete to watch afterwards.
        /// </summary>
        internal static GameObject DropStacks(GameObject prefab, int amount, Vector3 at, bool keepOutOfWalls)
        {
            ItemDrop prefabDrop = prefab.GetComponent<ItemDrop>();
            if (prefabDrop == null || amount <= 0)
            {
                return null;
            }
            // Example: 120 items with a max stack of 50 spawn piles of 50, 50 and 20. A stack size
            // of 0 or less is treated as 1.
            int maxStack = Mathf.Max(1, prefabDrop.m_itemData.m_shared.m_maxStackSize);
            GameObject first = null;
            while (amount > 0)
            {
                int stack = Mathf.Min(amount, maxStack);
                amount -= stack;
                // A little scatter, pushed out of nearby walls when asked, so the gift is findable
                // instead of buried at the animal's feet.
                Vector3 scatter = UnityEngine.Random.insideUnitSphere * 0.6f;
                // The vertical offset always lies between 0.2 and 0.5, so a pile starts above the
                // drop point, never below it.
                scatter.y = Mathf.Abs(scatter.y) * 0.3f + 0.2f;
                if (keepOutOfWalls) scatter = DropSpot.ScatterFrom(at, scatter);

                GameObject go = UnityEngine.Object.Instantiate(prefab, at + scatter,
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                if (first == null) first = go;
                ItemDrop drop = go.GetComponent<ItemDrop>();
                if (drop != null)
                {
                    // Dropped items take on the current world level, like other items spawned in
                    // that world.
                    drop.m_itemData.m_worldLevel = Game.m_worldLevel;
                    drop.SetStack(stack);
                }
                Rigidbody body = go.GetComponent<Rigidbody>();
                if (body != null)
                {
                    Vector3 push = UnityEngine.Random.insideUnitSphere;
                    // The push always points upward, with at least 0.5 on y before it is scaled.
                    push.y = Mathf.Abs(push.y) + 0.5f;
                    body.AddForce(push * 2.5f, ForceMode.VelocityChange);
                }
            }
            return first;
        }
    }
}
