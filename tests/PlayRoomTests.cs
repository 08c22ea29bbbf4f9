/*
 * Drives the play room through a small helper and checks what loading a map, pressing kit pieces
 * and ending games produce. Play sends the console to a StringWriter and starts PlayRoom with the
 * plugin's assembly and either the given map text or playroom.map. Run passes console lines to
 * PlayRoom.Run and returns only what was printed since the previous call. Tests assert on that
 * text and on objects found by name or parent/child path. The console writer and the room's state
 * are process-wide, so the assembly turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using BelneDex;
using UnityEngine;
using WKMapLoader;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelneDex.Tests
{
    // Starts the play room as the example host does and plays console lines, returning what they print.
    internal static class Play
    {
        /// <summary>
        /// A new writer is made on every Start, so nothing from an earlier room reaches a new
        /// room's log.
        /// </summary>
        static StringWriter output;

        public static string Start(string map = null)
        {
            Console.SetOut(output = new StringWriter());
            PlayRoom.Start(typeof(PlayRoomPlugin).Assembly, map ?? File.ReadAllText("playroom.map"));
            // Run with no lines just drains what loading printed, so Start returns the load log.
            return Run();
        }

        public static string Run(params string[] lines)
        {
            foreach (var line in lines) PlayRoom.Run(line);
            string s = output.ToString();
            // Clearing after each read makes every result hold only the lines of its own call.
            output.GetStringBuilder().Clear();
            return s;
        }

        // Presses the arrows of a screen (`rangeup`, `glowleft`, ...), one after the other's cooldown.
        public static string Keys(string screen, params string[] keys)
        {
            // `Keys("glow", "down")`, for example, runs `press glowdown` and then `wait 0.55`, and
            // returns the joined output of all keys.
            return string.Concat(keys.Select(k => Run("press " + screen + k, "wait 0.55")));
        }

        public static GameObject Find(string name) { return PlayRoom.Find(name); }
        /// <summary>
        /// Returns sharedMaterial, so tests can check that two parts share the same instance.
        /// </summary>
        public static Material Mat(string name) { return Find(name).GetComponent<Renderer>().sharedMaterial; }
    }

    public class PlayRoomTests
    {
        [Fact]
        public void LoadingRunsAwakeWhichRegistersAndLogsReady()
        {
            string log = Play.Start();
            Assert.Contains("[Info   : Ixtelor's MiniGames] Ixtelor's Play Room: glow wall ready.", log);
            // The stub's Build prints `unknown tag` for tag words that have no handler and are not
            // built in. Its absence means every tag in playroom.map was handled.
            Assert.DoesNotContain("unknown tag", log);
            // Both console commands are registered and accept their arguments without an
            // unknown-command message.
            Assert.DoesNotContain("unknown command", Play.Run("rangeenemies zzz", "glowgame stop"));
        }

        [Fact]
        public void StandCopiesTheGamePropTurnedAsInItsLevelAndItsButtonPiecePresses()
        {
            Play.Start();
            var stand = Play.Find("rangestand");
            // The stand takes the game's own mesh, found by name.
            Assert.Equal("L_ButtonStand_01", stand.GetComponent<MeshFilter>().sharedMesh.name);
            // Part yaw 0, plus the kit's 90 degrees, plus the 30 the stand has in its level.
            Assert.Equal(Quaternion.Euler(0f, 120f, 0f) * Vector3.forward, stand.transform.forward);
            // Layer 10 is the loader's solid layer.
            Assert.Equal(10, stand.layer);

            var piece = Play.Find("rangestand/ButtonStand_Button");
            // The button piece stays on layer 0, is tagged Button and has a 0.25 s cooldown.
            Assert.Equal(0, piece.layer);
            Assert.Contains("Button", piece.GetComponent<ObjectTagger>().tags);
            Assert.Equal(0.25f, piece.GetComponent<CL_Button>().pressCooldown);
            Assert.Equal(new Vector3(0f, 0.6f, 0.2f), piece.transform.localPosition);

            // A first press prints nothing but lights the piece. A repeat within the cooldown is
            // refused, and the range countdown starts within 0.1 s.
            Assert.Equal("", Play.Run("press rangestand/ButtonStand_Button"));
            Assert.Equal("Button_Lit", Play.Mat("rangestand/ButtonStand_Button").name);
            Assert.Contains("cooling down", Play.Run("press rangestand/ButtonStand_Button"));
            Assert.Contains("[title] 3", Play.Run("wait 0.1"));
            // Stops the round so no countdown or score title carries into later calls.
            Play.Run("rangegame stop");
        }

        [Fact]
        public void ArrowsAreRolledForUpAndDownAndTakeTheSourceLook()
        {
            Play.Start();
            Assert.Equal("Prop_Button_Arrow_Right", Play.Find("rangeright").GetComponent<MeshFilter>().sharedMesh.name);
            // Up uses the left-arrow mesh rolled so its top faces +x. Down faces -x, and left
            // stays upright.
            Assert.Equal("Prop_Button_Arrow_Left", Play.Find("rangeup").GetComponent<MeshFilter>().sharedMesh.name);
            Assert.Equal(Vector3.right, Play.Find("rangeup").transform.rotation * Vector3.up);
            Assert.Equal(-Vector3.right, Play.Find("rangedown").transform.rotation * Vector3.up);
            Assert.Equal(Vector3.up, Play.Find("rangeleft").transform.rotation * Vector3.up);
            Assert.Equal("Button_Lit", Play.Find("rangeup").GetComponent<CL_Button>().activeMaterial.name);
        }

        [Fact]
        public void AKitWhoseGameMeshIsMissingLogsAWarning()
        {
            Play.Start();
            // Renaming the loaded mesh makes the lookup by name fail for the next Start. The
            // finally block restores the name so later tests find it.
            var mesh = Resources.FindObjectsOfTypeAll<MeshFilter>().First(m => m.sharedMesh.name == "L_ButtonStand_01").sharedMesh;
            mesh.name = "gone";
            try
            {
                string log = Play.Start("stand 2 0 0 0 1 1 1 stand\nboard 0 0 0 0 1 1 1 monitor x");
                Assert.Contains("'stand' on 'stand': game mesh not found.", log);
                Assert.Null(Play.Find("stand").GetComponent<MeshFilter>());
                // The monitor part logs no warning.
                Assert.DoesNotContain("'monitor' on", log);
            }
            finally { mesh.name = "L_ButtonStand_01"; }
        }

        [Fact]
        public void PadPresetsExpandAndColourTintsTheMaterials()
        {
            // ExpandPreset passes the words after a preset's name to the preset. `redpad
            // checkpoint now` gives `pad; color red; checkpoint now` in place of red's default
            // `timer start`, and `bluepad spawn` gives `teleport spawn`.
            string log = Play.Start("red 0 0 0 0 1 1 1 redpad\nred2 0 0 0 0 1 1 1 redpad checkpoint now\nblue 0 0 0 0 1 1 1 bluepad spawn\n"
                + "green 0 0 0 0 1 1 1 greenpad\nyellow 0 0 0 0 1 1 1 yellowpad\ncrate 0 0 0 0 1 1 1 box; color #ff8800\n"
                + "odd 0 0 0 0 1 1 1 box; color mauve\nnone 0 0 0 0 1 1 1 box; color");
            Assert.Equal(new Color(0.85f, 0.12f, 0.10f), Play.Mat("red").color);
            // A tint material is named after its base material.
            Assert.Equal("WKMap_Tint_WKMap_Pad", Play.Mat("red").name);
            // Parts with the same base and colour share one tint material.
            Assert.Same(Play.Mat("red"), Play.Mat("red2"));
            // `#ff8800` is read as hex RGB, so 0x88 becomes 136/255 for green.
            Assert.Equal(new Color(1f, 0x88 / 255f, 0f), Play.Mat("crate").color);
            // An unreadable colour keeps the base material and logs a warning, and so does an
            // empty `color`.
            Assert.Equal("WKMap_Box", Play.Mat("odd").name);
            Assert.Contains("'color' on 'odd': unknown colour.", log);
            Assert.Contains("'color' on 'none': unknown colour.", log);
            Assert.DoesNotContain("unknown tag", log);

            Assert.Contains("tags: pad; color red; timer start", Play.Run("look red"));
            Assert.Contains("tags: pad; color red; checkpoint now", Play.Run("look red2"));
            Assert.Contains("tags: pad; color blue; teleport spawn", Play.Run("look blue"));
            Assert.Contains("tags: pad; color green; checkpoint", Play.Run("look green"));
            Assert.Contains("tags: pad; color yellow; launch 10", Play.Run("look yellow"));
        }

        [Fact]
        public void MonitorShowsItsTextOnABlackPanelAndAMapResetBlanksIt()
        {
            // The map has a floor, a monitor named note and a monitor with no name.
            Play.Start("floor 0 0 0 0 9 1 9 box\nnote 0 2 0 0 1 1 1 monitor note\nbare 5 2 0 0 1 1 1 monitor");
            MapScreen.Set("note", "hello {time}");
            // Text set by MapScreen.Set is not on the screen at once.
            Assert.Equal("", Play.Run("screen note"));
            // After 0.6 s, {time} has become seconds since the map was built with one decimal, as
            // MapApi.Expand formats it, for example `hello 0.6`.
            Assert.Matches(@"hello 0\.\d", Play.Run("wait 0.6", "screen note"));
            var panel = Play.Find("note/screen_panel");
            Assert.Equal(Color.black, panel.GetComponent<Renderer>().sharedMaterial.color);
            Assert.Equal("WKMap_Tint_WKMap_Box", panel.GetComponent<Renderer>().sharedMaterial.name);
            // A monitor with no name still builds its text child.
            Assert.NotNull(Play.Find("bare/screen_text"));

            Play.Run("reset", "wait 0.6");
            // After a map reset the screen reads a single newline, because its text has been
            // blanked.
            Assert.Equal("\n", Play.Run("screen note"));
        }

        [Fact]
        public void AScreenWithoutAFontWarnsAndStaysBare()
        {
            Play.Start();
            // Every TMP_Text loses its font before the screens are built.
            foreach (var t in UnityEngine.Object.FindObjectsOfType<TMPro.TMP_Text>()) t.font = null;
            string log = Play.Run("wait 0.6");
            Assert.Contains("[Warning: Ixtelor's MiniGames] Screen: no font found", log);
            Assert.Null(Play.Find("rangescreen/screen_text"));
        }

        [Fact]
        public void ScoresOfGamesEndingTogetherShowAsOneTitle()
        {
            Play.Start();
            ShootGame.Waves = 5;
            Play.Run("rangegame", "glowgame", "wait 3.1");
            // 2.4 s after both stops no score title has shown yet.
            string end = Play.Run("rangegame stop", "glowgame stop", "wait 2.4");
            Assert.DoesNotContain("Score: 0", end);
            // By 2.6 s a single title carries both games' scores.
            Assert.Contains("[title] Score: 0   P1: 0", Play.Run("wait 0.2"));
        }

        [Fact]
        public void AMapResetEndsBothGamesAndDropsAPendingScoreTitle()
        {
            Play.Start();
            Play.Run("rangegame", "glowgame", "wait 3.1");
            Assert.Contains(MapGlowHold.All, h => h.lit);
            // The range stop would normally bring a score title. The reset drops it and turns out
            // the lit lamps.
            Play.Run("rangegame stop", "reset", "wait 0.6");
            Assert.DoesNotContain(MapGlowHold.All, h => h.lit);
            // Both screens show their menus again after the reset.
            Assert.Contains("SHOOTING RANGE", Play.Run("screen range"));
            Assert.Contains("Lamp time", Play.Run("screen glow"));
            Assert.DoesNotContain("[title]", Play.Run("wait 3"));
        }
    }
}
