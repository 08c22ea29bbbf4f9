using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using WKMapLoader;
using Object = UnityEngine.Object;

namespace BelneDex
{
    // The build half of the map API, as WKMapLoader tags. A map mentions
    // `stand` or `arrow` (a button) or `monitor` (a frame whose first argument
    // names the screen); the game's button/arrow/board meshes are pulled from
    // its own levels, and the screen's text is drawn by MapScreen.
    internal static class Kits
    {
        /// <summary>
        /// Registers the three tags with WKMapLoader; each tag word is also what Build switches on,
        /// and any word other than "stand" or "arrow" falls through to the monitor branch.
        /// </summary>
        public static void Register()
        {
            MapApi.RegisterTag("stand", part => Build(part, "stand"));
            MapApi.RegisterTag("arrow", part => Build(part, "arrow"));
            MapApi.RegisterTag("monitor", part => Build(part, "monitor"));
        }

        private static void Build(MapPartInfo part, string word)
        {
            GameObject go = part.GameObject;
            // Already built.
            if (go.GetComponent<MeshFilter>() != null) return;

            // The part's own layer is kept, because the stand's pressable pieces go back on it
            // while everything else moves to the solid layer.
            int orig = go.layer;
            // A part that is itself a button keeps its own layer here, so presses still reach it.
            if (go.GetComponent<CL_Button>() == null) go.layer = part.SolidLayer;
            go.transform.localScale = part.Scale;
            Quaternion rot = go.transform.localRotation;

            bool found;
            switch (word)
            {
                case "stand":
                    // The stand mesh is turned a further 90 degrees about Y on top of the part's
                    // own rotation.
                    found = Tree("L_ButtonStand_01", go, rot * Quaternion.Euler(0f, 90f, 0f), part.SolidLayer, orig);
                    break;
                case "arrow":
                    string[] args = part.Args("arrow");
                    // No argument means a left arrow; any word other than "right", "up" or "down"
                    // also gives an unrolled left arrow.
                    string dir = args.Length > 0 ? args[0].ToLowerInvariant() : "left";
                    // Up/down: the left arrow, rolled 90 degrees each way.
                    float roll = dir == "up" ? 90f : dir == "down" ? -90f : 0f;
                    found = Mesh(dir == "right" ? "Prop_Button_Arrow_Right" : "Prop_Button_Arrow_Left",
                        go, rot * Quaternion.Euler(0f, 0f, roll));
                    break;
                default: // monitor (blackboard)
                    found = Mesh("L_Blackboard", go, rot);
                    if (found)
                    {
                        var screen = go.AddComponent<MapScreen>();
                        var monitorArgs = part.Args("monitor");
                        // Without an argument the screen's id is the empty string, and
                        // MapScreen.Set stores a null id under that same key.
                        screen.id = monitorArgs.Length > 0 ? monitorArgs[0] : "";
                        screen.color = new Color(0.55f, 1f, 0.55f);
                    }
                    break;
            }
            if (!found)
                PlayRoomPlugin.Log.LogWarning("'" + word + "' on '" + part.Name + "': game mesh not found.");
        }

        // A game prop copied onto `go`, with a box collider; a button already on
        // `go` takes the source's look.
        private static bool Mesh(string meshName, GameObject go, Quaternion rot)
        {
            Mesh mesh; Material[] mats; CL_Button button;
            // On failure nothing has been added to `go`, so Build only logs a warning.
            if (!GameProps.TryGet(meshName, out mesh, out mats, out button)) return false;
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            go.transform.localRotation = rot;
            go.AddComponent<BoxCollider>();
            var btn = go.GetComponent<CL_Button>();
            if (btn != null) CopyLook(btn, button);
            return true;
        }

        // A whole mesh tree: the root's mesh on `go`, turned as the original
        // stands in its level, plus a copy for each mesh below it at its own
        // local offset. Every piece sits on the solid layer.
        private static bool Tree(string meshName, GameObject go, Quaternion rot, int solidLayer, int pressLayer)
        {
            MeshFilter root = GameProps.FindTree(meshName);
            if (root == null) return false;
            go.AddComponent<MeshFilter>().sharedMesh = root.sharedMesh;
            go.AddComponent<MeshRenderer>().sharedMaterials =
                root.GetComponent<MeshRenderer>()?.sharedMaterials ?? new Material[0];
            // The source's rotation relative to its level root, so the copy stands the way it does
            // in its level. For example, a root turned 30 degrees under an unturned level root
            // adds 30 degrees to `rot`.
            go.transform.localRotation = rot * (Quaternion.Inverse(root.transform.root.rotation) * root.transform.rotation);
            go.AddComponent<BoxCollider>();
            // Set after the components are added, and it overrides the layer Build chose even when
            // `go` is a button.
            go.layer = solidLayer;

            CopyChildren(root.transform, go.transform, solidLayer, pressLayer);
            return true;
        }

