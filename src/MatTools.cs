using System.Collections.Generic;
using UnityEngine;

namespace BelneDex
{
    // Tinted copies of the map's materials, and small point lights.
    internal static class MatTools
    {
        private static readonly Dictionary<(Material, Color, bool), Material> tints =
            new Dictionary<(Material, Color, bool), Material>();

        // A copy of src in colour c, glowing in c as well when glow is set.
        // The same source, colour and glow always give the same copy.
        public static Material Tint(Material src, Color c, bool glow)
        {
            if (src == null) return null;
            var key = (src, c, glow);
            // A cached copy that was destroyed compares equal to null and is made again.
            if (tints.TryGetValue(key, out Material m) && m != null) return m;
            m = new Material(src) { name = "WKMap_Tint_" + src.name, color = c };
            if (glow)
            {
                m.EnableKeyword("_EMISSION");
                m.SetColor("_EmissionColor", c);
            }
            return tints[key] = m;
        }

        // A point light under parent, at a world position.
        public static GameObject Lamp(Transform parent, Vector3 position, Color color, float range)
        {
            var go = new GameObject("lamp");
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            var light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = color;
            light.range = range;
            return go;
        }
    }
}
