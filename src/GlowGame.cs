/*
 * Runs a timed glow-wall round for one or two lanes as a static state machine that moves from Idle
 * to Countdown, Running and Result. StandPressed or BeginCountdown starts a three-second
 * countdown, and Tick then advances it to Go. While running, Tick expires lamps, relights free
 * holds up to three per lane, drives PowerUps and ends the round after sixty seconds through
 * Finish. OnGrab scores lit holds, and every state change goes through SetState so barriers follow
 * which lanes are open. Menu edits the settings only outside a countdown or round, and
 * RefreshScreens redraws the wall screen from the shared static counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using WKMapLoader;
using Random = UnityEngine.Random;

namespace BelneDex
{
    // Glow wall: one or two players, one lane each. Holds on a player's lane
    // light up in that player's colour, and grabbing one before its lamp runs
    // out scores points. A round lasts a minute.
    internal static class GlowGame
    {
        /// <summary>
        /// Result returns to Idle on any menu key, through Reset, or straight into a new countdown
        /// from a stand button.
        /// </summary>
        private enum State { Idle, Countdown, Running, Result }

        /// <summary>
        /// Indexed by owner, which is lane minus one, so entry 0 is lane 1's colour.
        /// </summary>
        public static readonly Color[] PlayerColors = { new Color(0.2f, 0.85f, 1f), new Color(1f, 0.35f, 0.8f) };
        private static readonly string[] WallNames = { "Flat", "Drum" };

        private static int wall;                // the chosen variant
        /// <summary>
        /// The menu keeps this between 1 and 5 in half-second steps, but BeginCountdown with a
        /// positive seconds value sets it to any number.
        /// </summary>
        private static float lampTime = 3f;     // seconds a lamp stays lit
        private const float RoundTime = 60f;
        private const int LitPerLane = 3;

        private static State state = State.Idle;
        private static int players = 1;
        /// <summary>
        /// countEnd is the Time.time at which the countdown ends, and nextScreen is the earliest
        /// time an unforced screen refresh may run.
        /// </summary>
        private static float countEnd, startTime, endTime, nextScreen;
        private static int lastCount;
        /// <summary>
        /// Indexed by player, 0 or 1, and sized for at most two players, matching the clamp in
        /// BeginCountdown.
        /// </summary>
        private static readonly int[] score = new int[2], lamps = new int[2], misses = new int[2];
        private static bool newTop;

        // Best one-player score per wall.
        private static readonly Dictionary<int, int> best = new Dictionary<int, int>();

        /// <summary>
        /// These are the two states in which the menu is locked and a stop must put the lights out.
        /// </summary>
        private static bool Busy => state == State.Countdown || state == State.Running;
        private static IEnumerable<int> Lanes => Enumerable.Range(1, players);

        public static int LampCount => MapGlowHold.All.Count(h => h.HasLamp);

        // The first whole number after the part's glow, lane or glowbarrier tag.
        public static int LaneOf(MapPartInfo part)
        {
            // Tags are tried in this order, with each tag's args in turn, so a number under glow
            // wins over one under lane, and a part with no number gets lane 1.
            foreach (var tag in new[] { "glow", "lane", "glowbarrier" })
                foreach (var a in part.Args(tag))
                    if (int.TryParse(a, out int n)) return n;
            return 1;
        }

        public static int VariantOf(MapPartInfo part)
        {
            var args = part.Args("variant");
            // Only the first variant arg is read; a missing or non-numeric one gives -1, which
            // OnMap treats as on every wall.
            return args.Length > 0 && int.TryParse(args[0], out int v) ? v : -1;
        }

        // Pieces without a variant are on every wall.
        public static bool OnMap(int variant) { return variant < 0 || variant == wall; }

        public static void PlaceLane(MapLane l) { l.Place(0f, true); }

        /// <summary>
        /// In a one-player round lane 2 is never open, so its barriers stay set.
        /// </summary>
        public static bool IsOpen(int lane) { return state == State.Running && lane >= 1 && lane <= players; }

        public static bool InPlay(MapGlowHold h, int lane)
        {
            // A hold counts only when its lane matches, it belongs to the chosen wall, and its
            // object is active.
            return h.lane == lane && OnMap(h.variant) && h.gameObject.activeInHierarchy;
        }

        // Every change of state sets the barriers again.
        private static void SetState(State s)
        {
            state = s;
            // Passes true to every barrier whose lane is not open, so outside a running round that
            // is all of them.
            foreach (var b in MapBarrier.All) b.Set(!IsOpen(b.lane));
        }

        private static List<ShootGame.Item> Items()
        {
            // The null placeholder keeps list indexes equal to screen rows; Menu never calls
            // change on row 0.
            var list = new List<ShootGame.Item> { null };     // row 0 = the title
            list.Add(new ShootGame.Item
            {
                label = "Wall",
                value = WallNames[wall],
                change = d =>
                {
                    // Adding Length keeps the result non-negative: wall 0 with d = -1 gives (0 - 1
                    // + 2) % 2 = 1.
                    wall = (wall + d + WallNames.Length) % WallNames.Length;
                    // Walks a copy of MapLane.All so every lane is placed again for the new wall.
                    foreach (var l in MapLane.All.ToList()) PlaceLane(l);
                },
            });
            list.Add(new ShootGame.Item
            {
                label = "Lamp time",
                value = lampTime + " s",
                change = d => lampTime = Mathf.Clamp(lampTime + 0.5f * d, 1f, 5f),
            });
            for (int i = 0; i < PowerUps.Names.Length; i++)
            {
                int k = i;     // capture for the closure
                list.Add(new ShootGame.Item
                {
                    label = PowerUps.Names[i],
                    value = PowerUps.Enabled[i] ? "ON" : "OFF",
                    change = d => PowerUps.Enabled[k] = !PowerUps.Enabled[k],
                });
            }
            list.Add(new ShootGame.Item
            {
                label = "Gifts at once",
                value = PowerUps.MaxAtOnce.ToString(),
                change = d => PowerUps.MaxAtOnce = Mathf.Clamp(PowerUps.MaxAtOnce + d, 1, 5),
            });
            list.Add(new ShootGame.Item
            {
                label = "Gift every",
                value = PowerUps.SpawnEvery + " s",
                change = d => PowerUps.SpawnEvery = Mathf.Clamp(PowerUps.SpawnEvery + 5f * d, 5f, 30f),
            });
            return list;
        }

        // Up/down moves between rows, left/right changes the row's value.
        public static void Menu(string key)
        {
            // Locked during a countdown or a round; any key on the result returns to Idle.
            if (Busy) return;
            if (state == State.Result) SetState(State.Idle);
            var list = Items();
            // Up, down and any other key give d = 0, so they never change a value.
            int d = key == "left" ? -1 : key == "right" ? 1 : 0;
            // Adding Count - 1 wraps upward moves: row 0 goes to the last row.
            if (key == "up") row = (row + list.Count - 1) % list.Count;
            else if (key == "down") row = (row + 1) % list.Count;
            else if (d != 0 && row > 0) list[row].change(d);
            // Forced, so even an unknown key redraws the screen.
            RefreshScreens(true);
        }

        // A stand's button: start an n-player game, or stop an ongoing round.
        public static void StandPressed(int n)
        {
            // Any stand stops a running round with its score, whatever n it passes.
            if (state == State.Running) { Stop(true); return; }
            if (state == State.Countdown) return;
            BeginCountdown(n, 0f);
        }

        public static void BeginCountdown(int n, float seconds)
        {
            // StandPressed passes 0, which keeps the lamp time set in the menu.
            if (seconds > 0) lampTime = seconds;
            // Only lane 1 is checked, before players is set, so a wall with holds only on lane 2
            // is refused.
            if (!MapGlowHold.All.Any(h => InPlay(h, 1))) { MapApi.ShowTitle("No glow wall here"); return; }
            players = Mathf.Clamp(n, 1, 2);
            SetState(State.Countdown);
            // Three seconds, which Tick shows as 3, 2 and 1 before calling Go.
            countEnd = Time.time + 3f;
            // Above any reachable count, so "3" is always shown.
            lastCount = 4;
            RefreshScreens(true);
        }

        private static void Go()
        {
            // Counters are reset at the start, so the result screen keeps its numbers.
            Array.Clear(score, 0, 2);
            Array.Clear(lamps, 0, 2);
            Array.Clear(misses, 0, 2);
            newTop = false;
            startTime = Time.time;
            SetState(State.Running);
            foreach (int lane in Lanes) PowerUps.StartLane(lane);
            MapApi.ShowTitle("Go!");
            RefreshScreens(true);
        }

        /// <summary>
        /// Two players with equal scores get "Draw!".
        /// </summary>
        private static string Outcome => players == 1 ? "Time!"
            : score[0] > score[1] ? "P1 wins!" : score[1] > score[0] ? "P2 wins!" : "Draw!";

        private static void Finish()
        {
            endTime = Time.time;
            LightsOut();
            SetState(State.Result);
            if (players == 1)
            {
                // A score equal to the best is not a new top.
                newTop = !best.TryGetValue(wall, out int old) || score[0] > old;
                // With no best yet, any score including 0 becomes the top for this wall.
                if (newTop) best[wall] = score[0];
            }
            MapApi.ShowTitle(Outcome + (newTop ? " - TOP SCORE!" : ""));
            for (int p = 0; p < players; p++) ScoreTitle.After($"P{p + 1}: {score[p]}");
            MapApi.Say("Glow wall: " + string.Join("; ", Enumerable.Range(0, players)
                .Select(p => $"P{p + 1} {score[p]} points, {lamps[p]} lamps, {misses[p]} misses")));
        }

        // Every lamp goes out and every gift goes away.
        private static void LightsOut()
        {
            // Sending every hold dark at the end means Tick's miss count does not fire on them
            // later.
            foreach (var h in MapGlowHold.All) h.SetLit(false);
            PowerUps.Reset();
        }

        public static void Stop(bool showScore)
        {
            // Only a running round with showScore gets a result; anything else ends straight to Idle.
            if (state == State.Running && showScore) Finish();
            else if (Busy) { LightsOut(); SetState(State.Idle); }
            RefreshScreens(true);
        }

        // Settings and best scores stay.
        public static void Reset()
        {
            LightsOut();
            SetState(State.Idle);
            RefreshScreens(true);
        }

        // A lit hold grabbed: its owner scores 5, plus up to 5 more for the
        // share of the lamp's time left.
        public static void OnGrab(MapGlowHold h)
        {
            // Grabs outside a running round, or of an unlit hold, are ignored.
            if (state != State.Running || !h.lit) return;
            float now = Time.time;
            // Example: lamp time 3 s and a grab 1.2 s after lighting gives 5 + round(5 × 1.8 / 3)
            // = 5 + 3 = 8 points.
            score[h.owner] += 5 + Mathf.RoundToInt(5f * (h.litUntil - now) / (h.litUntil - h.litAt));
            lamps[h.owner]++;
            h.SetLit(false);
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
                // n > 0 keeps a "0" from ever being shown.
                if (n != lastCount && n > 0)
                {
                    lastCount = n;
                    MapApi.ShowTitle(n.ToString());
                    RefreshScreens(true);
                }
                // The return skips the running logic, so the first lamps light on the next Tick.
                if (now >= countEnd) Go();
                return;
            }
            if (state != State.Running) return;
            // The round ends exactly sixty seconds after Go.
            if (now >= startTime + RoundTime) { Finish(); RefreshScreens(true); return; }

            // Expired lamps count as misses for their owner before refilling, so a hold that just
            // went out may be relit in the same call.
            foreach (var h in MapGlowHold.All)
                if (h.lit && now >= h.litUntil) { h.SetLit(false); misses[h.owner]++; }

            foreach (int lane in Lanes)
            {
                // Held holds are left out so a hold a player is already on is never lit.
                var free = MapGlowHold.All.Where(h => InPlay(h, lane) && !h.lit && !h.Held).ToList();
                int lit = MapGlowHold.All.Count(h => InPlay(h, lane) && h.lit);
                // Tops each lane up to three lit holds; with fewer free holds it lights as many as
                // there are.
                for (; lit < LitPerLane && free.Count > 0; lit++)
                {
                    var h = free[Random.Range(0, free.Count)];
                    free.Remove(h);
                    // Owner is zero-based, matching the score arrays and PlayerColors.
                    h.owner = lane - 1;
                    h.litAt = now;
                    h.litUntil = now + lampTime;
                    h.SetLit(true, PlayerColors[h.owner]);
                }
            }

            PowerUps.Tick(Lanes);
            RefreshScreens(false);
        }

        // ---------------------------------------------------------------
        // Wall screen.

        public const string ScreenId = "glow";

        private static int row;     // settings row under the cursor, 0 = the title

        private static string TopText => best.TryGetValue(wall, out int b) ? b.ToString() : "-";
        private static string Settings => $"{WallNames[wall]} wall, lamps {lampTime} s";

        private static void RefreshScreens(bool force)
        {
            // Unforced refreshes are limited to one per 0.1 s.
            if (MapScreen.Any(ScreenId) && (force || Time.time >= nextScreen))
            {
                // Forced refreshes also push the next unforced one back by 0.1 s.
                nextScreen = Time.time + 0.1f;
                MapScreen.Set(ScreenId, "<align=left>" + ScreenText());
            }
        }

        private static string ScreenText()
        {
            var s = new StringBuilder();
            if (state == State.Idle)
            {
                // The title is underlined when the cursor is on row 0, just as the chosen settings
                // row is below.
                s.Append(ShootGame.Title(row == 0 ? "<u>GLOW WALL</u>" : "GLOW WALL"));
                var items = Items();
                for (int i = 1; i < items.Count; i++)
                {
                    var it = items[i];
                    s.Append(i == row
                        ? ShootGame.Row("<u>" + it.label + "</u>", "<u>" + it.value + "</u>")
                        : ShootGame.Row(it.label, it.value));
                }
                s.Append(ShootGame.Row("Top score", TopText));
                s.Append(ShootGame.Hint("grab the holds lit in your colour before they go out"
                    + "<br>stand btn = start (press again to stop)"
                    + "<br>up/down = row   left/right = change"));
                return s.ToString();
            }

            // During the countdown startTime is still the last round's, so the time left reads 60 s.
            float elapsed = (state == State.Result ? endTime
                : state == State.Running ? Time.time : startTime) - startTime;

            // On the result screen the title shows the outcome instead of the game's name.
            s.Append(ShootGame.Title(state == State.Result ? Outcome : "GLOW WALL"));
            if (state == State.Countdown)
            {
                // The floor of 1 keeps the screen from reading 0 in the last instant before Go.
                int n = Mathf.Max(1, Mathf.CeilToInt(countEnd - Time.time));
                s.Append(ShootGame.Row("Starting in", $"<b>{n}</b>"));
            }
            else
            {
                for (int p = 0; p < players; p++)
                {
                    s.Append(ShootGame.Row($"P{p + 1} score", state == State.Result ? $"<b>{score[p]}</b>" : score[p].ToString()));
                    s.Append(ShootGame.Row($"P{p + 1} lamps", $"{lamps[p]} ({misses[p]} missed)"));
                }
                if (players == 1) s.Append(ShootGame.Row("Top score", newTop ? "NEW!" : TopText));
            }
            // Clamped at zero so the clock never shows negative time.
            s.Append("\n<align=center><size=140%><color=#FFFFFF>Time left - "
                + ShootGame.Clock(Mathf.Max(0f, RoundTime - elapsed)) + "</color></size></align>\n");
            s.Append(ShootGame.Hint(Settings + (state == State.Running ? "<br>stand btn = stop"
                : !Busy ? "<br>stand btn = play again   arrows = settings" : "")));
            return s.ToString();
        }
    }
}
