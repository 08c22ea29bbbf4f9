// Stand-in for the game around the map loader: a new world with the player and the HUD, the plugin
// loaded as BepInEx loads it, the map built, and a console that plays it one typed line at a time.
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace WKMapLoader
{
    public static class PlayRoom
    {
        const float FrameTime = 0.05f;
        static string mapText;
        static GameObject root;

        public static void Start(Assembly plugin, string map)
        {
            World.New();
            MapApi.Clear();
            mapText = map;
            new GameObject("Player") { tag = "Player" }.AddComponent<ENT_Player>();
            MapApi.hud = new GameObject("HUD").AddComponent<TextMeshPro>();
            MapApi.hud.font = new TMP_FontAsset { name = "HUD font" };
            BepInEx.PluginLoader.Load(plugin);
            Load();
        }

        // The map is built again and the map reset is raised.
        static void Load()
        {
            if (root != null) Object.Destroy(root);
            root = MapApi.Build(mapText, out Vector3 spawn);
            ENT_Player.playerObject.transform.position = spawn;
            MapApi.RaiseReset();
        }

        // A part by its name, an object below a part as `part/object`, else any object of the scene by its name.
        public static GameObject Find(string name)
        {
            int slash = name.LastIndexOf('/');
            var under = slash < 0 ? null : Find(name.Substring(0, slash));
            return MapApi.parts.FirstOrDefault(p => p.Name == name)?.GameObject
                ?? (under != null ? under.GetComponentsInChildren<Transform>() : Object.FindObjectsOfType<Transform>())
                    .FirstOrDefault(t => t.name == name.Substring(slash + 1))?.gameObject;
        }

        public static void Frame() { World.Frame(FrameTime, MapApi.RaiseTick); }

        // Runs one console line; false once the player quits.
        public static bool Run(string line)
        {
            var w = MapApi.Words(line);
            string arg = w.Length > 1 ? w[1] : "";
            if (MapApi.commands.TryGetValue(w[0], out var command)) { command(w.Skip(1).ToArray()); return true; }
            switch (w[0])
            {
                case "": return true;
                case "quit": return false;
                case "reset": Load(); return true;
                case "wait":
                    float s = float.Parse(arg, System.Globalization.CultureInfo.InvariantCulture);
                    for (int i = Mathf.Max(1, Mathf.CeilToInt(s / FrameTime - 0.001f)); i > 0; i--) Frame();
                    return true;
                case "press": Press(arg); return true;
                case "grab":
                    var hold = Find(arg)?.GetComponent<CL_Handhold>();
                    if (hold == null) { Console.WriteLine("no handhold '" + arg + "'"); return true; }
                    hold.holding = true;
                    Frame();
                    hold.holding = false;
                    return true;
                case "shoot": Shoot(w.Length > 1 ? int.Parse(arg) : 1); return true;
                case "goto":
                    var to = Find(arg);
                    if (to == null) Console.WriteLine("nothing called '" + arg + "'");
                    else ENT_Player.playerObject.transform.position = to.transform.position;
                    return true;
                case "screen":
                    var screens = MapApi.parts.Where(p => p.Has("monitor") && p.Args("monitor").FirstOrDefault() == arg).ToList();
                    if (screens.Count == 0) Console.WriteLine("no screen '" + arg + "'");
                    foreach (var t in screens.SelectMany(p => p.GameObject.GetComponentsInChildren<TMP_Text>()))
                        Console.WriteLine(Regex.Replace(Regex.Replace(t.text.Replace("<br>", "\n"), "<pos=[^>]*>", " "), "<[^>]*>", ""));
                    return true;
                case "look": Look(arg); return true;
            }
            Console.WriteLine("unknown command");
            return true;
        }

        // The first button on or below the object is pressed, and the action of the part it belongs to runs.
        static void Press(string name)
        {
            var button = Find(name)?.GetComponentInChildren<CL_Button>();
            if (button == null) { Console.WriteLine("no button on '" + name + "'"); return; }
            if (!button.Press()) { Console.WriteLine("(the button is cooling down)"); return; }
            for (var t = button.transform; t != null; t = t.parent)
            {
                var part = MapApi.parts.FirstOrDefault(p => p.GameObject == t.gameObject && p.Has("button"));
                if (part != null) { MapApi.RunAction(string.Join(" ", part.Args("button"))); return; }
            }
        }

        static void Shoot(int shots)
        {
            var hand = ENT_Player.playerObject.GetComponent<HandItem_Shoot>();
            for (int i = 0; i < shots; i++)
            {
                if (hand == null) { Console.WriteLine("nothing in hand"); return; }
                if (!hand.Fire(out GameEntity hit)) { Console.WriteLine("click: no ammo"); return; }
                Console.WriteLine(hit != null ? "hit " + hit.name : "miss");
            }
        }

        static void Look(string name)
        {
            var go = Find(name);
            if (go == null) { Console.WriteLine("nothing called '" + name + "'"); return; }
            var t = go.transform;
            Console.WriteLine(go.name + ": layer " + go.layer + ", at " + t.position + ", facing " + t.forward + ", up " + t.rotation * Vector3.up + (go.activeInHierarchy ? "" : ", hidden"));
            var part = MapApi.parts.FirstOrDefault(p => p.GameObject == go);
            if (part != null) Console.WriteLine("  tags: " + string.Join("; ", part.tags));
            Console.WriteLine("  mesh: " + (go.GetComponent<MeshFilter>()?.sharedMesh?.name ?? "none"));
            var mats = go.GetComponent<Renderer>()?.sharedMaterials ?? new Material[0];
            Console.WriteLine("  materials: " + string.Join(", ", mats.Select(m => m == null ? "none"
                : m.name + " " + m.color + (m.emission.HasValue ? " glowing " + m.emission : ""))));
            Console.WriteLine("  components: " + Components(go));
            foreach (Transform c in t)
                Console.WriteLine("  child " + c.name + ": " + Components(c.gameObject) + string.Concat(c.Cast<Transform>().Select(g => " / " + g.name)));
        }

        static string Components(GameObject go)
        {
            return string.Join(", ", go.GetComponents<Component>().Where(c => !(c is Transform))
                .Select(c => c is Light l ? "Light " + l.color + " range " + l.range : c.GetType().Name));
        }
    }
}
