/*
 * Registers map tags, pad presets, actions and commands with the WKMapLoader MapApi when the
 * plugin wakes, wiring coloured pads, a glow-wall game and a shooting-range game into maps. Each
 * game's Reset and Tick are attached to the loader's MapReset and Tick events, so their static
 * state is cleared per map and advanced per tick. ScoreTitle merges score texts that arrive close
 * together into one delayed title. PowerUps keeps a static list of floating gifts per lane; its
 * Tick is given the lanes currently running, spawns gifts in front of unlit holds and runs effect
 * commands when one is touched. MapRangeRoom components list themselves while enabled and offer
 * random points and containment inside their local box.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using BepInEx;
using TMPro;
using UnityEngine;
using Random = UnityEngine.Random;
using WKMapLoader;

namespace BelneDex
{
    /// <summary>
    /// Every pad preset expands to a tag string starting "pad; color X;", so each coloured pad is
    /// also tinted by the 'color' tag registered below.
    /// </summary>
    internal static class Plates
    {
        public static void Register()
        {
            // With no arguments this gives "pad; color red; timer start"; with arguments such as
            // ["timer","stop"] they are joined by spaces and replace the default, giving "pad;
            // color red; timer stop".
            MapApi.RegisterPreset("redpad", a => "pad; color red; " + (a.Length > 0 ? string.Join(" ", a) : "timer start"));
            // Only the first argument is used: ["exit"] gives "pad; color blue; teleport exit",
            // and with none the teleport gets no target.
            MapApi.RegisterPreset("bluepad", a => "pad; color blue; teleport" + (a.Length > 0 ? " " + a[0] : ""));
            MapApi.RegisterPreset("greenpad", a => "pad; color green; checkpoint");
            // The launch strength defaults to 10; ["25"] gives "pad; color yellow; launch 25".
            MapApi.RegisterPreset("yellowpad", a => "pad; color yellow; launch " + (a.Length > 0 ? a[0] : "10"));

            MapApi.RegisterTag("color", part =>
            {
                var args = part.Args("color");
                // A missing or unparseable colour logs a warning and leaves the materials
                // untouched.
                if (args.Length == 0 || !TryColor(args[0], out var c))
                {
                    PlayRoomPlugin.Log.LogWarning($"'color' on '{part.Name}': unknown colour.");
                    return;
                }
                // Only MeshRenderers on the part's own GameObject are tinted, not its children;
                // each material is replaced by MatTools.Tint's result, or kept as it is when Tint
                // returns null.
                foreach (MeshRenderer mr in part.GameObject.GetComponents<MeshRenderer>())
                    mr.sharedMaterials = mr.sharedMaterials
                        .Select(m => MatTools.Tint(m, c, false) ?? m).ToArray();
            });
        }

        /// <summary>
        /// The four built-in names match in any case and take priority over HTML colour names
        /// spelled the same way.
        /// </summary>
        private static bool TryColor(string s, out Color c)
        {
            switch (s.ToLowerInvariant())
            {
                case "red":    c = new Color(0.85f, 0.12f, 0.10f); return true;
                case "blue":   c = new Color(0.12f, 0.35f, 0.90f); return true;
                case "green":  c = new Color(0.12f, 0.75f, 0.20f); return true;
                case "yellow": c = new Color(0.95f, 0.80f, 0.10f); return true;
            }
            // Names that are not built in go through HTML parsing, as a colour name or as hex with
            // an optional leading '#'. Anything that fails to parse returns false.
            return ColorUtility.TryParseHtmlString(s, out c)
                || ColorUtility.TryParseHtmlString("#" + s.TrimStart('#'), out c);
        }
    }

    /// <summary>
    /// The dependency attribute makes BepInEx load the map loader first, at version 1.1.0 or later,
    /// so MapApi is available when Awake runs.
    /// </summary>
    [BepInPlugin("rentenex.belnedex", "Ixtelor's MiniGames", "1.0.0")]
    [BepInDependency("rentenex.wkmaploader", "1.1.0")]
    public class PlayRoomPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static so helpers such as Plates can log; it is null until Awake assigns it.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        private void Awake()
        {
            // Assigned before the Register calls so warnings raised during registration have a
            // logger.
            Log = Logger;
            Kits.Register();
            Plates.Register();
            MapApi.RegisterTag("glow", part =>
            {
                var g = part.GameObject.AddComponent<MapGlowHold>();
                g.lane = GlowGame.LaneOf(part);
                g.variant = GlowGame.VariantOf(part);
            });
            MapApi.RegisterTag("lane", part =>
            {
                var l = part.GameObject.AddComponent<MapLane>();
                l.lane = GlowGame.LaneOf(part);
                l.variant = GlowGame.VariantOf(part);
                // Only variant 1 lanes spin, and only when the part does not also carry the
                // 'still' tag.
                l.spin = l.variant == 1 && !part.Has("still");
                l.axis = part.Has("drumaxis");
            });
            MapApi.RegisterTag("glowbarrier", part =>
            {
                var b = part.GameObject.AddComponent<MapBarrier>();
                b.lane = GlowGame.LaneOf(part);
                // front is set when the glowbarrier tag entry found on the part contains "front".
                b.front = part.Find("glowbarrier").Contains("front");
            });
            // No-op handlers: these tags only carry data that the lane and glow handlers above
            // read from the same part.
            MapApi.RegisterTag("variant", _ => { });
            MapApi.RegisterTag("drumaxis", _ => { });
            MapApi.RegisterTag("still", _ => { });   // handled via Has() above
            MapApi.RegisterTag("rangeroom", part =>
                part.GameObject.AddComponent<MapRangeRoom>().size = part.LocalBounds.size);
            MapApi.RegisterAction("rangestart", _ => ShootGame.StandPressed());
            // Menu choices are lowercased before dispatch; an action with no argument does
            // nothing.
            MapApi.RegisterAction("rangemenu", a => { if (a.Length > 0) ShootGame.Menu(a[0].ToLowerInvariant()); });
            MapApi.RegisterCommand("rangegame", args =>
            {
                if (args.Length > 0 && args[0] == "stop") { ShootGame.Stop(true); return; }
                int n = -1;
                if (args.Length > 0)
                    n = args[0].StartsWith("inf") ? 0 : (int.TryParse(args[0], out int m) ? m : -1);
                ShootGame.BeginCountdown(n);
            });
            MapApi.RegisterCommand("rangeenemies", args => ShootGame.ListEnemies(args.Length > 0 ? args[0] : ""));
            MapApi.RegisterAction("glowstart", a =>
                GlowGame.StandPressed(a.Length > 0 && int.TryParse(a[0], out int v) ? v : 1));
            MapApi.RegisterAction("glowmenu", a => { if (a.Length > 0) GlowGame.Menu(a[0].ToLowerInvariant()); });
            MapApi.RegisterCommand("glowgame", args =>
            {
                if (args.Length > 0 && args[0] == "stop")
                {
                    GlowGame.Stop(true);
                    return;
                }
                // Invariant culture makes "1.5" parse the same on every locale; a failed parse
                // leaves s at 0, the same as no argument, and the countdown always uses variant 1.
                float.TryParse(args.Length > 0 ? args[0] : "0",
                    System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out float s);
                GlowGame.BeginCountdown(1, s);
            });
            MapApi.MapReset += MapScreen.Reset;
            MapApi.MapReset += GlowGame.Reset;
            MapApi.MapReset += ShootGame.Reset;
            MapApi.Tick += MapScreen.Tick;
            MapApi.Tick += GlowGame.Tick;
            MapApi.Tick += ShootGame.Tick;
            MapApi.MapReset += ScoreTitle.Reset;
            MapApi.Tick += ScoreTitle.Tick;
            Logger.LogInfo("Ixtelor's Play Room: glow wall ready.");
        }
    }

    // Collects score texts and shows them together as one title after a
    // short delay.
    internal static class ScoreTitle
    {
        /// <summary>
        /// Seconds of quiet after the last score before the merged title appears.
        /// </summary>
        private const float Delay = 2.5f;
        private static string text;
        private static float at;

        /// <summary>
        /// Scores are joined with three spaces and each call pushes the show time back: After("A")
        /// at t=10 and After("B") at t=11 show "A   B" at t=13.5.
        /// </summary>
        public static void After(string score)
        {
            text = text == null ? score : text + "   " + score;
            at = Time.time + Delay;
        }

        public static void Tick()
        {
            if (text == null || Time.time < at) return;
            MapApi.ShowTitle(text);
            // Clearing the text makes the title show once and lets the next score start a fresh
            // batch.
            text = null;
        }

        /// <summary>
        /// Drops any pending title without showing it; the stale time is harmless because a null
        /// text gates Tick.
        /// </summary>
        public static void Reset() { text = null; }
    }

    // ---- power-up pickups ------------------------------------------------
    // Floating gifts spawned in front of unlit holds of running lanes;
    // touching one runs its effect commands and shows a title.
    internal static class PowerUps
    {
        /// <summary>
        /// The enum order indexes the parallel arrays Names, Shapes, Colors, Enabled and Effect, so
        /// a new kind needs an entry in each of them.
        /// </summary>
        public enum Kind { Stamina, Speed, Jump, Elastic, Grub }
        public static readonly string[] Names   = { "Stamina", "Speed boost", "Air jumps", "Elastic limbs", "Grab anything" };
        public static readonly string[] Shapes  = { "blue blob", "green triangle", "yellow block", "purple tube", "green diamond" };
        public static readonly Color[] Colors   = { new Color(.25f, .55f, 1f), new Color(.3f, 1f, .3f),
                                                    new Color(1f, .85f, .15f), new Color(.7f, .3f, 1f), new Color(.1f, .9f, .6f) };
        // config: which gifts may spawn, how many per lane at once, how often
        public static readonly bool[] Enabled = { true, true, true, true, true };
        /// <summary>
        /// Limit per lane, not across all lanes.
        /// </summary>
        public static int MaxAtOnce = 3;
        /// <summary>
        /// Seconds between spawn attempts for each lane.
        /// </summary>
        public static float SpawnEvery = 10f;

        private class Pickup
        {
            public GameObject go;
            public Kind kind;
            public int lane;
            /// <summary>
            /// Spawn time, used both for expiry after Life and as the bob and spin phase.
            /// </summary>
            public float born;
            /// <summary>
            /// Rest position that the bobbing offset is added to each tick.
            /// </summary>
            public Vector3 home;
        }

        /// <summary>
        /// Gifts from every lane share this list; nextSpawn maps a lane to the time of its next
        /// spawn attempt.
        /// </summary>
        private static readonly List<Pickup> live = new List<Pickup>();
        private static readonly Dictionary<int, float> nextSpawn = new Dictionary<int, float>();
        /// <summary>
        /// Metres, measured from whichever of the body point or the camera is closer.
        /// </summary>
        private const float PickupRange = 2.2f;
        private const float Life = 20f;

        // commands run for each kind when its gift is taken
        private static readonly string[][] Effect = {
            new[] { "effect refill" },
            new[] { "perk velocity 10" },
            new[] { "effect temp_jump 5", "effect jump_boost 10" },
            new[] { "perk elastic 10" },
            new[] { "effect sticky_hands 10" },
        };

        public static bool AnyEnabled { get { return Enabled.Any(e => e); } }

        public static void StartLane(int lane)
        {
            // The first gift comes sooner than later ones: with the default 10 s it comes after 5
            // s, while a SpawnEvery of 3 keeps it at 3 s.
            nextSpawn[lane] = Time.time + Mathf.Min(SpawnEvery, 5f);
        }

        public static void ClearLane(int lane)
        {
            // A snapshot is taken so removing from live inside the loop does not change the
            // sequence being enumerated.
            foreach (Pickup p in live.Where(x => x.lane == lane).ToList())
            { if (p.go != null) UnityEngine.Object.Destroy(p.go); live.Remove(p); }
        }

        public static void Reset()
        {
            foreach (Pickup p in live) if (p.go != null) UnityEngine.Object.Destroy(p.go);
            // Clearing the schedule means lanes start again from StartLane or from Tick's default.
            live.Clear(); nextSpawn.Clear();
        }

        public static void Tick(IEnumerable<int> runningLanes)
        {
            float now = Time.time;
            var pl = ENT_Player.playerObject;
            foreach (int lane in runningLanes)
            {
                if (!AnyEnabled) continue;
                // A lane that never had StartLane waits one full interval: at now=40 with
                // SpawnEvery 10, the first attempt is at 50.
                if (!nextSpawn.TryGetValue(lane, out float at)) at = nextSpawn[lane] = now + SpawnEvery;
                if (now < at) continue;
                // The schedule advances even when the cap is reached or no unlit hold exists, so
                // each lane tries at most once per interval.
                nextSpawn[lane] = now + SpawnEvery;
                if (live.Count(x => x.lane == lane) < MaxAtOnce) Spawn(lane);
            }
            // touch: step onto a gift and it's yours
            Vector3 body = pl != null ? pl.transform.position + Vector3.up : Vector3.zero;
            Vector3 cam = Camera.main != null ? Camera.main.transform.position : body;
            foreach (Pickup p in live.ToList())
            {
                // Gifts destroyed elsewhere or older than Life are dropped.
                if (p.go == null || now - p.born > Life)
                {
                    if (p.go != null) UnityEngine.Object.Destroy(p.go);
                    live.Remove(p); continue;
                }
                float lf = now - p.born;
                // Sin(2t) bobs 0.12 above and below home with a period of about 3.1 s, while the
                // gift turns 90 degrees per second.
                p.go.transform.position = p.home + Vector3.up * (Mathf.Sin(lf * 2f) * 0.12f);   // bob in place
                p.go.transform.rotation = Quaternion.Euler(0, lf * 90f, 0);
                // Without a player, gifts still animate and expire but cannot be taken.
                if (pl == null) continue;
                // either the avatar or the view passing through counts
                float d = Mathf.Min(Vector3.Distance(body, p.go.transform.position),
                                    Vector3.Distance(cam, p.go.transform.position));
                if (d < PickupRange)
                {
                    Apply(p.kind, pl);
                    UnityEngine.Object.Destroy(p.go);
                    live.Remove(p);
                }
            }
        }

        private static readonly Dictionary<Kind, Mesh> meshes = new Dictionary<Kind, Mesh>();

        private static void Spawn(int lane)
        {
            // Indices of the kinds allowed to spawn; one is picked uniformly, as is the host hold.
            var enabled = Enumerable.Range(0, Names.Length).Where(i => Enabled[i]).ToList();
            // Only holds that GlowGame counts as in play for this lane and that are not lit can
            // host a gift.
            var holds = MapGlowHold.All.Where(h => GlowGame.InPlay(h, lane) && !h.lit).ToList();
            if (enabled.Count == 0 || holds.Count == 0) return;
            MapGlowHold host = holds[Random.Range(0, holds.Count)];
            Kind kind = (Kind)enabled[Random.Range(0, enabled.Count)];
            // Null when the host has no Renderer; Tint receives it as it is.
            Material wall = host.GetComponent<Renderer>()?.sharedMaterial;
            var go = new GameObject("powerup_" + kind);
            // Keeping world position when parenting places the gift 1.6 units in front of the hold
            // along its forward axis.
            go.transform.SetParent(host.transform.parent, true);
            Vector3 home = host.transform.position + host.transform.forward * 1.6f;
            go.transform.position = home;
            // SetParent kept the world scale, so this triples the world size: the 0.56-wide speed
            // triangle ends up about 1.7 units wide.
            go.transform.localScale *= 3f;     // bigger gifts
            go.AddComponent<MeshFilter>().sharedMesh = MeshFor(kind);
            go.AddComponent<MeshRenderer>().sharedMaterial = MatTools.Tint(wall, Colors[(int)kind], false);
            live.Add(new Pickup { go = go, kind = kind, lane = lane, born = Time.time, home = home });
        }

        private static void Apply(Kind kind, ENT_Player p)
        {
            foreach (string cmd in Effect[(int)kind]) MapApi.RunAction(cmd);
            // Jump and Stamina have their own texts; the others read like "Speed boost 10 s!".
            string msg = kind == Kind.Jump ? "+5 air jumps!"
                       : kind == Kind.Stamina ? "Stamina refilled!" : Names[(int)kind] + " 10 s!";
            MapApi.ShowTitle(msg);
        }

        // Handmade meshes, unit-sized. Stamina is a rounded blob, speed a
        // narrow triangle, jump a chunky block, elastic a spindly tube,
        // grab a diamond.
        private static Mesh MeshFor(Kind k)
        {
            // The null test also catches a cached mesh that Unity has destroyed, which is then
            // rebuilt.
            if (meshes.TryGetValue(k, out Mesh cached) && cached != null) return cached;
            var tris = new List<Vector3>();          // triangle list, then exploded + shaded

            void T(Vector3 a, Vector3 b, Vector3 c) { tris.Add(a); tris.Add(b); tris.Add(c); }
            // A quad a-b-c-d is split along its a-c diagonal into triangles abc and acd.
            void Q(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { T(a, b, c); T(a, c, d); }

            // Extrudes a convex ring in the XY plane to ±hz along z: one side quad per edge, plus
            // a fan from ring[0] on each cap with n-2 triangles, so a triangle ring gets one
            // triangle per cap.
            void Prism(Vector3[] ring, float hz)
            {
                Vector3 off = Vector3.forward * hz;
                for (int i = 0; i < ring.Length; i++)
                {
                    Vector3 a = ring[i], b = ring[(i + 1) % ring.Length];      // convex ring
                    Q(a - off, b - off, b + off, a + off);
                    if (i > 0 && i < ring.Length - 1) { T(ring[0] + off, ring[i + 1] + off, ring[i] + off);   // both caps
                                                        T(ring[0] - off, ring[i] - off, ring[i + 1] - off); }
                }
            }

            switch (k)
            {
                case Kind.Stamina:
                {
                    // 5 latitude bands by 8 segments give 40 quads on an ellipsoid 0.3 wide and
                    // 0.24 tall; j+1 reaching seg lands back on longitude 0, and m+1 reaching
                    // rings is the bottom pole.
                    int seg = 8, rings = 5;
                    Vector3 P(int m, int j)
                    {
                        float lat = Mathf.PI * m / rings, lon = 2 * Mathf.PI * j / seg;
                        return new Vector3(Mathf.Sin(lat) * Mathf.Cos(lon) * 0.3f, Mathf.Cos(lat) * 0.24f, Mathf.Sin(lat) * Mathf.Sin(lon) * 0.3f);
                    }
                    for (int m = 0; m < rings; m++) for (int j = 0; j < seg; j++)
                        Q(P(m, j), P(m, j + 1), P(m + 1, j + 1), P(m + 1, j));
                    break;
                }
                case Kind.Speed:
                    // A triangle 0.56 wide, 0.5 tall and 0.16 thick.
                    Prism(new[] { new Vector3(0f, .3f, 0), new Vector3(.28f, -.2f, 0), new Vector3(-.28f, -.2f, 0) }, .08f);
                    break;
                case Kind.Jump:
                    // A block 0.56 by 0.32 by 0.2.
                    Prism(new[] { new Vector3(-.28f, -.16f, 0), new Vector3(-.28f, .16f, 0), new Vector3(.28f, .16f, 0), new Vector3(.28f, -.16f, 0) }, .1f);
                    break;
                case Kind.Elastic:
                    // A decagon with radius 0.12 extruded to a 0.6-long tube.
                    Prism(Enumerable.Range(0, 10).Select(i => new Vector3(Mathf.Cos(i * Mathf.PI / 5) * .12f, Mathf.Sin(i * Mathf.PI / 5) * .12f, 0)).ToArray(), .3f);
                    break;
                case Kind.Grub:
                {
                    // An octahedron: tips 0.38 above and below, and a square of radius 0.24 in the
                    // XZ plane, giving 8 triangles.
                    Vector3 up = Vector3.up * .38f, dn = Vector3.down * .38f;
                    Vector3[] r = { new Vector3(.24f, 0, 0), new Vector3(0, 0, .24f), new Vector3(-.24f, 0, 0), new Vector3(0, 0, -.24f) };
                    for (int i = 0; i < 4; i++) { T(up, r[(i + 1) % 4], r[i]); T(dn, r[i], r[(i + 1) % 4]); }
                    break;
                }
            }

            // explode to flat shading, both faces (the renderer culls otherwise)
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var tri = new List<int>();
            for (int i = 0; i < tris.Count; i += 3)
            {
                // Each triangle gets one normal from the cross product of its edges, so faces look
                // flat.
                Vector3 n = Vector3.Cross(tris[i + 1] - tris[i], tris[i + 2] - tris[i]).normalized;
                // Each triangle is emitted twice, the second copy with reversed winding and
                // negated normal, so it shows from both sides; the 8-triangle diamond becomes 16
                // triangles over 48 unshared vertices.
                foreach (int face in new[] { 1, -1 })
                {
                    int b = verts.Count;
                    verts.Add(tris[i]); verts.Add(face > 0 ? tris[i + 1] : tris[i + 2]); verts.Add(face > 0 ? tris[i + 2] : tris[i + 1]);
                    for (int v = 0; v < 3; v++) norms.Add(n * face);
                    tri.Add(b); tri.Add(b + 1); tri.Add(b + 2);
                }
            }
            var m2 = new Mesh { name = "powerup_" + k };
            m2.SetVertices(verts); m2.SetNormals(norms); m2.SetTriangles(tri, 0);
            m2.uv = verts.Select(v => new Vector2(v.x + .5f, v.y + .5f)).ToArray();   // just something in [0,1]
            m2.RecalculateBounds();
            // The mesh is stored in the cache and returned in the same step.
            return meshes[k] = m2;
        }
    }

    // A zone the player cannot leave (see Contain); RandomPoint picks
    // positions from inside it.
    public class MapRangeRoom : MonoBehaviour
    {
        /// <summary>
        /// OnEnable and OnDisable keep this list to the enabled rooms only.
        /// </summary>
        internal static readonly List<MapRangeRoom> All = new List<MapRangeRoom>();
        public Vector3 size;   // local-space size, for containment
        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        // A random point at least a metre and a half from every wall, in the
        // room's own (possibly rotated) box.
        internal Vector3 RandomPoint(System.Random rng)
        {
            // Uniform value between a and b.
            float R(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            // Each half-extent is inset by 1.5 and floored at zero: a 10×4×10 room gives 3.5, 0.5
            // and 3.5, and a 2-unit side gives 0, so points sit on its centre line.
            Vector3 h = Vector3.Max(size / 2f - Vector3.one * 1.5f, Vector3.zero);
            // The point is drawn in local space and carried into world space, so the room's
            // position and rotation apply.
            return transform.TransformPoint(new Vector3(R(-h.x, h.x), R(-h.y, h.y), R(-h.z, h.z)));
        }

        // Push the transform back in when it reaches a wall, the floor or the ceiling.
        internal bool Contain(Transform t)
        {
            Vector3 local = transform.InverseTransformPoint(t.position);
            // A 0.5 margin inside each face: a 10-unit side gives a half-extent of 4.5.
            Vector3 half = size / 2f - Vector3.one * 0.5f;
            Vector3 clamped = new Vector3(
                Mathf.Clamp(local.x, -half.x, half.x),
                Mathf.Clamp(local.y, -half.y, half.y),
                Mathf.Clamp(local.z, -half.z, half.z));
            // Inside the margin the transform is left alone and false is returned.
            if (clamped == local) return false;
            // A local point (6, 1, 0) in a 10×4×10 room is clamped to (4.5, 1, 0), moved back to
            // world space, and true is returned.
            t.position = transform.TransformPoint(clamped);
            return true;
        }
    }
}
