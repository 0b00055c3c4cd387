using System;
using System.Collections.Generic;
using UnityEngine;

namespace HerdBellMod
{
    // How the mod talks back in the log, and names who said what.
    internal static class Talk
    {
        /// <summary>
        /// How many lines of each kind always show before the limit starts.
        /// </summary>
        private const int Free = 30;
        /// <summary>
        /// Seconds of real time between lines once the limit is on; Time.realtimeSinceStartup is
        /// used, so pausing or time scale does not change it.
        /// </summary>
        private const float Gap = 20f;

        private sealed class State
        {
            public int Count;
            public float Next;
            public int Skipped;
        }

        private static readonly Dictionary<string, State> s_states = new Dictionary<string, State>();

        // The same kind of line can come many times a second. The first Free lines of a kind
        // always show; after that at most one line per Gap seconds, and that line carries a
        // count of the ones that were left out.
        internal static bool Ready(string kind)
        {
            State state;
            if (!s_states.TryGetValue(kind, out state))
            {
                // A kind never logged yet is always ready.
                return true;
            }
            // This only asks; Info updates the counts, so callers can skip building an expensive
            // line when it would be dropped anyway.
            return state.Count < Free || Time.realtimeSinceStartup >= state.Next;
        }

        internal static void Info(string kind, string text)
        {
            try
            {
                State state;
                if (!s_states.TryGetValue(kind, out state))
                {
                    state = new State();
                    s_states[kind] = state;
                }

                float now = Time.realtimeSinceStartup;
                if (state.Count >= Free && now < state.Next)
                {
                    state.Skipped++;
                    return;
                }

                state.Count++;
                // Next is also moved during the first Free lines, so the first line after them may
                // have to wait up to Gap.
                state.Next = now + Gap;
                if (state.Skipped > 0)
                {
                    text += " (" + state.Skipped + " similar lines skipped)";
                    state.Skipped = 0;
                }

                // Logging must never break the game. Any failure is sent to Debug and the line is
                // lost.
                HerdBellPlugin.Log.LogInfo(text);
            }
            catch (Exception ex)
            {
                HerdBellPlugin.Log.LogDebug("Logging failed: " + ex.Message);
            }
        }

        // The character name for a sender id, with the id kept when the player is not known
        // here.
        internal static string NameOf(long sender)
        {
            try
            {
                // The local player is matched by id first, because the local player's own name is
                // known without the player list.
                if (sender == ZNet.GetUID() && Player.m_localPlayer != null)
                {
                    return Player.m_localPlayer.GetPlayerName();
                }

                if (ZNet.instance != null)
                {
                    foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
                    {
                        if (info.m_characterID.UserID == sender)
                        {
                            return info.m_name;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            // Any failure, or no match, falls back to the raw id.
            return "player " + sender;
        }
    }
}
