/*
 * Builds the two-column leaderboard text for the current world. MakeRank takes the owner list
 * sorted by score from the world's owner manager and numbers it from its last entry downward. It
 * writes names and scores line by line into two parallel Text labels. Along the way it caches the
 * local player's place and score and the owner count, which the read-only properties expose. The
 * world is read through the UIController singleton, so MakeRank needs that controller's world to
 * be set.
 */
using System;
using System.Collections.Generic;
using System.Text;
using DRAVOLIN.Networking;
using UnityEngine;
using UnityEngine.UI;

namespace ELNOVIK.ExileSkies {
    
    /// <summary>
    /// Singleton whose only work is MakeRank; the cached score, rank and player count stay at 0, 50
    /// and 50 until the first call.
    /// </summary>
    [SerializeField]
    public sealed class UIRankingController : Controller<UIRankingController> {
        [Space(5f)]
        [Header("### SETTINGS")]
        [SerializeField]
        Text
            rankingLabel_names;
        [SerializeField]
        Text
            rankingLabel_scores;
        [NonSerialized]
        uint lastScore;
        [NonSerialized]
        byte lastRank = 50;
        [NonSerialized]
        byte mostPlayers = 50;

        public uint LastScore {
            get { return lastScore; }
        }
        public byte LastRank {
            get { return lastRank; }
        }
        public byte MostPlayers {
            get { return mostPlayers; }
        }
        public ESClientWorld World {
            get { return Controller<UIController>.Instance.World; }
        }

        public void MakeRank() {
            if (World.Player == null)
                return;
            List<KeyValuePair<int, KKOwner>> items;
            World.OwnerManager.SortOwnersByScore(out items);
            mostPlayers = (byte)items.Count;
            StringBuilder strBuilder_names = new StringBuilder();
            StringBuilder strBuilder_scores = new StringBuilder();
            Boolean foundOurPlayer = false;
            // Reset so that a player who never appears in the list gets place 0 on the appended
            // line.
            lastRank = 0;
            int plusComparer = 10;
            // The loop walks items from its end while i counts places from 1, so items[Count - i]
            // is shown at place i and the last entry gets place 1.
            int iter = mostPlayers - 1;
            for (int i = 1; iter >= 0; iter--, i++) {
                KKOwner owner = items[iter].Value;
                // The bump to 11 is checked at place 10, so it needs ten or more owners and the
                // player already listed.
                if (i == 10 && foundOurPlayer == true) {
                    ++plusComparer;
                }
                // Places at or past the cutoff are not printed, but the loop keeps going so the
                // player's place and score are still recorded. Example: with 15 owners and the
                // player at place 12, places 1 to 9 are listed. Place 10 is skipped because the
                // bump never happened, and place 12 sets lastRank to 12.
                if (i >= plusComparer) {
                    if (owner == World.Player) {
                        lastScore = items[iter].Value.Score;
                        lastRank = (byte)i;
                    }
                    continue;
                }
                // Places 1 to 3 get no color tag, 4 to 6 one color and 7 onward another; the
                // player's own row replaces both with a larger size and its own color.
                string cL = string.Empty, cE = string.Empty;
                if (i > 3 && i <= 6) {
                    cL = "<color=#76F000FF>";
                    cE = "</color>";
                }
                else if (i > 6) {
                    cL = "<color=#00D81CFF>";
                    cE = "</color>";
                }
                if (owner == World.Player) {
                    cL = "<size=26><color=#00FFFFFF>";
                    cE = "</color></size>";
                    foundOurPlayer = true;
                    lastRank = (byte)i;
                    lastScore = items[iter].Value.Score;
                }
                strBuilder_names.AppendLine(cL + i + "\t" + items[iter].Value.Name + cE);
                strBuilder_scores.AppendLine(cL + items[iter].Value.Score + cE);
            }
            // When the player's row was not printed, it is added after an ellipsis using the
            // recorded place, but the score comes from World.Player.Score rather than the list
            // entry.
            if (!foundOurPlayer) {
                strBuilder_names.AppendLine("...\n<size=26><color=#00FFFFFF>" + lastRank + "\t" + World.Player.Name + "</color></size>");
                strBuilder_scores.AppendLine("...\n<size=26><color=#00FFFFFF>" + World.Player.Score + "</color></size>");
            }
            rankingLabel_names.text = strBuilder_names.ToString();
            rankingLabel_scores.text = strBuilder_scores.ToString();
        }
    }
}
