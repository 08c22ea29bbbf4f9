/*
 * Runs a wave-based shooting range round as a static state machine driven from outside by Tick
 * each frame. StandPressed or BeginCountdown moves Idle to Countdown, Tick calls Go once three
 * seconds pass, and Go spawns the first wave through NextWave. While Running, Tick turns dead or
 * vanished enemies into kills and score, keeps the rest inside the room, and uses nextWaveAt to
 * schedule the next wave after a clear. Finish records the best time per wave count or the best
 * infinite wave count and enters Result, which Menu or StandPressed leave again. The wall screen
 * is rebuilt from the same static fields, throttled to 0.1 s unless forced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using WKMapLoader;

namespace BelneDex
{
    // Shooting range: the red button at the glass starts a countdown, the player
    // gets the chosen weapon, and waves of the chosen enemies spawn in the range
    // room until all waves are cleared (or without end when waves is 0).
    // Settings are two screens: GAME (weapon, waves) and ENEMIES (one toggle each).
    internal static class ShootGame
    {
        /// <summary>
        /// Result is entered by Finish; Busy covers only Countdown and Running, so on the result
        /// screen the menu and the red button work again.
        /// </summary>
        private enum State { Idle, Countdown, Running, Result }

        /// <summary>
        /// Settings and cached prefab for one enemy kind; the shared instances in Kinds are changed
        /// by the menu toggle and by Prefab.
        /// </summary>
        private class Kind
        {
            public string name;
            public string id;
            public bool flier;
            public bool on;
            public int points;
            public GameObject prefab;
            public bool looked;     // not found yet -> don't search again
        }

        /// <summary>
        /// One spawned enemy; when no GameEntity is found in its children, ent is null and only
        /// destruction of go counts as a kill.
        /// </summary>
        private class Live
        {
            public GameObject go;
            public GameEntity ent;
            public Kind kind;
        }

        /// <summary>
        /// WeaponNames and WeaponItems are both indexed by Weapon, so they must keep the same
        /// length and order.
        /// </summary>
        private static readonly string[] WeaponNames = { "Handgun", "Flare gun", "Rho spear" };
        private static readonly string[] WeaponItems =
            { "Item_Handgun", "Item_Flaregun", "Item_Artifact_Rebar_Return" };

        /// <summary>
        /// Only Moth Whelp and Gasbag start enabled; points is what each kill of that kind adds to
        /// score.
        /// </summary>
        private static readonly Kind[] Kinds =
        {
            new Kind { name = "Moth Whelp", id = "Denizen_Moth", flier = true, points = 30, on = true },
            new Kind { name = "Bloodbug", id = "Denizen_Bloodbug", flier = true, points = 25 },
            new Kind { name = "Spitter Bloodbug", id = "Denizen_Bloodbug_Spitter", flier = true, points = 30 },
            new Kind { name = "Gasbag", id = "Denizen_Gasbag", flier = true, points = 10, on = true },
            new Kind { name = "Buddy", id = "Denizen_Drone_Buddy", flier = true, points = 20 },
            new Kind { name = "Grub Aunt", id = "Denizen_Grub_Aunt", points = 10 },
            new Kind { name = "Hopper Roach", id = "Denizen_HopperRoach", points = 20 },
        };

        public static int Weapon;
        public static int Waves = 5;       // 0 = infinite
        private const int FirstWave = 3;   // enemies in the first wave
        private const int PerWave = 2;     // more enemies in every wave after

        /// <summary>
        /// Waves cycles through 0 to 50 in the menu, and BeginCountdown clamps larger values to
        /// this.
        /// </summary>
        private const int MaxWaves = 50;
        /// <summary>
        /// Seconds between a cleared wave and the spawn of the next one.
        /// </summary>
        private const float WaveBreak = 2f;

        private static State state = State.Idle;
        /// <summary>
        /// All times are Time.time seconds; nextWaveAt of 0 means no wave is pending.
        /// </summary>
        private static float countEnd, startTime, endTime, nextWaveAt, nextAmmo, nextScreen;
        /// <summary>
        /// Starts at 4 so the first countdown number, 3, differs and gets shown.
        /// </summary>
        private static int lastCount;
        /// <summary>
        /// wave counts waves spawned and cleared the last wave fully cleared, so they differ while
        /// a wave is alive.
        /// </summary>
        private static int wave, cleared, kills, score;
        private static bool won, newTop;
        private static readonly List<Live> live = new List<Live>();
        private static System.Random rng = new System.Random();

        // Best times per wave count and the infinite run's top score.
        private static readonly Dictionary<int, float> bestTime = new Dictionary<int, float>();
        /// <summary>
        /// -1 means no infinite run has finished yet, so even a run with 0 cleared waves becomes
        /// the top score (0 &gt; -1).
        /// </summary>
        private static int bestInfinite = -1;

        private static bool Busy => state == State.Countdown || state == State.Running;
        private static bool Infinite => Waves == 0;
        /// <summary>
        /// Looked up again on every use, so a room that gets disabled mid-round makes Tick stop the
        /// round.
        /// </summary>
        private static MapRangeRoom Room => MapRangeRoom.All.FirstOrDefault(r => r != null && r.isActiveAndEnabled);

        // Wave n spawns 3, 5, 7, ... enemies, each of a random enabled kind.
        private static int WaveSize(int n) { return FirstWave + PerWave * (n - 1); }
        private static string WavesText => Infinite ? "Infinite" : Waves.ToString();

        // One item per settings row; the change action runs on left/right.
        internal class Item
        {
            public string label, value;
            public Action<int> change;
        }

        /// <summary>
        /// Rebuilt on every call so labels show current values; row 0 is a null placeholder for the
        /// tab row, so its change must never be called.
        /// </summary>
        private static List<Item> Items()
        {
            var list = new List<Item> { null };     // row 0 = the tabs
            if (tab == 0)
            {
                list.Add(new Item
                {
                    label = "Weapon",
                    value = WeaponNames[Weapon],
                    change = d => Weapon = (Weapon + d + WeaponNames.Length) % WeaponNames.Length,
                });
                // Wraps over 51 values: left from 0 gives (0 - 1 + 51) % 51 = 50, right from 50
                // gives 0, i.e. Infinite.
                list.Add(new Item
                {
                    label = "Waves",     // 0 after 50
                    value = WavesText,
                    change = d => Waves = (Waves + d + MaxWaves + 1) % (MaxWaves + 1),
                });
            }
            else
            {
                foreach (var k in Kinds)
                {
                    // Each lambda captures its own loop variable k, and the toggle ignores the
                    // direction d.
                    list.Add(new Item
                    {
                        label = $"{k.name} ({k.points})" + (k.flier ? "" : " ground"),
                        value = k.on ? "ON" : "OFF",
                        change = d => k.on = !k.on,
                    });
                }
            }
            return list;
        }

        // GAME / ENEMIES tabs. Left/right switches the tab while on the tab row,
        // otherwise changes the value.
        public static void Menu(string key)
        {
            // Settings are frozen during countdown and a running round.
            if (Busy) return;
            // Any key on the result screen returns to the settings view.
            if (state == State.Result) state = State.Idle;
            var list = Items();
            // row may be left over from the other tab with more rows, so it is clamped before use.
            row = Mathf.Clamp(row, 0, list.Count - 1);
            int d = key == "left" ? -1 : key == "right" ? 1 : 0;
            if (key == "up") row = (row + list.Count - 1) % list.Count;
            else if (key == "down") row = (row + 1) % list.Count;
            else if (d != 0 && row == 0) tab = 1 - tab;
            else if (d != 0) list[row].change(d);
            RefreshScreens(true);
        }

        // Red button at the glass: start, or stop an ongoing round.
        public static void StandPressed()
        {
            // Pressing during a round ends it through Finish(false), so the score is still shown.
            if (state == State.Running) { Stop(true); return; }
            if (state == State.Countdown) return;
            // -1 keeps the Waves value chosen in the menu.
            BeginCountdown(-1);
        }

        public static void BeginCountdown(int waves)
        {
            // Negative values leave Waves unchanged; values above MaxWaves are capped.
            if (waves >= 0) Waves = Mathf.Min(waves, MaxWaves);
            if (Room == null) { MapApi.ShowTitle("No range room here"); return; }
            // Only checks the on flags; whether a prefab exists is checked later in NextWave.
            if (!Kinds.Any(k => k.on)) { MapApi.ShowTitle("Turn on an enemy first"); return; }
            state = State.Countdown;
            countEnd = Time.time + 3f;
            lastCount = 4;
            RefreshScreens(true);
        }

        private static void Go()
        {
            state = State.Running;
            score = kills = cleared = wave = 0;
            won = newTop = false;
            startTime = Time.time;
            // A new random source per round, used for kinds, positions and rotations.
            rng = new System.Random();
            MapApi.RunAction("clear");                    // don't start mid-fight
            MapApi.RunAction("give " + WeaponItems[Weapon] + " 1");
            MapApi.Say($"Shooting range: {Settings}");
            NextWave();
        }

        private static void NextWave()
        {
            var room = Room;
            // Prefab is called per enabled kind on every wave but caches after the first lookup;
            // kinds without a prefab are just dropped.
            var kinds = Kinds.Where(k => k.on && Prefab(k) != null).ToList();
            if (room == null || kinds.Count == 0)
            {
                // State is Running here, so Stop destroys what is left and returns to Idle without
                // a score.
                Stop(false);
                MapApi.ShowTitle("No enemies to spawn");
                return;
            }
            wave++;
            // Wave 4 spawns 3 + 2 * 3 = 9 enemies, each kind picked uniformly from the usable
            // list.
            for (int i = 0; i < WaveSize(wave); i++)
            {
                var k = kinds[rng.Next(kinds.Count)];
                var pos = room.RandomPoint(rng);
                // Instances are parented to the room with a random yaw.
                var go = UnityEngine.Object.Instantiate(k.prefab, pos,
                    Quaternion.Euler(0, (float)rng.NextDouble() * 360f, 0), room.transform);
                // Makes the instance active whatever the active state of the prefab.
                go.SetActive(true);
                live.Add(new Live { go = go, ent = go.GetComponentInChildren<GameEntity>(), kind = k });
            }
            // Ends the break, so Tick goes back to counting live enemies.
            nextWaveAt = 0;
            MapApi.ShowTitle(Infinite ? $"Wave {wave}" : $"Wave {wave}/{Waves}");
            RefreshScreens(true);
        }

        private static void WaveCleared()
        {
            cleared = wave;
            // In infinite mode this never finishes; the round ends only through Stop or a missing
            // room.
            if (!Infinite && wave >= Waves) Finish(true);
            else
            {
                MapApi.ShowTitle($"Wave {wave} cleared!");
                // Tick spawns the next wave once Time.time reaches this.
                nextWaveAt = Time.time + WaveBreak;
            }
        }

        private static void Finish(bool beat)
        {
            // Taken before EndRound so the round time excludes the cleanup.
            endTime = Time.time;
            EndRound();
            state = State.Result;
            won = beat;
            float t = endTime - startTime;
            if (Infinite)
            {
                // Only reached via Stop(true) in infinite mode, so won is false here and the wave
                // count is the result.
                newTop = cleared > bestInfinite;
                if (newTop) bestInfinite = cleared;
                MapApi.ShowTitle($"{cleared} waves cleared" + (newTop ? " - TOP SCORE!" : ""));
            }
            else if (won)
            {
                // Lower time is better; the first win for a wave count is always a top score.
                newTop = !bestTime.TryGetValue(Waves, out float old) || t < old;
                if (newTop) bestTime[Waves] = t;
                MapApi.ShowTitle($"All {Waves} waves in {Clock(t)}" + (newTop ? " - TOP SCORE!" : ""));
            }
            else
            {
                MapApi.ShowTitle($"Stopped at wave {wave}");
            }
            ScoreTitle.After($"Score: {score}");
            MapApi.Say($"Shooting range: {score} points, {cleared} waves cleared, {kills} kills, {Clock(t)}"
                + (newTop ? ", new top score" : ""));
        }

        // Everything spawned goes away.
        private static void EndRound()
        {
            // Enemies still alive are destroyed at once, unlike the 3 s delay Tick gives dead
            // ones.
            foreach (var l in live)
                if (l.go != null) UnityEngine.Object.Destroy(l.go);
            live.Clear();
            nextWaveAt = 0;
            MapApi.RunAction("clear");
        }

        public static void Stop(bool showScore)
        {
            // A stop without score, or any stop during countdown, goes through EndRound straight
            // to Idle.
            if (state == State.Running && showScore) Finish(false);
            else if (Busy) { EndRound(); state = State.Idle; }
            RefreshScreens(true);
        }

        public static void Reset()
        {
            // Only forgets the spawned enemies; unlike EndRound it destroys nothing and runs no
            // action.
            live.Clear(); nextWaveAt = 0; state = State.Idle;
            RefreshScreens(true);
        }

        // ---------------------------------------------------------------
        // Frame tasks.

        public static void Tick()
        {
            float now = Time.time;
            if (state == State.Countdown)
            {
                // "3... 2... 1..." - each number once.
                int n = Mathf.CeilToInt(countEnd - now);
                if (n != lastCount && n > 0)
                {
                    lastCount = n;
                    MapApi.ShowTitle(n.ToString());
                    RefreshScreens(true);
                }
                // Go runs on the same frame the countdown expires.
                if (now >= countEnd) Go();
                return;
            }
            if (state != State.Running) return;
            var room = Room;
            if (room == null) { Stop(false); return; }

            // Clear off the dead (points on death), put the living back inside.
            for (int i = live.Count - 1; i >= 0; i--)
            {
                var l = live[i];
                // An enemy destroyed by anything else also counts as a kill with points.
                if (l.go == null || (l.ent != null && l.ent.dead))
                {
                    live.RemoveAt(i);
                    kills++;
                    score += l.kind.points;
                    // Dead bodies stay for 3 seconds before removal.
                    if (l.go != null) UnityEngine.Object.Destroy(l.go, 3f);
                }
                else
                {
                    room.Contain(l.go.transform);
                }
            }

            // While a break is pending the live count is not checked, so WaveCleared fires once
            // per wave.
            if (nextWaveAt > 0)
            {
                if (now >= nextWaveAt) NextWave();
            }
            else if (live.Count == 0)
            {
                WaveCleared();
            }

            // WaveCleared may have called Finish, so the round is over and the final screen is
            // forced.
            if (state != State.Running) { RefreshScreens(true); return; }      // just finished
            if (now >= nextAmmo)
            {
                nextAmmo = now + 0.1f;
                TopUpAmmo();
            }
            RefreshScreens(false);
        }

        // Denizen prefabs: the asset lookup by id first, then the entity and
        // denizen prefabs of the combined asset database.
        private static GameObject Prefab(Kind k)
        {
            // looked stops repeated lookups and repeated not-found messages for a kind that has
            // none.
            if (k.prefab != null || k.looked) return k.prefab;
            k.looked = true;
            try
            {
                k.prefab = CL_AssetManager.GetAssetGameObject(k.id, "");
                if (k.prefab == null)
                {
                    var db = CL_AssetManager.GetFullCombinedAssetDatabase();
                    // Fallback matches prefab names case-insensitively against the id.
                    k.prefab = db.entityPrefabs.Concat(db.denizenPrefabs)
                        .FirstOrDefault(p => p != null && p.name.Equals(k.id, StringComparison.OrdinalIgnoreCase));
                }
            }
            catch (Exception ex)
            {
                // A failed lookup is logged and treated as not found.
                PlayRoomPlugin.Log.LogError(ex);
            }
            if (k.prefab == null)
                MapApi.Say("Shooting range: can't find '" + k.id + "' (" + k.name + ") in the game.");
            return k.prefab;
        }

        // Every tick of 0.1 s, recharge any ammo weapon whose "ammo" is below
        // the weapon's own max.
        private static void TopUpAmmo()
        {
            foreach (var hi in UnityEngine.Object.FindObjectsOfType<HandItem_Shoot>())
            {
                if (hi == null || !hi.useAmmo || hi.item == null) continue;
                // A missing or unparsable ammo value leaves ammo at 0, which counts as below max
                // and recharges.
                int.TryParse(hi.item.GetFirstDataStringByType("ammo", false), out int ammo);
                if (ammo < hi.GetMaxAmmo()) hi.Recharge();
            }
        }

        // ---------------------------------------------------------------
        // Lists the prefab names the game knows that contain the filter; with
        // no filter, all "Denizen_" ones. Helps when a prefab has a different id.
        public static void ListEnemies(string filter)
        {
            var db = CL_AssetManager.GetFullCombinedAssetDatabase();
            // Names are deduplicated and sorted; with a filter the match is case-insensitive
            // anywhere in the name.
            var names = db.entityPrefabs.Concat(db.denizenPrefabs)
                .Where(p => p != null).Select(p => p.name).Distinct()
                .Where(n => string.IsNullOrEmpty(filter)
                    ? n.StartsWith("Denizen_")
                    : n.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(n => n).ToList();
            MapApi.Say(names.Count == 0 ? "No matches." : string.Join(", ", names));
        }

        // ---------------------------------------------------------------
        // Wall screens.

        public const string ScreenId = "range";

        private const string Dim = "#6FBF6F";
        private const string Bright = "#C8FFC8";
        private const string Hi = "#FFFFFF";

        /// <summary>
        /// Summary line used in the chat message at round start and in the screen hint.
        /// </summary>
        private static string Settings => $"{WeaponNames[Weapon]}, {WavesText} waves, "
            + string.Join("/", Kinds.Where(k => k.on).Select(k => k.name));

        private static string TopText
        {
            get
            {
                // Best time is kept per wave count, so changing Waves shows that count's record or
                // "-".
                if (!Infinite) return bestTime.TryGetValue(Waves, out float t) ? Clock(t) : "-";
                return bestInfinite < 0 ? "-" : $"{bestInfinite} waves";
            }
        }

        private static int tab;     // 0 = GAME settings, 1 = ENEMIES
        private static int row;     // settings row under the cursor, 0 = the tabs

        /// <summary>
        /// Rich-text helpers shared by both screen views.
        /// </summary>
        internal static string Title(string t) { return "<align=center><size=130%><b>" + t + "</b></size></align>\n"; }
        internal static string Hint(string t) { return "\n<align=center><size=65%><color=" + Dim + ">" + t + "</color></size></align>"; }
        internal static string Row(string label, string value)
        {
            return "<pos=4%><color=" + Dim + ">" + label + "</color><pos=52%><color=" + Bright + ">" + value + "</color>\n";
        }

        public static void RefreshScreens(bool force)
        {
            // Unforced refreshes happen at most once every 0.1 s.
            if (MapScreen.Any(ScreenId) && (force || Time.time >= nextScreen))
            {
                nextScreen = Time.time + 0.1f;
                MapScreen.Set(ScreenId, "<align=left>" + ScreenText());
            }
        }

        private static string ScreenText()
        {
            // Tab header line: current tab highlighted, underlined while the
            // cursor is on the tab row.
            string T(int i, string name)
            {
                if (i != tab) return "<color=" + Dim + ">" + name + "</color>";
                return "<color=" + Hi + ">" + (row == 0 ? "<u>" : "") + "<b>" + name + "</b>"
                    + (row == 0 ? "</u>" : "") + "</color>";
            }

            var s = new StringBuilder();
            if (state == State.Idle)
            {
                s.Append("<align=center><size=90%>" + T(0, "GAME") + "      " + T(1, "ENEMIES") + "</size></align>\n");
                s.Append(Title(tab == 0 ? "SHOOTING RANGE" : "ENEMIES"));
                var items = Items();
                // Switching to the GAME tab cuts the list to three rows, so a stale row is clamped
                // here too.
                row = Mathf.Clamp(row, 0, items.Count - 1);     // the tab list can shrink
                for (int i = 1; i < items.Count; i++)
                {
                    var it = items[i];
                    s.Append(i == row
                        ? "<pos=4%><color=" + Hi + "><u>" + it.label + "</u><pos=62%><u>" + it.value + "</u></color>\n"
                        : "<pos=4%><color=" + Dim + ">" + it.label + "</color><pos=62%><color=" + Bright + ">" + it.value + "</color>\n");
                }
                if (tab == 0) s.Append(Row(Infinite ? "Top score" : "Best time", TopText));
                s.Append(Hint($"wave 1 = {FirstWave} enemies, +{PerWave} each wave"
                    + "<br>red btn at the glass = start (press again to stop)"
                    + "<br>up/down = row   left/right = change   top row = tabs"));
                return s.ToString();
            }

            // During countdown this is startTime minus startTime, so the clock shows 0:00.0.
            float elapsed = (state == State.Result ? endTime
                : state == State.Running ? Time.time : startTime) - startTime;

            s.Append(Title(state == State.Result
                ? (won ? "ALL WAVES BEATEN!" : "GAME OVER...")
                : "SHOOTING RANGE"));
            if (state == State.Countdown)
            {
                // Kept at least 1 so the last frame before Go never shows 0.
                int n = Mathf.Max(1, Mathf.CeilToInt(countEnd - Time.time));
                s.Append(Row("Starting in", $"<b>{n}</b>"));
            }
            else
            {
                s.Append(Row("Wave", Infinite ? wave.ToString() : $"{wave} / {Waves}"));
                if (state == State.Running) s.Append(Row("Enemies left",
                    nextWaveAt > 0 ? "next wave..." : live.Count.ToString()));
                s.Append(Row("Waves cleared", cleared.ToString()));
                s.Append(Row("Kills", kills.ToString()));
                s.Append(Row("Score", state == State.Result ? $"<b>{score}</b>" : score.ToString()));
                // newTop stays set on the result screen until Go clears it.
                s.Append(Row(Infinite ? "Top score" : "Best time", newTop ? "NEW!" : TopText));
            }
            s.Append("\n<align=center><size=140%><color=" + Hi + ">Time - " + Clock(Mathf.Max(0f, elapsed)) + "</color></size></align>\n");
            s.Append(Hint(Settings + (state == State.Running ? "<br>red btn = stop"
                : !Busy ? "<br>red btn = play again   arrows = settings" : "")));
            return s.ToString();
        }

        /// <summary>
        /// Rounds to tenths before splitting, so 59.96 becomes "1:00.0" instead of "0:60.0"; 75.04
        /// gives "1:15.0".
        /// </summary>
        internal static string Clock(float t) { t = Mathf.RoundToInt(t * 10f) / 10f; return $"{(int)(t / 60f)}:{(t % 60f):00.0}"; }
    }
}
