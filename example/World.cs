/*
 * The loader's and the game's part, and no more: a ground, a camera, the vanilla prefabs that the
 * plug-in clones or looks up by name, the plug-in created by the loader, the game's scene and item
 * database woken as the game wakes them, a local player holding the crossbows and bolt packs, and
 * a target ahead of it.
 */
using System.Linq;
using BepInEx.Bootstrap;
using EvreRia.DualCrossbows;
using UnityEngine;

/// <summary>
/// One World is built per run by Start, which fills every public field; the rest of the program
/// reads the player, target, scene and database through them.
/// </summary>
public sealed class World
{
    public Plugin Plugin;
    public Player Player;
    public Character Target;
    public ZNetScene Scene;
    public ObjectDB Db;

    /// <summary>
    /// Each name becomes an inactive Material item prefab, registered in both the scene and the
    /// database so that lookups by name find it.
    /// </summary>
    static readonly string[] Materials = { "Wood", "Flint", "Bronze", "Iron", "Silver", "BlackMetal", "LeatherScraps", "YggdrasilWood", "Eitr", "Carapace", "BlackCore", "Blackwood", "FlametalNew", "SurtlingCore", "Frostwood", "FreezeGland", "Crystal", "FineWood", "Chitin", "SerpentScale", "Resin", "GreydwarfEye", "Obsidian", "Coal", "Needle", "SulfurStone", "Bilebag" };
    /// <summary>
    /// These are registered in the scene only, as bare objects that carry a ParticleSystem.
    /// </summary>
    static readonly string[] Effects = { "fx_fallenfalkyrie_spin", "fx_turret_fire", "vfx_dragon_ice_hit", "IceShard_01", "IceShard_02", "IceShard_03", "vfx_ImpDeath", "vfx_sledge_hit", "dragon_ice_projectile" };