        /// <summary>
        /// Copies, depth first, every child of `src` that has a mesh, along with that child's own
        /// children. A child without a mesh is skipped together with everything below it.
        /// </summary>
        private static void CopyChildren(Transform src, Transform dst, int solidLayer, int pressLayer)
        {
            foreach (Transform t in src)
            {
                MeshFilter mf = t.GetComponent<MeshFilter>();
                if (mf == null || mf.sharedMesh == null) continue;
                var child = new GameObject(t.name);
                child.layer = solidLayer;
                // The false argument keeps the child's local values, and the three lines after it
                // overwrite them with the source's local pose.
                child.transform.SetParent(dst, false);
                child.transform.localPosition = t.localPosition;
                child.transform.localRotation = t.localRotation;
                child.transform.localScale = t.localScale;
                child.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                child.AddComponent<MeshRenderer>().sharedMaterials =
                    t.GetComponent<MeshRenderer>()?.sharedMaterials ?? new Material[0];
                child.AddComponent<BoxCollider>();
                // A part that presses gets its own CL_Button on the press layer,
                // tagged as a button and looked like the original.
                var btn = t.GetComponent<CL_Button>();
                if (btn != null)
                {
                    child.layer = pressLayer;
                    child.AddComponent<ObjectTagger>().AddTag("Button");
                    var cb = child.AddComponent<CL_Button>();
                    // Seconds between presses on a copied button piece.
                    cb.pressCooldown = 0.25f;
                    CopyLook(cb, btn);
                }
                CopyChildren(t, child.transform, solidLayer, pressLayer);
            }
        }

        // The look that makes a press read: what it flashes to and what it plays.
        private static void CopyLook(CL_Button btn, CL_Button source)
        {
            // With no source button the target keeps whatever look it already has.
            if (source == null) return;
            btn.pressSound = source.pressSound;
            btn.activeMaterial = source.activeMaterial;
            btn.inactiveMaterial = source.inactiveMaterial;
            btn.materialIndex = source.materialIndex;
            btn.inactiveMaterialOnCooldown = source.inactiveMaterialOnCooldown;
        }
    }

    // Finds a game-made prop by its mesh's name: first in the source levels
    // below, then among everything loaded.
    internal static class GameProps
    {
        // The levels the props are taken from.
        private static readonly string[] SourceLevels =
            { "Training_Level_01", "M3_Habitation_Pier_03" };

        /// <summary>
        /// Set before the first load, so a level that fails to load is never retried during the
        /// session.
        /// </summary>
        private static bool sourcesTried;
        private static readonly List<GameObject> sources = new List<GameObject>();
        /// <summary>
        /// The handles are kept and never released, so the loaded prefabs stay in memory.
        /// </summary>
        private static readonly List<AsyncOperationHandle<GameObject>> handles = new List<AsyncOperationHandle<GameObject>>();
        private static readonly Dictionary<string, MeshFilter> cache = new Dictionary<string, MeshFilter>();

        public static bool TryGet(string meshName, out Mesh mesh, out Material[] mats, out CL_Button button)
        {
            mesh = null;
            mats = null;
            button = null;

            MeshFilter mf;
            // A cached filter whose object Unity has since destroyed compares equal to null, so it
            // is looked up again.
            if (!cache.TryGetValue(meshName, out mf) || mf == null)
            {
                LoadSources();
                // Matches on the mesh asset's name and includes inactive objects. The source
                // levels come first, then every MeshFilter Unity has loaded.
                mf = sources.SelectMany(s => s.GetComponentsInChildren<MeshFilter>(true))
                            .FirstOrDefault(m => m.sharedMesh != null && m.sharedMesh.name == meshName)
                  ?? Resources.FindObjectsOfTypeAll<MeshFilter>()
                            .FirstOrDefault(m => m.sharedMesh != null && m.sharedMesh.name == meshName);
                // A miss is not cached, so the next call searches again.
                if (mf == null) return false;
                cache[meshName] = mf;
            }
            mesh = mf.sharedMesh;
            mats = mf.GetComponent<MeshRenderer>()?.sharedMaterials ?? new Material[0];
            button = mf.GetComponent<CL_Button>();
            return true;
        }

        // A mesh of that name in the source levels, preferring one with a
        // button on or below it.
        public static MeshFilter FindTree(string meshName)
        {
            // Unlike TryGet, this looks only in the source levels and is never cached.
            LoadSources();
            return sources.SelectMany(s => s.GetComponentsInChildren<MeshFilter>(true))
                .Where(m => m.sharedMesh != null && m.sharedMesh.name == meshName)
                .OrderByDescending(m => m.GetComponentsInChildren<CL_Button>(true).Length != 0).FirstOrDefault();
        }

        // Loads each source level's prefab once, through the game's asset
        // database, and keeps its handle so it stays loaded.
        private static void LoadSources()
        {
            if (sourcesTried) return;
            sourcesTried = true;
            foreach (var name in SourceLevels)
            {
                try
                {
                    // The empty second argument is passed to the game's lookup exactly as written.
                    var holder = CL_AssetManager.GetLevelAsset(name, "");
                    if (holder?.levelAssetReference == null)
                    {
                        PlayRoomPlugin.Log.LogWarning("Prop source level '" + name + "' not in the game's database.");
                        continue;
                    }
                    AsyncOperationHandle<GameObject> h =
                        Addressables.LoadAssetAsync<GameObject>(holder.levelAssetReference.RuntimeKey);
                    // Blocks until the prefab has loaded, so the first build of a kit can stall a
                    // frame.
                    GameObject go = h.WaitForCompletion();
                    if (h.Status == AsyncOperationStatus.Succeeded && go != null)
                    {
                        handles.Add(h);
                        sources.Add(go);
                    }
                    else PlayRoomPlugin.Log.LogWarning("Prop source level '" + name + "' failed to load: "
                        + h.OperationException?.Message);
                }
                catch (Exception e) { PlayRoomPlugin.Log.LogWarning("Prop source level '" + name + "': " + e.Message); }
            }
        }
    }
}
