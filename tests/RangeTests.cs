/*
 * Integration tests drive the shooting range through text commands and key presses via Play, then
 * check the returned log lines, the range screen and the live GameEntity objects. Play.Start opens
 * each test. The wave count and weapon are static ShootGame fields that persist between tests, so
 * tests set them back before leaving. The last test checks MapRangeRoom's point picking and
 * clamping directly on a rotated room.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace BelneDex.Tests
{
    public class RangeTests
    {
        /// <summary>
        /// Counts only living entities, so enemies already shot are excluded from the wave sizes
        /// checked below.
        /// </summary>
        static GameEntity[] Enemies() { return Object.FindObjectsOfType<GameEntity>().Where(e => !e.dead).ToArray(); }

        [Fact]
        public void RangeGamePlaysWavesInsideTheRoomToTheResult()
        {
            // The weapon is static, so it is chosen here rather than inherited from an earlier
            // test; 0 shows up as the handgun in the log.
            Play.Start();
            ShootGame.Weapon = 0;
            // Waiting 3.1 seconds covers the three one-second countdown titles before wave 1
            // spawns.
            string start = Play.Run("rangegame 2", "wait 3.1");
            Assert.Contains("[title] 3\n[title] 2\n[title] 1\n[action] clear\n[action] give Item_Handgun 1\n", start);
            Assert.Contains("[title] Wave 1/2", start);
            Assert.Equal(3, Enemies().Length);
            var room = Play.Find("range").transform;
            foreach (var e in Enemies())
            {
                var local = room.InverseTransformPoint(e.transform.position);
                // Every spawn must sit inside these bounds of the range room's local space,
                // whatever the room's placement in the world.
                Assert.True(System.Math.Abs(local.x) <= 5.5f && System.Math.Abs(local.y) <= 2.5f && System.Math.Abs(local.z) <= 5.5f);
            }

            Assert.Contains("[title] Wave 1 cleared!", Play.Run("shoot 3", "wait 0.1"));
            Assert.Contains("[title] Wave 2/2", Play.Run("wait 2"));
            // Wave 1 spawned 3 enemies and wave 2 spawns 5, which gives the 8 kills asserted at
            // the end.
            Assert.Equal(5, Enemies().Length);
            string end = Play.Run("shoot 5", "wait 0.1");
            Assert.Matches(@"\[title\] All 2 waves in 0:0\d\.\d", end);
            Assert.Contains("2 waves cleared, 8 kills", end);
            Assert.Contains("ALL WAVES BEATEN!", Play.Run("screen range"));
            // The score title is expected to end in 0, so the score is a multiple of ten.
            Assert.Matches(@"\[title\] Score: \d+0", Play.Run("wait 3"));
            Assert.Empty(Object.FindObjectsOfType<GameEntity>());
        }

        [Fact]
        public void OnlyAFasterTimeOrMoreWavesMakeATopScore()
        {
            Play.Start();
            Assert.Contains("- TOP SCORE!", Play.Run("rangegame 1", "wait 3.1", "shoot 3", "wait 0.1"));
            // The same one-wave round, but waiting 4 seconds instead of 3.1 makes the time slower
            // than the first run, so no top score is announced.
            string slower = Play.Run("rangegame 1", "wait 4", "shoot 3", "wait 0.1");
            Assert.Contains("[title] All 1 waves in", slower);
            Assert.DoesNotContain("TOP SCORE", slower);
            Assert.Matches(@"Best time 0:00\.\d", Play.Run("screen range"));

            // An infinite round stopped after one cleared wave sets the first wave-count top
            // score; the identical run after it must not repeat it.
            Assert.Contains("[title] 1 waves cleared - TOP SCORE!", Play.Run("rangegame inf", "wait 3.1", "shoot 3", "wait 2.2", "rangegame stop"));
            Assert.Contains("[title] 1 waves cleared\n", Play.Run("rangegame inf", "wait 3.1", "shoot 3", "wait 2.2", "rangegame stop"));
            Assert.Contains("Top score 1 waves", Play.Run("screen range"));
            // ShootGame.Waves is static and would leak into later tests, so it is set back to 5.
            ShootGame.Waves = 5;
        }

        [Fact]
        public void TheStandStopsARoundWithItsScoreAndAmmoIsToppedUp()
        {
            Play.Start();
            ShootGame.Weapon = 0;
            Play.Run("press rangestand", "wait 3.1", "shoot 2");
            var hand = ENT_Player.playerObject.GetComponent<HandItem_Shoot>();
            // Two shots take the handgun from 12 to 10, and 0.1 seconds later it reads 12 again,
            // so ammo is topped up during the round.
            Assert.Equal("10", hand.item.GetFirstDataStringByType("ammo", false));
            Play.Run("wait 0.1");
            Assert.Equal("12", hand.item.GetFirstDataStringByType("ammo", false));
            // Pressing the stand a second time stops the running round.
            string stop = Play.Run("wait 0.5", "press rangestand");
            Assert.Contains("[title] Stopped at wave 1", stop);
            Assert.Contains("GAME OVER...", Play.Run("screen range"));
            Play.Run("wait 3");
            Assert.Empty(Object.FindObjectsOfType<GameEntity>());
        }

        [Fact]
        public void TheRangeNeedsARoomAnEnemyOnAndOneTheGameHas()
        {
            // This scene has a stand and button but no range room, so the press must be refused.
            Play.Start("stand 0 0 0 0 1 1 1 stand; button rangestart");
            Assert.Contains("[title] No range room here", Play.Run("press stand"));

            Play.Start();
            Play.Keys("range", "right", "down", "right");
            Play.Keys("range", "down", "down", "down", "right");
            Assert.Contains("Gasbag (10) OFF", Play.Run("screen range"));
            // With every enemy switched off the game refuses to start.
            Assert.Contains("[title] Turn on an enemy first", Play.Run("rangegame 1"));
            Play.Keys("range", "down", "right");
            string buddy = Play.Run("rangegame 1", "wait 3.1");
            // Buddy is switched on but has no matching entity, so a warning is said and nothing
            // spawns.
            Assert.Contains("[say] Shooting range: can't find 'Denizen_Drone_Buddy' (Buddy) in the game.", buddy);
            Assert.Contains("[title] No enemies to spawn", buddy);
            Assert.Contains("Buddy (20) ON", Play.Run("screen range"));

            Play.Keys("range", "right", "up", "up", "up", "up", "right");
            Play.Keys("range", "down", "down", "down", "right");
            Assert.Contains("Moth Whelp (30) ON", Play.Run("screen range"));
            Play.Keys("range", "up", "up", "up", "up", "right");
            ShootGame.Waves = 5;
        }

        [Fact]
        public void RangeMenuChangesWeaponAndWavesWrapsAndLocksWhileBusy()
        {
            Play.Start();
            Play.Keys("range", "down", "right", "down");
            Assert.Contains("Weapon Flare gun", Play.Run("screen range"));
            // Setting 50 directly tests the wrap: right from 50 goes to Infinite, and left from
            // Infinite comes back to 50.
            ShootGame.Waves = 50;
            Assert.Contains("Waves Infinite", Play.Keys("range", "right") + Play.Run("screen range"));
            Assert.Contains("Waves 50", Play.Keys("range", "left") + Play.Run("screen range"));
            Assert.Contains("Weapon Handgun", Play.Keys("range", "up", "right", "right") + Play.Run("screen range"));

            // Up from the tab row wraps to the last row; the tab row switches tabs.
            Play.Keys("range", "up", "up", "left");
            Assert.Contains("Waves 49", Play.Run("screen range"));
            string enemies = Play.Keys("range", "down", "right") + Play.Run("screen range");
            Assert.Contains("Grub Aunt (10) ground OFF", enemies);
            // The enemies tab replaces the settings rows, so no Weapon row is listed.
            Assert.DoesNotContain("Weapon", enemies);

            Play.Keys("range", "left");
            Play.Run("rangegame 1");
            // While a round runs the menu is locked, so this right press leaves the weapon at
            // Handgun.
            Play.Keys("range", "down", "right");
            Assert.Contains("Weapon Handgun", Play.Run("rangegame stop", "screen range"));
            ShootGame.Waves = 5;
        }

        [Fact]
        public void RangeEnemiesListsTheGamesEnemyNamesOnce()
        {
            Play.Start();
            Assert.Contains("[say] Denizen_Bloodbug, Denizen_Bloodbug_Spitter, Denizen_Gasbag, Denizen_Grub_Aunt, Denizen_HopperRoach, Denizen_Moth\n",
                Play.Run("rangeenemies"));
            // Matching ignores case, so BUG finds both Bloodbug entries, and each name appears
            // once, sorted.
            Assert.Contains("[say] Denizen_Bloodbug, Denizen_Bloodbug_Spitter\n", Play.Run("rangeenemies BUG"));
            Assert.Contains("[say] No matches.", Play.Run("rangeenemies drone"));
        }

        [Fact]
        public void RoomPicksPointsAwayFromItsWallsAndPushesThingsBackInside()
        {
            Play.Start();
            var go = new GameObject("room");
            go.transform.position = new Vector3(5f, 1f, 5f);
            go.transform.rotation = Quaternion.Euler(0f, 45f, 0f);
            var room = go.AddComponent<MapRangeRoom>();
            // Half extents are 5, 2 and 1; picked points stay within 3.5 and 0.5 of the centre,
            // which is 1.5 inside each wall, and the depth of 1 leaves no room, so z stays 0.
            room.size = new Vector3(10f, 4f, 2f);
            var rng = new System.Random(1);
            for (int i = 0; i < 50; i++)
            {
                var p = go.transform.InverseTransformPoint(room.RandomPoint(rng));
                Assert.True(System.Math.Abs(p.x) <= 3.5f + 1e-4f && System.Math.Abs(p.y) <= 0.5f + 1e-4f && System.Math.Abs(p.z) < 1e-4f);
            }

            var thing = new GameObject("thing").transform;
            thing.position = go.transform.TransformPoint(new Vector3(1f, 0f, 0f));
            // A point already inside is left alone and Contain returns false.
            Assert.False(room.Contain(thing));
            thing.position = go.transform.TransformPoint(new Vector3(20f, -9f, 0.2f));
            Assert.True(room.Contain(thing));
            // Clamping to 0.5 inside the walls turns x 20 into 4.5 and y -9 into -1.5, while z 0.2
            // is already within 1 - 0.5 and stays.
            Assert.Equal(new Vector3(4.5f, -1.5f, 0.2f), go.transform.InverseTransformPoint(thing.position));
        }
    }
}
