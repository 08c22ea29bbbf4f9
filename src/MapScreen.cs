using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using TMPro;
using WKMapLoader;
using Object = UnityEngine.Object;

namespace BelneDex
{
    // A screen the map writes into. The picture is the `monitor` mesh - the
    // game's board - and `id` names which text goes on it. A black panel is
    // built from the board's bounds, with the text just in front of it.
    public class MapScreen : MonoBehaviour
    {
        public string id = "";
        public Color color = Color.white;

        internal static readonly List<MapScreen> All = new List<MapScreen>();
        /// <summary>
        /// Ids are matched without regard to case, here and in Set, Any and the screens' own
        /// comparisons.
        /// </summary>
        static readonly Dictionary<string, string> texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Shared by every screen, so a single Tick refreshes all of them at most once every 0.2
        /// seconds.
        /// </summary>
        private static float nextTick;

        void OnEnable() { All.Add(this); }
        void OnDisable() { All.Remove(this); }

        /// <summary>
        /// A null id is stored under the empty key, but it matches only screens whose own id is
        /// null.
        /// </summary>
        public static void Set(string id, string text) { texts[id ?? ""] = text ?? ""; foreach (var s in All) if (string.Equals(s.id, id, StringComparison.OrdinalIgnoreCase)) s.Refresh(); }
        public static bool Any(string id) { return All.Any(s => string.Equals(s.id, id, StringComparison.OrdinalIgnoreCase)); }
        /// <summary>
        /// Clears every text, and each screen that has finished Start goes blank.
        /// </summary>
        public static void Reset() { texts.Clear(); foreach (var s in All) s.Refresh(); }

        public static void Tick()
        {
            if (Time.time < nextTick) return;
            nextTick = Time.time + 0.2f;
            // Refreshed on a timer as well as by Set, because MapApi.Expand can return a different
            // string for the same raw text.
            foreach (var s in All) s.Refresh();
        }

        private TextMeshPro tmp;

        System.Collections.IEnumerator Start()
        {
            // Wait for the world's props to be up; without a font the board
            // stays as it is.
            yield return new WaitForSeconds(0.5f);
            TMP_FontAsset font = HudFont();
            if (font == null)
            {
                PlayRoomPlugin.Log.LogWarning("Screen: no font found");
                yield break;
            }

            // A board with no mesh falls back to a 4 by 2 by 0.5 box around its origin.
            Bounds b = GetComponent<MeshFilter>()?.sharedMesh?.bounds
                ?? new Bounds(Vector3.zero, new Vector3(4f, 2f, 0.5f));
            MakeBlackPanel(b);

            var textGo = new GameObject("screen_text");
            textGo.transform.SetParent(transform, false);
            // Just in front of the panel, turned so it reads the right way round.
            textGo.transform.localPosition = new Vector3(b.center.x, b.center.y, b.max.z + 0.04f);
            // Turned 180 degrees about Y to face the same way as the panel's front.
            textGo.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            tmp = textGo.AddComponent<TextMeshPro>();
            tmp.font = font;
            // The text box is 97% of the panel. For a 4 by 2 board that gives 3.41 by 1.55.
            tmp.rectTransform.sizeDelta = new Vector2(b.size.x * PanelW * 0.97f, b.size.y * PanelH * 0.97f);
            tmp.enableAutoSizing = true;
            tmp.fontSizeMin = 1f;
            tmp.fontSizeMax = 12f;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.color = color;
            tmp.richText = true;
            Refresh();
        }

        void Refresh()
        {
            // Text set before Start has built the text object is shown by the Refresh at the end
            // of Start.
            if (tmp == null) return;
            string raw;
            string txt = WKMapLoader.MapApi.Expand(texts.TryGetValue(id ?? "", out raw) ? raw : "");
            // Assigned only on change, so a repeated Tick does not rebuild the text mesh.
            if (tmp.text != txt) tmp.text = txt;
        }

        // The on-screen panel, in from the board's own edge so the frame stays visible.
        private const float PanelW = 0.88f, PanelH = 0.8f;

        // A black panel in from the board's edge, with a front and a back face.
        private void MakeBlackPanel(Bounds mb)
        {
            // Tinted black from a map material nearby, an already tinted one first.
            var near = transform.root.GetComponentsInChildren<Renderer>()
                .Select(r => r.sharedMaterial).Where(m => m != null).ToList();
            Material src = near.FirstOrDefault(m => m.name.StartsWith("WKMap_Tint_"))
                ?? near.FirstOrDefault(m => m.name.StartsWith("WKMap_"));
            Material mat = MatTools.Tint(src, Color.black, false);
            // With no WKMap material nearby, the tint may come back null and no panel is built.
            if (mat == null) return;

            float hw = mb.size.x * PanelW / 2f, hh = mb.size.y * PanelH / 2f;
            // 0.02 in front of the board, half the text's 0.04 offset, so the text draws over the
            // panel.
            float z = mb.max.z + 0.02f;
            Vector3 c = mb.center;
            var mesh = new Mesh();
            mesh.name = "screen_panel";
            var v = new[] { new Vector3(c.x - hw, c.y - hh, z), new Vector3(c.x + hw, c.y - hh, z),
                            new Vector3(c.x + hw, c.y + hh, z), new Vector3(c.x - hw, c.y + hh, z) };
            // Each face gets its own four corners, because one vertex can carry only one normal.
            mesh.vertices = v.Concat(v).ToArray();                // each face's own copies
            mesh.normals = Enumerable.Repeat(Vector3.forward, 4).Concat(Enumerable.Repeat(Vector3.back, 4)).ToArray();
            mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up,   // front
                              Vector2.zero, Vector2.right, Vector2.one, Vector2.up }; // back
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3,           // front
                                     4, 6, 5, 4, 7, 6 };         // back, the other way
            mesh.RecalculateBounds();

            var go = new GameObject("screen_panel");
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        }

        // The font of a text the game is already showing.
        static TMP_FontAsset HudFont()
        {
            // Takes the first active TMP text in the scene; its font may differ from one run to
            // the next.
            foreach (var t in Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
                if (t != null && t.font != null && t.isActiveAndEnabled) return t.font;
            return null;
        }
    }
}