    /// <summary>Builds the world; the player holds the given weapon id and a stack of each named pack.</summary>
    public static World Start(string weapon = "BR_DualCrossbowsIron", params (string pack, int stack)[] packs)
    {
        EngineLoop.Reset();
        var w = new World();
        // The box is 1 high and centred half a unit down, so its top face is the plane y = 0 that
        // the player and target stand on.
        var ground = new GameObject("terrain") { layer = LayerMask.NameToLayer("terrain") };
        ground.AddComponent<BoxCollider>().size = new Vector3(400, 1, 400);
        ground.transform.position = Vector3.down * .5f;
        // The holder stays inactive, so the templates under it are inactive in the hierarchy and
        // their components never wake or update; only clones do.
        var prefabs = new GameObject("prefabs"); prefabs.SetActive(false);
        GameObject Prefab(string name) { var g = new GameObject(name); g.transform.SetParent(prefabs.transform, false); return g; }
        // An item's drop prefab points at its own template, so clones of its data carry the prefab
        // by name.
        ItemDrop Item(string name, ItemDrop.ItemData.ItemType type) { var d = Prefab(name).AddComponent<ItemDrop>(); d.m_itemData.m_shared.m_name = name; d.m_itemData.m_shared.m_itemType = type; d.m_itemData.m_dropPrefab = d.gameObject; return d; }
        var projectile = Prefab("bolt_bone"); projectile.AddComponent<ZNetView>(); projectile.AddComponent<Projectile>();
        var arbalest = Item("CrossbowArbalest", ItemDrop.ItemData.ItemType.Bow);
        // VisEquipment copies an item's "attach" child onto the hand, so this child is what shows
        // in the hand once the crossbow is equipped.
        new GameObject("attach").transform.SetParent(arbalest.transform, false);
        arbalest.m_itemData.m_shared.m_attack.m_attackProjectile = projectile;
        var boltItem = Item("BoltBone", ItemDrop.ItemData.ItemType.Ammo);
        boltItem.m_itemData.m_shared.m_attack.m_attackProjectile = projectile;
        var knives = Item("KnifeSkollAndHati", ItemDrop.ItemData.ItemType.OneHandedWeapon);
        knives.m_itemData.m_shared.m_animationState = ItemDrop.ItemData.AnimationState.DualKnives;
        // Holds the crossbow, the bolt, the knives, then every material, in that order; the scene
        // and the database both take this list.
        var all = new[] { arbalest, boltItem, knives }.Concat(Materials.Select(m => Item(m, ItemDrop.ItemData.ItemType.Material))).Select(d => d.gameObject).ToList();
        var workbench = Prefab("piece_workbench"); workbench.AddComponent<CraftingStation>().m_name = "$piece_workbench";
        foreach (var fx in Effects) Prefab(fx).AddComponent<ParticleSystem>();
        // The tag lets Camera.main find this camera. It sits 2.2 up and 3 behind the origin,
        // facing +z toward the target.
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.position = new Vector3(0, 2.2f, -3f);

        // The loader adds the plug-in to its manager object, then the game wakes its scene and database.
        w.Plugin = Chainloader.ManagerObject.AddComponent<Plugin>();
        // The scene is created inactive, so its Awake runs only at SetActive, after m_prefabs is
        // filled; Awake indexes the list once. The scene must also exist before any ZNetView
        // wakes, or that view gets no ZDO.
        var sceneObject = new GameObject("_NetScene"); sceneObject.SetActive(false);
        w.Scene = sceneObject.AddComponent<ZNetScene>();
        w.Scene.m_prefabs.AddRange(all.Append(projectile).Append(workbench).Concat(Effects.Select(e => prefabs.transform.Find(e).gameObject)));
        sceneObject.SetActive(true);
        // Same order for the database: Awake sets ObjectDB.instance and hashes m_items, so the
        // list must be complete first.
        var dbObject = new GameObject("_GameMain"); dbObject.SetActive(false);
        w.Db = dbObject.AddComponent<ObjectDB>();
        w.Db.m_items.AddRange(all);
        dbObject.SetActive(true);

        // The body stays inactive until the bones, the VisEquipment and Player are in place, so
        // that Humanoid.Awake finds the VisEquipment when it runs.
        var body = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        body.SetActive(false);
        body.AddComponent<CapsuleCollider>().center = Vector3.up;
        body.AddComponent<Rigidbody>().useGravity = false;
        body.AddComponent<ZNetView>();
        var vis = body.AddComponent<VisEquipment>();
        Transform Bone(string name, Transform parent, Vector3 at) { var t = new GameObject(name).transform; t.SetParent(parent, false); t.localPosition = at; return t; }
        // Right hand in body space: chest (0, 1.4, 0) + arm (.2, 0, 0) + forearm (.2, -.25, 0) +
        // hand (0, -.25, 0) = (.4, .9, 0). The left hand mirrors it at x = -.4.
        var chest = Bone("Spine2", body.transform, new Vector3(0, 1.4f, 0));
        foreach (var side in new[] { "Right", "Left" })
        {
            float x = side == "Right" ? .2f : -.2f;
            var hand = Bone(side + "Hand", Bone(side + "ForeArm", Bone(side + "Arm", chest, new Vector3(x, 0, 0)), new Vector3(x, -.25f, 0)), new Vector3(0, -.25f, 0));
            if (side == "Right") vis.m_rightHand = hand; else vis.m_leftHand = hand;
        }
        w.Player = body.AddComponent<Player>();
        // Player.Update acts only for m_localPlayer, so the field is set before the body becomes
        // active.
        Player.m_localPlayer = w.Player;
        body.SetActive(true);
        // Data needs the weapon and every pack name to be in the database; otherwise GetItemPrefab
        // gives null and the GetComponent call throws.
        var held = Data(w.Db, weapon);
        w.Player.GetInventory().AddItem(held);
        foreach (var (pack, stack) in packs) { var d = Data(w.Db, pack); d.m_stack = stack; w.Player.GetInventory().AddItem(d); }
        // Equipping the same object that went into the inventory keeps the held item and its
        // inventory entry as one instance.
        w.Player.EquipItem(held);

        var target = new GameObject("Greydwarf") { layer = LayerMask.NameToLayer("character") };
        target.SetActive(false);
        target.AddComponent<CapsuleCollider>().center = Vector3.up;
        target.AddComponent<Rigidbody>().useGravity = false;
        target.AddComponent<ZNetView>();
        w.Target = target.AddComponent<Character>();
        // The target keeps Character's defaults (100 health, faction ForestMonsters) and stands 12
        // units along +z, in front of the player.
        target.transform.position = new Vector3(0, 0, 12);
        target.SetActive(true);
        return w;
    }

    static ItemDrop.ItemData Data(ObjectDB db, string name)
    {
        // Clone gives the copy its own custom-data dictionary, so values written on the held item
        // stay off the template.
        var d = db.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
        d.m_dropPrefab = db.GetItemPrefab(name);
        return d;
    }

    /// <summary>Holds the keys for the given number of frames of 0.02 s.</summary>
    public void Frames(int count, params KeyCode[] keys)
    {
        // Keys are set before each step, and each frame advances time by .02 s, so 50 frames last
        // one second.
        for (int i = 0; i < count; i++) { Input.Hold(keys); EngineLoop.Step(.02f); }
    }

    /// <summary>Bolts loaded in the right and left crossbow, as the plug-in stores them on the item.</summary>
    public string Loaded()
    {
        var d = Player.GetCurrentWeapon();
        // A key the item does not have yet reads as "0". The weapon comes from the right hand
        // first, then the left.
        string Of(string key) => d.m_customData.TryGetValue(key, out var v) ? v : "0";
        return Of("br.dc.right") + "/" + Of("br.dc.left");
    }
}
