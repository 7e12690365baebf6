/*
 * Holds the local player's per-frame aiming and movement rules for the crossbow pair, the network
 * encoding of aim, the prefab and recipe registration, and the per-hand ammo bookkeeping for the
 * plugin. RegisterScene clones the scene's arbalest and bone bolt into weapon tiers, bolt packs
 * and projectile prefabs, and fills items. RegisterDb returns at once while items is empty, so it
 * has effect only after a scene pass has built them. Aim flows from CameraAim and ComputeAimTarget
 * through a per-frame cache into SyncAim, which writes integer yaw, pitch and range into a ZDO
 * that RemoteAim turns back into a direction. Ammo counts, reserves and selection live in item
 * custom data and plugin fields that the reload helpers read and write.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EvreRia.DualCrossbows
{
public sealed partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Acts only for the local player holding the pair. The player faces the aim during a barrage,
    /// during wind release, or while Block is held with no reload running and no busy state (native
    /// attack ignored), and never while dodging. During a reload, input and horizontal speed are
    /// damped. During a barrage or wind release, input and horizontal velocity are both zeroed.
    /// </summary>
    private static void PlayerPostUpdate(Player __instance)
    {
        if (!Instance || __instance != Player.m_localPlayer || !IsPair(Held(__instance))) return;
        if ((Instance.barrageRemaining > 0 || Time.time < Instance.windReleaseUntil ||
             (!Busy(__instance, true) && ZInput.GetButton("Block") && Instance.reloadHand < 0)) &&
             !Instance.dodging) FaceAim(__instance);
        if (Instance.reloadHand >= 0 && !Instance.dodging)
        {
            // Scales the input direction rather than replacing it, so a full-length input of 1
            // becomes 0.48 and steering still works.
            if (Get(__instance, "m_moveDir") is Vector3 moving) Set(__instance, "m_moveDir", moving * 0.48f);
            var body = __instance.GetComponent<Rigidbody>();
            if (body)
            {
                var velocity = body.velocity;
                // Only the horizontal part is clamped, so falling is untouched: a velocity of (3,
                // -5, 4) has horizontal length 5 and becomes (1.26, -5, 1.68).
                var flat = Vector3.ClampMagnitude(new Vector3(velocity.x, 0, velocity.z), 2.1f);
                body.velocity = new Vector3(flat.x, velocity.y, flat.z);
            }
        }
        // Dodging clears the input only; horizontal velocity is zeroed just for a barrage or wind
        // release.
        if (Instance.barrageRemaining > 0 || Instance.dodging || Time.time < Instance.windReleaseUntil)
        {
            Set(__instance, "m_moveDir", Vector3.zero);
            Call(__instance, "SetMoveDir", Vector3.zero);
            if (Instance.barrageRemaining > 0 || Time.time < Instance.windReleaseUntil)
            {
                var body = __instance.GetComponent<Rigidbody>();
                if (body) { var velocity = body.velocity; body.velocity = new Vector3(0, velocity.y, 0); }
            }
        }
    }
    /// <summary>
    /// The frame stamp in faced limits this to one rotation per frame, however many callers ask.
    /// The camera direction is flattened to the ground plane so the body turns only around the
    /// vertical axis.
    /// </summary>
    private static void FaceAim(Player p)
    {
        if (faced == Time.frameCount) return;
        faced = Time.frameCount;
        var aim = Vector3.ProjectOnPlane(CameraAim(p), Vector3.up);
        // Looking almost straight up or down leaves a near-zero flat vector, and the current
        // facing is kept instead of calling LookRotation on it.
        if (aim.sqrMagnitude < .001f) return;
        var rotation = Quaternion.LookRotation(aim);
        var body = p.GetComponent<Rigidbody>();
        if (body) body.rotation = rotation; else p.transform.rotation = rotation;
    }
    /// <summary>
    /// Returns the direction of the ray through the screen centre, or Look(p) when no main camera
    /// exists.
    /// </summary>
    private static Vector3 CameraAim(Player p)
    {
        var camera = Camera.main;
        if (!camera) return Look(p);
        return camera.ViewportPointToRay(new Vector3(.5f, .5f, 0)).direction.normalized;
    }
    /// <summary>
    /// Chest-height origin 1.35 units above the player's position; aim vectors and the
    /// forward-distance test are measured from here.
    /// </summary>
    private static Vector3 AimAnchor(Player p) => p.transform.position + Vector3.up * 1.35f;
    /// <summary>
    /// Caches one result per frame and player, so repeated calls in the same frame return the point
    /// computed first.
    /// </summary>
    private static Vector3 AimTarget(Player p)
    {
        if (aimCacheFrame == Time.frameCount && aimCachePlayer == p) return aimCachePoint;
        aimCacheFrame = Time.frameCount; aimCachePlayer = p; return aimCachePoint = ComputeAimTarget(p);
    }
    /// <summary>
    /// Casts the screen-centre ray up to 80 units and takes the nearest acceptable hit, or the
    /// point 80 units along the ray when nothing qualifies. Without a camera it returns a point 80
    /// units along Look from the anchor.
    /// </summary>
    private static Vector3 ComputeAimTarget(Player p)
    {
        var camera = Camera.main;
        var origin = AimAnchor(p);
        if (!camera) return origin + Look(p) * 80;
        var ray = camera.ViewportPointToRay(new Vector3(.5f, .5f, 0));
        var best = ray.GetPoint(80);
        // RaycastAll returns hits in no set order, so they are sorted by distance before the first
        // acceptable one is taken.
        foreach (var hit in Physics.RaycastAll(ray, 80, SolidMask(), QueryTriggerInteraction.Ignore).OrderBy(x => x.distance))
        {
            if (Self(p, hit.collider)) continue;
            // The dot product is the distance of the hit along the ray, measured from the anchor.
            // Hits behind the anchor or less than 2 units ahead of it are skipped, so geometry
            // between the camera and the player does not become the target.
            if (Vector3.Dot(hit.point - origin, ray.direction) < 2) continue;
            best = hit.point; break;
        }
        return best;
    }
    /// <summary>
    /// Encodes the anchor-to-target direction as whole degrees: yaw is atan2(x, z), so +z is 0, and
    /// pitch is the arcsine of y. Range is clamped to 1–100 and stored in tenths. A direction of
    /// (0.707, 0, 0.707) gives yaw 45 and pitch 0, and a range of 35.27 is stored as 353. If the
    /// target lies within 0.1 of the anchor, the camera direction is used instead.
    /// </summary>
    private static void SyncAim(Player p, ZDO z)
    {
        var aim = AimTarget(p) - AimAnchor(p);
        var dir = aim.sqrMagnitude > .01f ? aim.normalized : CameraAim(p);
        z.Set(ZYaw, Mathf.RoundToInt(Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg));
        z.Set(ZPitch, Mathf.RoundToInt(Mathf.Asin(Mathf.Clamp(dir.y, -1, 1)) * Mathf.Rad2Deg));
        z.Set(ZAimRange, Mathf.RoundToInt(Mathf.Clamp(aim.magnitude, 1, 100) * 10));
    }
    /// <summary>
    /// Rebuilds a unit vector from the stored degrees. Pitch is negated because a positive Euler X
    /// tilts forward downward, and yaw falls back to the player's own heading when no value is
    /// stored. Yaw 45 and pitch 0 give (0.707, 0, 0.707).
    /// </summary>
    private static Vector3 RemoteAim(Player p, ZDO z) => Quaternion.Euler(-z.GetInt(ZPitch), z.GetInt(ZYaw, Mathf.RoundToInt(p.transform.eulerAngles.y)), 0) * Vector3.forward;

    /// <summary>
    /// Harmony prefix: while the pair is held, the patched method returns false without running;
    /// for everything else the original runs.
    /// </summary>
    private static bool BlockNativeAttack(Humanoid __instance, ref bool __result)
    {
        if (__instance is Player p && IsPair(Held(p))) { __result = false; return false; }
        return true;
    }
    /// <summary>
    /// For the local player holding the pair, both hand visuals are set to the held item's drop
    /// prefab name, so the same model shows in each hand.
    /// </summary>
    private static void VisualEquipment(Humanoid __instance)
    {
        if (!Instance || !Instance.operational || !(__instance is Player p) || p != Player.m_localPlayer || !IsPair(Held(p))) return;
        var visual = Get(p, "m_visEquipment") as VisEquipment;
        if (!visual) return;
        var id = Held(p).m_dropPrefab.name;
        SetVisual(visual, "SetRightItem", id);
        SetVisual(visual, "SetLeftItem", id);
    }
    /// <summary>
    /// Invokes the first overload of the named method whose first parameter is a string or int and
    /// whose other parameters, at most two, are ints. The id, or Hash(id) for an int parameter, is
    /// passed, with 1 for parameters whose name contains "quality" and 0 for the rest. If no
    /// overload fits, nothing is called.
    /// </summary>
    private static void SetVisual(VisEquipment v, string method, string id)
    {
        foreach (var m in typeof(VisEquipment).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(x => x.Name == method))
        {
            var p = m.GetParameters();
            if (p.Length < 1 || p.Length > 3 || (p[0].ParameterType != typeof(string) && p[0].ParameterType != typeof(int)) ||
                p.Skip(1).Any(x => x.ParameterType != typeof(int))) continue;
            var args = new object[p.Length]; args[0] = p[0].ParameterType == typeof(string) ? id : (object)Hash(id);
            for (var i = 1; i < args.Length; i++) args[i] = p[i].Name != null && p[i].Name.ToLowerInvariant().Contains("quality") ? 1 : 0;
            m.Invoke(v, args); return;
        }
    }

    /// <summary>
    /// Items and projectiles are built once, but the registration into the scene's prefab list and
    /// hash map repeats on every call. Any exception is logged and sets operational to false, which
    /// stops later scene and visual work.
    /// </summary>
    private void RegisterScene(ZNetScene scene)
    {
        if (!scene || !operational) return;
        try
        {
            if (!(Get(scene, "m_prefabs") is List<GameObject> list) || !(Get(scene, "m_namedPrefabs") is Dictionary<int, GameObject> named)) return;
            var proto = list.FirstOrDefault(g => g && g.name == "CrossbowArbalest");
            var boltProto = list.FirstOrDefault(g => g && g.name == "BoltBone");
            if (!proto || !boltProto) return;
            bolt = boltProto;
            // The root is inactive and survives scene loads, so clones parented under it stay out
            // of the live world even though each is SetActive(true).
            if (!root) { root = new GameObject("BR DC templates"); root.SetActive(false); DontDestroyOnLoad(root); }
            if (items.Count == 0)
            {
                var native = list.FirstOrDefault(g => g && g.name == "KnifeSkollAndHati");
                if (native && native.GetComponent<ItemDrop>())
                {
                    var nativeShared = native.GetComponent<ItemDrop>().m_itemData.m_shared;
                    nativeDualState = Get(nativeShared, "m_animationState");
                    nativeDualType = Get(nativeShared, "m_itemType");
                }
                // Dual-wield animation fields are copied into the weapons only when both values
                // were found; otherwise the weapons keep the arbalest's.
                nativeDualReady = nativeDualState != null && nativeDualType != null;
                Logger.LogInfo("[BR DC] Native Skoll/Hati animation state: " + (nativeDualReady ? nativeDualState.ToString() : "missing; procedural guard fallback"));
                // Tier index i selects the names, stats and assets of each weapon; an extra Weapon
                // item is then built with tier 1 stats and kept in weapon.
                for (var i = 0; i < WeaponIds.Length; i++)
                    MakeWeapon(proto, WeaponIds[i], i);
                weapon = MakeWeapon(proto, Weapon, 1);
                for (var i = 0; i < PackIds.Length; i++)
                {
                    // Packs are plain materials with an empty ammo type, stacks of 100 and a
                    // weight of 0.05, with damage taken from Payload for their ammo index.
                    var pack = CloneItem(boltProto, PackIds[i], "Bolts • " + AmmoNames[i], EffectNames[i] + "  One item per shot. ~ cycles ammo. Q reloads.");
                    var shared = pack.GetComponent<ItemDrop>().m_itemData.m_shared;
                    // Parsed against the field's runtime enum type, so no enum type is named
                    // directly.
                    Set(shared, "m_itemType", Enum.Parse(shared.m_itemType.GetType(), "Material"));
                    Set(shared, "m_ammoType", "");
                    Set(shared, "m_maxStackSize", 100);
                    Set(shared, "m_weight", .05f);
                    Set(shared, "m_damages", Payload(i));
                    Set(shared, "m_damagesPerLevel", new HitData.DamageTypes());
                    Arsenal.Replace(pack, AmmoAssets[i], false);
                    items.Add(pack.name, pack);
                }
                // If Pack names no created item, the lookup throws and the catch below sets
                // operational to false.
                pack = items[Pack];
            }
            foreach (var g in items.Values) Register(list, named, g);
            // The projectile comes from the bone bolt's attack; when that has none, it comes from
            // the arbalest's attack.
            var boltTemplate = Get(Get(boltProto.GetComponent<ItemDrop>().m_itemData.m_shared, "m_attack"), "m_attackProjectile") as GameObject;
            if (!boltTemplate) boltTemplate = Get(Get(proto.GetComponent<ItemDrop>().m_itemData.m_shared, "m_attack"), "m_attackProjectile") as GameObject;
            // A template lacking Projectile or ZNetView yields no network bolts, and then the
            // READY log never fires.
            if (boltTemplate && boltTemplate.GetComponent<Projectile>() && boltTemplate.GetComponent<ZNetView>())
            {
                for (var i = 0; i < projectiles.Length; i++)
                {
                    // Only empty slots are instantiated, so later calls re-register the existing
                    // bolts instead of cloning new ones.
                    if (!projectiles[i])
                    {
                        var g = Instantiate(boltTemplate, root.transform, false);
                        g.name = "BR_DC_Bolt_" + AmmoAssets[i]; g.SetActive(true);
                        // Visual extras are skipped in batch mode. Custom bolt meshes apply from
                        // index 4, and index 2 copies the Moder visual.
                        if (!Application.isBatchMode)
                        {
                            if (i >= 4) Arsenal.Bolt(g, AmmoAssets[i]);
                            AddBoltTrail(g, i);
                            if (i == 2) CopyModerVisual(g);
                        }
                        projectiles[i] = g;
                    }
                    Register(list, named, projectiles[i]);
                }
            }
            if (boltTemplate) RegisterSpecialFx(boltTemplate, list, named);
            if (!reported && projectiles.All(g => g))
            {
                reported = true;
                Logger.LogInfo("[BR DC] READY / " + items.Count + " items / 10 network bolt types / Relics");
            }
        }
        catch (Exception e) { Logger.LogError("[BR DC] Prefab registration: " + e); operational = false; }
    }

    /// <summary>
    /// Block power is 10 + 6·tier and deflection force is 12 + 4·tier, so tier 3 gives 28 and 24.
    /// Pierce comes from TierPierce, and tiers 5 and up describe 15 bolts per hand instead of 10.
    /// </summary>
    private GameObject MakeWeapon(GameObject proto, string id, int tier)
    {
        var item = CloneItem(proto, id, "Mythic Crossbows • " + TierNames[tier], (tier >= 5 ? "2 × 15" : "2 × 10") + " bolts. Hold RMB to aim, then LMB to fire. RMB + Space to evade. Add S for a retreat volley. Hold MMB for Gale. Q reloads. ~ cycles ammo.");
        var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
        if (nativeDualReady) { Set(shared, "m_animationState", nativeDualState); Set(shared, "m_itemType", nativeDualType); }
        Set(shared, "m_ammoType", "br_dc_internal"); Set(shared, "m_maxStackSize", 1);
        Set(shared, "m_blockPower", 10f + 6f * tier); Set(shared, "m_deflectionForce", 12f + 4f * tier); Set(shared, "m_timedBlockBonus", 1.5f);
        Set(shared, "m_damages", new HitData.DamageTypes { m_pierce = TierPierce[tier] });
        Set(shared, "m_damagesPerLevel", new HitData.DamageTypes());
        var attack = Get(shared, "m_attack");
        if (attack != null)
        {
            // The attack field is replaced by the MemberClone result before the reload and
            // bow-draw flags are turned off on it.
            var clone = MemberClone.Invoke(attack, null); Set(shared, "m_attack", clone);
            Set(clone, "m_requiresReload", false); Set(clone, "m_bowDraw", false);
        }
        Arsenal.Replace(item, TierAssets[tier], true);
        items.Add(id, item);
        return item;
    }

    /// <summary>
    /// Instantiates under the inactive root and renames the clone to the bare id, which would
    /// otherwise carry a "(Clone)" suffix. The shared data is replaced by a MemberClone result
    /// before the name and description are set, and the drop prefab points at the clone itself.
    /// </summary>
    private GameObject CloneItem(GameObject source, string id, string name, string desc)
    {
        var item = Instantiate(source, root.transform, false);
        item.name = id;
        item.SetActive(true);
        var data = item.GetComponent<ItemDrop>().m_itemData;
        Set(data, "m_shared", MemberClone.Invoke(data.m_shared, null));
        data.m_shared.m_name = name;
        data.m_shared.m_description = desc;
        data.m_dropPrefab = item;
        return item;
    }

    /// <summary>
    /// Keyed by Hash of the name. Registering the same object again is harmless, and a destroyed
    /// old entry is overwritten, but a different live object under that hash throws.
    /// </summary>
    private static void Register(List<GameObject> list, IDictionary<int, GameObject> map, GameObject g)
    {
        var hash = Hash(g.name);
        if (map.TryGetValue(hash, out var old) && old && old != g) throw new InvalidOperationException("Prefab collision " + g.name);
        map[hash] = g;
        if (!list.Contains(g)) list.Add(g);
    }

    /// <summary>
    /// Registers the items, then adds tier and ammo recipes at the workbench. Afterwards it binds
    /// every "Recipe_BR_" recipe whose id (for example "Recipe_BR_X" gives "BR_X") is a weapon or
    /// pack id, and it logs only when that count changes.
    /// </summary>
    private void RegisterDb(ObjectDB db)
    {
        if (!db || items.Count == 0) return;
        try
        {
            if (!(Get(db, "m_items") is List<GameObject> list) || !(Get(db, "m_itemByHash") is Dictionary<int, GameObject> byHash)) return;
            foreach (var item in items.Values) Register(list, byHash, item);
            if (!(Get(db, "m_recipes") is List<Recipe> recipes)) return;
            var workbench = ZNetScene.instance ? ZNetScene.instance.GetPrefab("piece_workbench") : null;
            var station = workbench ? workbench.GetComponent<CraftingStation>() : null;
            if (!station) return;
            // The first five tiers share Wood, a metal and LeatherScraps; tier 2, for instance,
            // costs Wood 10, Iron 12 and LeatherScraps 4.
            var metals = new[] { "Flint", "Bronze", "Iron", "Silver", "BlackMetal" };
            var costs = new[] { 8, 10, 12, 12, 15 };
            for (var i = 0; i < metals.Length; i++) RecipeFor(list, recipes, items[WeaponIds[i]], station, new[] { "Wood", metals[i], "LeatherScraps" }, new[] { 10, costs[i], 4 });
            RecipeFor(list, recipes, items[WeaponIds[5]], station, new[] { "YggdrasilWood", "Eitr", "Carapace", "BlackCore" }, new[] { 16, 12, 10, 2 });
            RecipeFor(list, recipes, items[WeaponIds[6]], station, new[] { "Blackwood", "FlametalNew", "BlackMetal", "SurtlingCore" }, new[] { 18, 16, 8, 4 });
            RecipeFor(list, recipes, items[WeaponIds[7]], station, new[] { "Frostwood", "FreezeGland", "Crystal", "FlametalNew" }, new[] { 16, 8, 10, 10 });
            RecipeFor(list, recipes, items[WeaponIds[8]], station, new[] { "FineWood", "Chitin", "SerpentScale", "Silver" }, new[] { 14, 20, 10, 6 });
            RegisterAmmoRecipeTemplates(list, recipes, station);
            var attached = 0;
            foreach (var recipe in recipes)
            {
                if (!recipe || !recipe.name.StartsWith("Recipe_BR_", StringComparison.Ordinal)) continue;
                var id = recipe.name.Substring(7);
                if (!WeaponIds.Contains(id) && !PackIds.Contains(id)) continue;
                BindWorkshop(recipe, station);
                attached++;
            }
            if (attached != lastAttached) { lastAttached = attached; Logger.LogInfo("[BR DC] Workbench " + attached + "/19"); }
        }
        catch (Exception e) { Logger.LogError("[BR DC] DB registration: " + e); }
    }

    /// <summary>
    /// The workbench is set as both the crafting and repair station at level 1, and the recipe is
    /// enabled.
    /// </summary>
    private static void BindWorkshop(Recipe rec, CraftingStation station)
    {
        Set(rec, "m_craftingStation", station);
        Set(rec, "m_repairStation", station);
        Set(rec, "m_minStationLevel", 1);
        Set(rec, "m_enabled", true);
    }

    /// <summary>
    /// Recipes already present by name are left alone. A pack whose material list has any missing
    /// entry gets no recipe, and packs from index 4 yield 30 per craft.
    /// </summary>
    private void RegisterAmmoRecipeTemplates(List<GameObject> list, List<Recipe> recipes, CraftingStation station)
    {
        for (var ammo = 0; ammo < PackIds.Length; ammo++)
        {
            var item = items[PackIds[ammo]];
            var name = "Recipe_" + item.name;
            if (recipes.Any(r => r && r.name == name)) continue;
            var reqs = new List<Piece.Requirement>();
            var complete = true;
            for (var i = 0; i < AmmoRecipeMaterials[ammo].Length; i++)
            {
                var mat = MaterialFor(list, AmmoRecipeMaterials[ammo][i]);
                if (!mat || !mat.GetComponent<ItemDrop>()) { complete = false; break; }
                var req = new Piece.Requirement(); Set(req, "m_resItem", mat.GetComponent<ItemDrop>());
                Set(req, "m_amount", AmmoRecipeCounts[ammo][i]); Set(req, "m_amountPerLevel", 0); reqs.Add(req);
            }
            if (!complete) continue;
            var rec = ScriptableObject.CreateInstance<Recipe>(); rec.name = name;
            Set(rec, "m_item", item.GetComponent<ItemDrop>()); Set(rec, "m_amount", ammo >= 4 ? 30 : AmmoCraftAmount);
            BindWorkshop(rec, station); Set(rec, "m_resources", reqs.ToArray()); recipes.Add(rec);
        }
    }

    /// <summary>
    /// Looks up the exact name first; only Frostwood, Blackwood and SulfurStone have substitutes
    /// (Silver, Ashwood, Coal), and any other missing name gives null.
    /// </summary>
    private static GameObject MaterialFor(List<GameObject> list, string key)
    {
        var exact = list.FirstOrDefault(x => x && x.name == key);
        if (exact) return exact;
        var fallback = key == "Frostwood" ? "Silver" : key == "Blackwood" ? "Ashwood" : key == "SulfurStone" ? "Coal" : null;
        return fallback != null ? list.FirstOrDefault(x => x && x.name == fallback) : null;
    }

    /// <summary>
    /// The whole recipe is dropped if any material is missing, and a recipe already present by name
    /// is not added again; one item is crafted per recipe.
    /// </summary>
    private static void RecipeFor(List<GameObject> list, List<Recipe> recipes, GameObject item, CraftingStation station, string[] names, int[] counts)
    {
        var name = "Recipe_" + item.name;
        if (recipes.Any(r => r && r.name == name)) return;
        var reqs = new List<Piece.Requirement>();
        for (var i = 0; i < names.Length; i++)
        {
            var mat = MaterialFor(list, names[i]);
            if (!mat || !mat.GetComponent<ItemDrop>()) return;
            var req = new Piece.Requirement(); Set(req, "m_resItem", mat.GetComponent<ItemDrop>());
            Set(req, "m_amount", counts[i]); Set(req, "m_amountPerLevel", 0); reqs.Add(req);
        }
        var rec = ScriptableObject.CreateInstance<Recipe>(); rec.name = name;
        Set(rec, "m_item", item.GetComponent<ItemDrop>()); Set(rec, "m_amount", 1);
        Set(rec, "m_enabled", true); Set(rec, "m_resources", reqs.ToArray());
        BindWorkshop(rec, station);
        recipes.Add(rec);
    }

    /// <summary>
    /// A missing or unparsable value counts as 0, and stored values are clamped to Capacity, so
    /// "25" with a capacity of 15 reads as 15.
    /// </summary>
    private static int Count(ItemDrop.ItemData d, int hand)
    {
        if (d == null || !d.m_customData.TryGetValue(AmmoKeys[hand], out var s) || !int.TryParse(s, out var n)) return 0;
        return Mathf.Clamp(n, 0, Capacity(d));
    }
    /// <summary>
    /// Stored as a clamped string in the weapon's custom data. The inventory's Changed is then
    /// invoked.
    /// </summary>
    private static void Store(Player p, ItemDrop.ItemData d, int hand, int amount)
    {
        d.m_customData[AmmoKeys[hand]] = Mathf.Clamp(amount, 0, Capacity(d)).ToString();
        Call(p.GetInventory(), "Changed");
    }
    /// <summary>
    /// Returns the first non-empty inventory stack whose drop prefab has the pack id for that ammo
    /// type.
    /// </summary>
    private ItemDrop.ItemData FindPack(Player p, int type)
        => p.GetInventory().GetAllItems().FirstOrDefault(d => d.m_dropPrefab && d.m_dropPrefab.name == PackIds[type] && d.m_stack > 0);
    private ItemDrop.ItemData FindPack(Player p) => FindPack(p, selectedAmmo);
    private static string ReserveKey(int type) => "br.dc.reserve." + type;
    /// <summary>
    /// Reserves are kept per ammo type on the weapon item and clamped to 0–40; a missing or bad
    /// value reads as 0.
    /// </summary>
    private static int Reserve(ItemDrop.ItemData d, int type)
        => d.m_customData.TryGetValue(ReserveKey(type), out var s) && int.TryParse(s, out var n) ? Mathf.Clamp(n, 0, 40) : 0;
    private static void SetReserve(ItemDrop.ItemData d, int type, int n)
        => d.m_customData[ReserveKey(type)] = Mathf.Clamp(n, 0, 40).ToString();
    /// <summary>
    /// A hand needs a reload when it is not full or when the loaded element differs from the
    /// selected ammo.
    /// </summary>
    private bool NeedsReload(ItemDrop.ItemData d, int hand) => Count(d, hand) < Capacity(d) || Element(d, hand) != selectedAmmo;
    private bool CanReload(Player p, ItemDrop.ItemData d, int hand) => NeedsReload(d, hand) && (Reserve(d, selectedAmmo) > 0 || FindPack(p) != null);
    /// <summary>
    /// Pose 2 + hand (2 for hand 0, 3 for hand 1) is written to the ZDO. The reload counter is
    /// incremented rather than set, so each reload changes the synced value.
    /// </summary>
    private void StartReload(Player p, ZDO z, int hand)
    {
        reloadHand = hand; reloadAmmo = selectedAmmo; reloadStarted = Time.time; reloadEnd = Time.time + ReloadSeconds; z.Set(ZPose, 2 + hand); z.Set(ZReload, z.GetInt(ZReload) + 1);
        PlaySound(p.transform.position + Vector3.up, 8);
    }
    /// <summary>
    /// While Q is down, pressed or released and the pair is held, the AutoRun query returns false;
    /// every other button query runs normally.
    /// </summary>
    private static bool AutoRunPrefix(string __0, ref bool __result)
    {
        if (__0 == "AutoRun" && Instance && Instance.operational && !Application.isBatchMode && (Input.GetKey(KeyCode.Q) || Input.GetKeyDown(KeyCode.Q) || Input.GetKeyUp(KeyCode.Q)) && IsPair(Held(Player.m_localPlayer))) { __result = false; return false; }
        return true;
    }
    /// <summary>
    /// The backquote key advances the selected ammo and wraps to 0 after the last type. The return
    /// value is true only on the frame Q is pressed.
    /// </summary>
    private bool UpdateQ(bool allowed)
    {
        if (!allowed) return false;
        if (Input.GetKeyDown(KeyCode.BackQuote)) { selectedAmmo = (selectedAmmo + 1) % AmmoAssets.Length; Notice("Ammo • " + AmmoNames[selectedAmmo]); }
        return Input.GetKeyDown(KeyCode.Q);
    }
    /// <summary>
    /// Returns true when TakeInput gives false or any listed state reports true. InAttack is
    /// skipped when ignoreNativeAttack is set, and results that are not bool are ignored.
    /// </summary>
    private static bool Busy(Player p, bool ignoreNativeAttack = false)
    {
        var take = Call(p, "TakeInput"); if (take is bool b && !b) return true;
        foreach (var name in new[] { "IsDead", "InDodge", "IsTeleporting", "IsSwimming", "IsStaggering", "InAttack", "IsSitting" })
            if (!(ignoreNativeAttack && name == "InAttack") && Call(p, name) is bool x && x) return true;
        return false;
    }
    /// <summary>
    /// The expiry uses unscaled time, so the two-second notice is not stretched or cut by the
    /// game's time scale.
    /// </summary>
    private void Notice(string s) { status = s; statusUntil = Time.unscaledTime + 2; }
}
}
