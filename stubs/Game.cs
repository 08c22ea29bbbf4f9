// Stand-in for the game's own types that the plugin calls: buttons, handholds, the player, enemies,
// the shooting hand item, and an asset manager whose levels and enemies are blank placeholders.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class CL_Button : MonoBehaviour
{
    public AudioClip pressSound;
    public Material activeMaterial, inactiveMaterial;
    public int materialIndex;
    public bool inactiveMaterialOnCooldown;
    public float pressCooldown = 0.5f;
    float lastPress = float.NegativeInfinity;

    // A press inside the cooldown does nothing; a press shows the active material.
    public bool Press()
    {
        if (Time.time < lastPress + pressCooldown) return false;
        lastPress = Time.time;
        var r = GetComponent<Renderer>();
        if (activeMaterial == null || r == null || materialIndex >= r.sharedMaterials.Length) return true;
        var mats = r.sharedMaterials;
        mats[materialIndex] = activeMaterial;
        r.sharedMaterials = mats;
        return true;
    }
}

public class CL_Handhold : MonoBehaviour
{
    internal bool holding;
    public bool GetHolding() { return holding; }
}

public class ENT_Player : MonoBehaviour
{
    public static ENT_Player playerObject;
    public LayerMask parentMask;
    void Awake() { playerObject = this; }
}

public class ObjectTagger : MonoBehaviour
{
    public readonly List<string> tags = new List<string>();
    public void AddTag(string tag) { tags.Add(tag); }
}

public class GameEntity : MonoBehaviour { public bool dead; }

public class Item
{
    internal readonly Dictionary<string, string> data = new Dictionary<string, string>();
    public string GetFirstDataStringByType(string type, bool create) { return data.TryGetValue(type, out string s) ? s : null; }
}

public class HandItem_Shoot : MonoBehaviour
{
    // The items `give` knows, with their magazine size; 0 means the item uses no ammo.
    static readonly Dictionary<string, int> Magazines = new Dictionary<string, int>
        { { "Item_Handgun", 12 }, { "Item_Flaregun", 1 }, { "Item_Artifact_Rebar_Return", 0 } };

    public bool useAmmo;
    public Item item;
    int maxAmmo;

    public int GetMaxAmmo() { return maxAmmo; }
    public void Recharge() { item.data["ammo"] = maxAmmo.ToString(); }

    internal static bool Give(ENT_Player player, string id)
    {
        if (player == null || !Magazines.TryGetValue(id, out int max)) return false;
        foreach (var old in player.GetComponents<HandItem_Shoot>()) Object.Destroy(old);
        var hand = player.gameObject.AddComponent<HandItem_Shoot>();
        hand.item = new Item();
        hand.maxAmmo = max;
        hand.useAmmo = max > 0;
        if (hand.useAmmo) hand.Recharge();
        return true;
    }

    // One shot: uses one round and kills the nearest live enemy. False when there is no round.
    internal bool Fire(out GameEntity hit)
    {
        hit = null;
        if (useAmmo)
        {
            int.TryParse(item.GetFirstDataStringByType("ammo", false), out int ammo);
            if (ammo <= 0) return false;
            item.data["ammo"] = (ammo - 1).ToString();
        }
        hit = Object.FindObjectsOfType<GameEntity>().Where(e => !e.dead)
            .OrderBy(e => Vector3.Distance(e.transform.position, transform.position)).FirstOrDefault();
        if (hit != null) hit.dead = true;
        return true;
    }
}

public static class CL_AssetManager
{
    public class LevelAsset { public AssetReference levelAssetReference; }
    public class AssetDatabase { public List<GameObject> entityPrefabs = new List<GameObject>(), denizenPrefabs = new List<GameObject>(); }

    static AssetDatabase db;
    static AssetDatabase Db { get { return db ?? (db = Load()); } }

    public static LevelAsset GetLevelAsset(string name, string group)
    {
        return Db != null && Addressables.Catalog.ContainsKey(name) ? new LevelAsset { levelAssetReference = new AssetReference(name) } : null;
    }

    public static GameObject GetAssetGameObject(string id, string group)
    {
        return Db.entityPrefabs.Concat(Db.denizenPrefabs).FirstOrDefault(p => p.name == id);
    }

    public static AssetDatabase GetFullCombinedAssetDatabase() { return Db; }

    // The game's content, made once: two levels with the props the plugin copies, and enemy prefabs.
    static AssetDatabase Load()
    {
        var stand = Prop("L_ButtonStand_01", new Material("Metal_Grey"), Vector3.one);
        stand.transform.localRotation = Quaternion.Euler(0f, 30f, 0f);
        Prop("ButtonStand_Base", new Material("Metal_Grey"), Vector3.one).transform.SetParent(stand.transform, false);
        var red = Prop("ButtonStand_Button", new Material("Button_Red") { color = new Color(0.6f, 0f, 0f) }, Vector3.one);
        red.transform.SetParent(stand.transform, false);
        red.transform.localPosition = new Vector3(0f, 0.6f, 0.2f);
        Look(red.AddComponent<CL_Button>());
        Level("Training_Level_01", stand);

        var left = Prop("Prop_Button_Arrow_Left", new Material("Arrow_Off"), Vector3.one);
        var right = Prop("Prop_Button_Arrow_Right", new Material("Arrow_Off"), Vector3.one);
        Look(left.AddComponent<CL_Button>());
        Look(right.AddComponent<CL_Button>());
        Level("M3_Habitation_Pier_03", left, right, Prop("L_Blackboard", new Material("Blackboard"), new Vector3(4f, 2f, 0.5f)));

        var d = new AssetDatabase();
        foreach (var id in new[] { "Denizen_Moth", "Denizen_Bloodbug", "Denizen_Bloodbug_Spitter", "Denizen_Gasbag", "Denizen_Grub_Aunt", "Denizen_HopperRoach" })
        {
            var go = new GameObject(id);
            go.AddComponent<GameEntity>();
            go.SetActive(false);
            (id == "Denizen_Gasbag" || id == "Denizen_Grub_Aunt" ? d.entityPrefabs : d.denizenPrefabs).Add(World.Asset(go));
        }
        d.entityPrefabs.Add(d.denizenPrefabs[0]);
        return d;
    }

    static void Look(CL_Button b)
    {
        b.activeMaterial = new Material("Button_Lit") { color = new Color(1f, 0.3f, 0.3f) };
        b.inactiveMaterial = b.GetComponent<Renderer>().sharedMaterial;
        b.pressSound = new AudioClip { name = "button_press" };
    }

    static GameObject Prop(string meshName, Material mat, Vector3 size)
    {
        var go = new GameObject(meshName);
        go.AddComponent<MeshFilter>().sharedMesh = Cube(meshName, size);
        go.AddComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }

    static void Level(string name, params GameObject[] props)
    {
        var root = new GameObject(name);
        foreach (var p in props) p.transform.SetParent(root.transform, false);
        Addressables.Catalog[name] = World.Asset(root);
    }

    // A blank box mesh of the given size, centred on its origin.
    internal static Mesh Cube(string name, Vector3 size)
    {
        var mesh = new Mesh { name = name };
        mesh.vertices = Enumerable.Range(0, 8).Select(i => Vector3.Scale(size,
            new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f))).ToArray();
        mesh.RecalculateBounds();
        return mesh;
    }
}
