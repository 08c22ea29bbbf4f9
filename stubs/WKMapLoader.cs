// Stand-in for the WKMapLoader mod: the map API the plugin registers on, and a builder for maps
// written one part a line: `name x y z yaw sx sy sz tag args; tag args; ...`.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;

namespace WKMapLoader
{
    public class MapPartInfo
    {
        internal readonly List<string> tags = new List<string>();
        public string Name { get; internal set; }
        public GameObject GameObject { get; internal set; }
        public Vector3 Scale { get; internal set; }
        public Bounds LocalBounds { get { return new Bounds(Vector3.zero, Scale); } }
        public int SolidLayer { get { return MapApi.SolidLayer; } }
        public string Find(string tag) { return tags.FirstOrDefault(t => MapApi.Words(t)[0] == tag) ?? ""; }
        public bool Has(string tag) { return Find(tag) != ""; }
        public string[] Args(string tag) { return MapApi.Words(Find(tag)).Skip(1).ToArray(); }
    }

    public static class MapApi
    {
        internal const int SolidLayer = 10;
        static readonly string[] BuiltIn = { "box", "pad", "handhold", "button", "spawn", "timer", "teleport", "checkpoint", "launch" };
        static readonly Material BoxMat = new Material("WKMap_Box") { color = new Color(0.5f, 0.5f, 0.5f) };
        static readonly Material PadMat = new Material("WKMap_Pad") { color = new Color(0.8f, 0.8f, 0.8f) };
        static readonly Material HoldMat = new Material("WKMap_Hold") { color = new Color(0.35f, 0.35f, 0.35f) };

        static readonly Dictionary<string, Action<MapPartInfo>> tagHandlers = new Dictionary<string, Action<MapPartInfo>>();
        static readonly Dictionary<string, Func<string[], string>> presets = new Dictionary<string, Func<string[], string>>();
        static readonly Dictionary<string, Action<string[]>> actions = new Dictionary<string, Action<string[]>>();
        internal static readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>();
        internal static readonly List<MapPartInfo> parts = new List<MapPartInfo>();
        internal static TMP_Text hud;
        static float mapStart;

        public static event Action MapReset;
        public static event Action Tick;

        public static void RegisterTag(string tag, Action<MapPartInfo> handler) { tagHandlers[tag] = handler; }
        public static void RegisterPreset(string name, Func<string[], string> text) { presets[name] = text; }
        public static void RegisterAction(string name, Action<string[]> action) { actions[name] = action; }
        public static void RegisterCommand(string name, Action<string[]> command) { commands[name] = command; }

        public static void ShowTitle(string text)
        {
            Console.WriteLine("[title] " + text);
            if (hud != null) hud.text = text;
        }

        public static void Say(string text) { Console.WriteLine("[say] " + text); }

        public static void RunAction(string line)
        {
            var w = Words(line);
            if (actions.TryGetValue(w[0], out var action)) { action(w.Skip(1).ToArray()); return; }
            Console.WriteLine("[action] " + line);
            if (w[0] == "give" && w.Length > 1 && !HandItem_Shoot.Give(ENT_Player.playerObject, w[1]))
                Console.WriteLine("[action] no item " + w[1]);
        }

        public static string Expand(string text)
        {
            return text.Replace("{time}", (Time.time - mapStart).ToString("0.0", CultureInfo.InvariantCulture));
        }

        internal static string[] Words(string text)
        {
            var w = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            return w.Length > 0 ? w : new[] { "" };
        }

        internal static void Clear()
        {
            tagHandlers.Clear(); presets.Clear(); actions.Clear(); commands.Clear(); parts.Clear();
            MapReset = null;
            Tick = null;
        }

        internal static void RaiseReset() { MapReset?.Invoke(); }
        internal static void RaiseTick() { Tick?.Invoke(); }

        // Builds every part of the map text under one root; returns the root and where the player stands.
        internal static GameObject Build(string map, out Vector3 spawn)
        {
            var root = new GameObject("Map");
            parts.Clear();
            spawn = Vector3.zero;
            mapStart = Time.time;
            foreach (var raw in map.Split('\n'))
            {
                string line = raw.Trim();
                int comment = line.StartsWith("#") ? 0 : line.IndexOf(" # ");
                if (comment >= 0) line = line.Substring(0, comment);
                var f = line.Split((char[])null, 9, StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 8) continue;
                var n = f.Skip(1).Take(7).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                var part = new MapPartInfo { Name = f[0], Scale = new Vector3(n[4], n[5], n[6]) };
                int slash = f[0].LastIndexOf('/');
                var parent = slash < 0 ? root : parts.First(p => p.Name == f[0].Substring(0, slash)).GameObject;
                part.GameObject = new GameObject(f[0].Substring(slash + 1));
                part.GameObject.transform.SetParent(parent.transform, false);
                part.GameObject.transform.localPosition = new Vector3(n[0], n[1], n[2]);
                part.GameObject.transform.localRotation = Quaternion.Euler(0f, n[3], 0f);
                if (f.Length > 8) part.tags.AddRange(f[8].Split(';').SelectMany(ExpandPreset));
                parts.Add(part);

                foreach (var tag in part.tags)
                {
                    var w = Words(tag);
                    if (w[0] == "box" || w[0] == "pad" || w[0] == "handhold")
                        Solid(part, w[0] == "box" ? BoxMat : w[0] == "pad" ? PadMat : HoldMat);
                    if (w[0] == "handhold") part.GameObject.AddComponent<CL_Handhold>();
                    if (w[0] == "button") part.GameObject.AddComponent<CL_Button>();
                    if (w[0] == "spawn") spawn = part.GameObject.transform.position;
                }
                foreach (var tag in part.tags)
                {
                    string word = Words(tag)[0];
                    if (tagHandlers.TryGetValue(word, out var handler)) handler(part);
                    else if (!BuiltIn.Contains(word)) Console.WriteLine("[map] '" + part.Name + "': unknown tag '" + word + "'");
                }
            }
            return root;
        }

        // A tag naming a preset becomes the preset's text, split at ';'.
        static IEnumerable<string> ExpandPreset(string tag)
        {
            var w = Words(tag.Trim());
            if (w[0] == "") return new string[0];
            if (!presets.TryGetValue(w[0], out var preset)) return new[] { tag.Trim() };
            return preset(w.Skip(1).ToArray()).Split(';').SelectMany(ExpandPreset);
        }

        static void Solid(MapPartInfo part, Material mat)
        {
            var go = part.GameObject;
            if (go.GetComponent<MeshFilter>() != null) return;
            go.AddComponent<MeshFilter>().sharedMesh = CL_AssetManager.Cube("WKMap_Cube", part.Scale);
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
            go.AddComponent<BoxCollider>();
            go.layer = SolidLayer;
        }
    }
}
