/*
 * Plays glow-wall rounds on the play room map through the Play helper, then checks the lamps,
 * gates, scores, titles, menu and gifts. Each test calls Play.Start first and advances time only
 * with `wait` lines, so countdowns, lamp timeouts and delayed titles are checked at chosen
 * moments. Lit, PartOf and Closed read the scene: the lane and lit state of holds, the
 * parent/child path that `grab`, `look` and Play.Find accept, and whether a gate's collider is on.
 * PowerUps.Enabled is static, so tests that change it set it back.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BelneDex.Tests
{
    public class GlowTests
    {
        /// <summary>
        /// Lanes are numbered from 1. A one-player round lights only lane 1, and a two-player round
        /// lights lane 2 as well.
        /// </summary>
        static MapGlowHold[] Lit(int lane) { return MapGlowHold.All.Where(h => h.lit && h.lane == lane).ToArray(); }
        /// <summary>
        /// Builds the `parent/hold` path, for example `wall1/…`, which the console lines and
        /// Play.Find take.
        /// </summary>
        static string PartOf(MapGlowHold h) { return h.transform.parent.name + "/" + h.name; }
        /// <summary>
        /// A gate counts as closed while its BoxCollider is enabled.
        /// </summary>
        static bool Closed(string gate) { return Play.Find(gate).GetComponent<BoxCollider>().enabled; }

        [Fact]
        public void GlowRoundLightsLampsScoresAGrabAndEndsWithTheScore()
        {
            Play.Start();
            // A 3.1 s wait covers the three one-second countdown titles and Go!, so lamps are lit
            // before the checks below run.
            Assert.Contains("[title] 3\n[title] 2\n[title] 1\n[title] Go!", Play.Run("press glowstand1", "wait 3.1"));
            var lit = Lit(1);
            Assert.Equal(3, lit.Length);
            Assert.Empty(Lit(2));
            Assert.All(lit, h => Assert.Equal(GlowGame.PlayerColors[0], h.GetComponent<Renderer>().sharedMaterial.color));
            Assert.Contains("child lamp: Light " + GlowGame.PlayerColors[0], Play.Run("look " + PartOf(lit[0])));
            // In a one-player round only the first gate opens.
            Assert.False(Closed("gate1"));
            Assert.True(Closed("gate2"));

            // Grabbing a lit lamp puts the hold back on the loader's plain `WKMap_Hold` material.
            Play.Run("grab " + PartOf(lit[0]));
            Assert.False(lit[0].lit);
            Assert.Equal("WKMap_Hold", lit[0].GetComponent<Renderer>().sharedMaterial.name);
            Play.Run("wait 0.05");
            // Within 0.05 s another lamp has lit, so there are three again.
            Assert.Equal(3, Lit(1).Length);
            string screen = Play.Run("wait 0.1", "screen glow");
            // One grab with no misses is worth 10 points.
            Assert.Contains("P1 score 10", screen);
            Assert.Contains("P1 lamps 1 (0 missed)", screen);

            // Pressing the stand during a round ends it at once with Time! and a spoken summary.
            // It also turns out every lamp and closes gate 1.
            string end = Play.Run("wait 0.5", "press glowstand1");
            Assert.Contains("[title] Time!", end);
            Assert.Contains("[say] Glow wall: P1 10 points, 1 lamps, 0 misses", end);
            Assert.Empty(Lit(1));
            Assert.True(Closed("gate1"));
            // The score title comes later than Time!, within the next 2.6 s.
            Assert.Contains("[title] P1: 10", Play.Run("wait 2.6"));
        }

        [Fact]
        public void ALampLeftAloneGoesOutAsAMissAfterTheLampTime()
        {
            Play.Start();
            // `glowgame 1.5` starts a round whose lamps last 1.5 s. The same 3.1 s wait reaches
            // Go!.
            Play.Run("glowgame 1.5", "wait 3.1");
            // litUntil minus litAt is each lamp's lit time, compared to three decimal places.
            Assert.All(Lit(1), h => Assert.Equal(1.5f, h.litUntil - h.litAt, 3));
            // 1.55 s later all three first lamps have run out and count as misses.
            Assert.Contains("P1 lamps 0 (3 missed)", Play.Run("wait 1.55", "screen glow"));
            Assert.Contains("0 points, 0 lamps, 3 misses", Play.Run("glowgame stop"));
            // Puts the lamp time back to 3 s, the value the menu checks in other tests expect to
            // read.
            Play.Run("glowgame 3", "glowgame stop");
        }

        [Fact]
        public void TwoPlayersLightTheirOwnLanesAndShareOneScoreTitle()
        {
            Play.Start();
            // The second stand starts a two-player round.
            Play.Run("press glowstand2", "wait 3.1");
            // Lane 1 holds belong to player index 0.
            Assert.All(Lit(1), h => Assert.Equal(0, h.owner));
            Assert.All(Lit(2), h => Assert.Equal(GlowGame.PlayerColors[1], h.GetComponent<Renderer>().sharedMaterial.color));
            Assert.Equal(3, Lit(2).Length);
            Assert.False(Closed("gate2"));
            // One grab decides the round: P2 has 10 points to P1's 0.
            string end = Play.Run("grab " + PartOf(Lit(2)[0]), "press glowstand2");
            Assert.Contains("[title] P2 wins!", end);
            Assert.Contains("P1 0 points, 0 lamps, 0 misses; P2 10 points, 1 lamps, 0 misses", end);
            Assert.Contains("[title] P1: 0   P2: 10", Play.Run("wait 2.6"));
        }

        [Fact]
        public void GlowMenuPicksTheWallWhosePiecesShowAndTheDrumTurns()
        {
            Play.Start();
            Play.Run("wait 0.6");
            Assert.True(Play.Find("wall1").activeSelf);
            Assert.False(Play.Find("drum1").activeSelf);
            // Down moves the cursor to the wall row and right switches Wall to Drum. The flat wall
            // then hides and both drum sets show.
            Assert.Contains("Wall Drum", Play.Keys("glow", "down", "right") + Play.Run("screen glow"));
            Assert.False(Play.Find("wall1").activeSelf);
            Assert.True(Play.Find("drum2").activeSelf && Play.Find("frame2").activeSelf);
            // With the flat wall hidden, only the eight drum holds are counted.
            Assert.Equal(8, MapGlowHold.All.Count);
            Assert.All(MapGlowHold.All, h => Assert.StartsWith("drum", h.transform.parent.name));

            var drum = Play.Find("drum1").transform;
            var frame = Play.Find("frame1").transform;
            // Samples the drum's and frame's up vectors. After one second the drum has turned and
            // the frame has not.
            Vector3 up = drum.rotation * Vector3.up, frameUp = frame.rotation * Vector3.up;
            Play.Run("wait 1");
            Assert.NotEqual(up, drum.rotation * Vector3.up);
            Assert.Equal(frameUp, frame.rotation * Vector3.up);
            Assert.Equal("Platform", drum.gameObject.tag);
            // 1 << 10 is the loader's solid layer, and it is set in the player's parentMask.
            Assert.Equal(1 << 10, ENT_Player.playerObject.parentMask & (1 << 10));

            Play.Run("glowgame");
            Assert.Contains("[title] Go!", Play.Run("wait 3.1"));
            Assert.All(Lit(1), h => Assert.Equal("drum1", h.transform.parent.name));
            // This press comes while a round runs, and the screen after the stop still reads Drum,
            // so it changed nothing.
            Play.Keys("glow", "right");
            Assert.Contains("Drum wall, lamps 3 s", Play.Run("glowgame stop", "screen glow"));
            Assert.Contains("Wall Flat", Play.Keys("glow", "right") + Play.Run("screen glow"));
            Assert.True(Play.Find("wall1").activeSelf);

            // The cursor stays on the row where it was left, so one more down reaches lamp time.
            Assert.Contains("Lamp time 5 s", Play.Keys("glow", "down", "right", "right", "right", "right", "right") + Play.Run("screen glow"));
            Assert.Contains("Lamp time 3 s", Play.Keys("glow", "left", "left", "left", "left") + Play.Run("screen glow"));
            // The next row down is stamina, mirrored by PowerUps.Enabled[0].
            Assert.Contains("Stamina OFF", Play.Keys("glow", "down", "right") + Play.Run("screen glow"));
            Assert.False(PowerUps.Enabled[0]);
            // Right turns stamina back on, and the three ups undo the three downs taken so far.
            Play.Keys("glow", "right", "up", "up", "up");
            Assert.True(PowerUps.Enabled[0]);
        }

        [Fact]
        public void GiftsComeInFrontOfUnlitHoldsAndTouchingOneRunsItsEffect()
        {
            // With every perk off, a 9 s round brings no Speed gift.
            for (int i = 0; i < PowerUps.Enabled.Length; i++) PowerUps.Enabled[i] = false;
            Play.Start();
            Play.Run("glowgame", "wait 9");
            Assert.Null(Play.Find("powerup_Speed"));

            // With only Speed (index 1) on, a fresh start and 8.2 s of play bring its gift.
            PowerUps.Enabled[1] = true;
            Play.Start();
            Play.Run("glowgame", "wait 8.2");
            var gift = Play.Find("powerup_Speed");
            Assert.Equal(PowerUps.Colors[1], gift.GetComponent<Renderer>().sharedMaterial.color);
            // The gift sits at a z more than 1 below the wall's.
            Assert.True(gift.transform.position.z < Play.Find("wall1").transform.position.z - 1f);
            string taken = Play.Run("goto powerup_Speed", "wait 0.05");
            // The stub's RunAction prints `[action]` and the line for an action name with no
            // registered handler, so this output shows the gift ran `perk velocity 10`.
            Assert.Contains("[action] perk velocity 10\n[title] Speed boost 10 s!", taken);
            Assert.Null(Play.Find("powerup_Speed"));
            for (int i = 0; i < PowerUps.Enabled.Length; i++) PowerUps.Enabled[i] = true;
        }

        [Fact]
        public void NoHoldInPlayOnLaneOneStartsNothing()
        {
            // The map has one lane-2 hold, a lane-2 barrier and a stand whose button carries
            // `glowstart 1`, so lane 1 has no hold.
            Play.Start("h 0 1 0 0 1 1 1 handhold; glow 2\nbar 0 0 1 0 1 1 1 box; glowbarrier front 2\nst 0 0 3 0 1 1 1 stand; button glowstart 1");
            Assert.Contains("[title] No glow wall here", Play.Run("press st"));
            // The refusal is not followed by a countdown.
            Assert.DoesNotContain("[title]", Play.Run("wait 3.1"));
            // The barrier takes its lane from the argument 2 of `glowbarrier front 2`.
            Assert.Equal(2, Play.Find("bar").GetComponent<MapBarrier>().lane);
        }
    }
}
