/*
 * Stand-in for the host game's network scene, synced objects, input, projectiles, damage, wards
 * and destructibles (the game and its server are not rebuilt): one local session owns everything.
 * Methods the plug-in patches are kept from inlining.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>Stable string hash that prefab lookups by name use.</summary>
    public static int GetStableHashCode(this string s)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < s.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ s[i];
                if (i + 1 < s.Length) h2 = ((h2 << 5) + h2) ^ s[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var go) ? go : null;
    public void Destroy(GameObject go) => UnityEngine.Object.Destroy(go);
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class ZDO
{
    /// <summary>
    /// Every ZDO starts owned by the one session, so IsOwner stays true unless m_owner is changed;
    /// in the game, ownership passes between peers.
    /// </summary>
    public long m_owner = ZNetView.Session;
    private readonly Dictionary<string, object> values = new Dictionary<string, object>();
    public bool IsOwner() => m_owner == ZNetView.Session;
    public void Set(string name, int value) => values[name] = value;
    public void Set(string name, float value) => values[name] = value;
    public void Set(string name, Vector3 value) => values[name] = value;
    public int GetInt(string name, int fallback = 0) => values.TryGetValue(name, out var v) && v is int i ? i : fallback;
    public float GetFloat(string name, float fallback = 0f) => values.TryGetValue(name, out var v) && v is float f ? f : fallback;
    public Vector3 GetVec3(string name, Vector3 fallback) => values.TryGetValue(name, out var v) && v is Vector3 p ? p : fallback;
    /// <summary>Host side: the int values, as the game's debug view lists them.</summary>
    public override string ToString() => string.Join(" ", values.Where(v => v.Value is int).OrderBy(v => v.Key).Select(v => v.Key + "=" + v.Value));
}

public class ZNetView : MonoBehaviour
{
    /// <summary>The one local session that owns every object here.</summary>
    public const long Session = 1L;
    public bool m_persistent = true, m_distant;
    private ZDO m_zdo;
    private void Awake() { if (ZNetScene.instance) m_zdo = new ZDO(); }
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public ZDO GetZDO() => m_zdo;
    public void Destroy() { m_zdo = null; UnityEngine.Object.Destroy(gameObject); }
}

public static class ZInput
{
    /// <summary>
    /// Each button is fixed to one key here, and any other button name gives KeyCode.None; the game
    /// reads key bindings that the player can change.
    /// </summary>
    private static KeyCode Key(string button)
    {
        switch (button)
        {
            case "Attack": return KeyCode.Mouse0;
            case "Block": return KeyCode.Mouse1;
            case "Jump": return KeyCode.Space;
            case "AutoRun": return KeyCode.Q;
            default: return KeyCode.None;
        }
    }
    public static bool GetButton(string button) => Input.GetKey(Key(button));
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string button) => Input.GetKeyDown(Key(button));
}

public class HitData
{
    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit, m_pickaxe;
        public float GetTotalDamage() => m_blunt + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }
    public DamageTypes m_damage;
    public bool m_ranged;
    public float m_pushForce;
    public Skills.SkillType m_skill;
    public Vector3 m_point, m_dir;
    public short m_toolTier;
    public Collider m_hitCollider;
    private Character m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public interface IDestructible { void Damage(HitData hit); }

/// <summary>Shared body of the stand-in destructibles: health that damage lowers, destroyed at 0.</summary>
public abstract class HealthStandIn : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public void Damage(HitData hit)
    {
        m_health -= hit.GetTotalDamage() + hit.m_damage.m_pickaxe;
        if (m_health <= 0f) UnityEngine.Object.Destroy(gameObject);
    }
}
public class Destructible : HealthStandIn { }
public class MineRock : HealthStandIn { }
public class MineRock5 : HealthStandIn { }
public class WearNTear : HealthStandIn { }

public class PrivateArea : MonoBehaviour
{
    public static readonly List<PrivateArea> m_allAreas = new List<PrivateArea>();
    public float m_radius = 32f;
    public bool m_enabled = true;
    private void Awake() => m_allAreas.Add(this);
    private void OnDestroy() => m_allAreas.Remove(this);

    /// <summary>False when the point, widened by radius, lies inside an enabled ward.</summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        foreach (var area in m_allAreas)
            if (area && area.m_enabled && Vector3.Distance(area.transform.position, point) < area.m_radius + radius) return false;
        return true;
    }
}

public class Projectile : MonoBehaviour
{
    public float m_gravity = 5f, m_ttl = 4f;
    private Character m_owner;
    private Vector3 m_vel;
    private HitData m_damage;
    private bool m_didHit;
    private ZNetView m_nview;

    private void Awake() => m_nview = GetComponent<ZNetView>();

    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        m_owner = owner; m_vel = velocity; m_damage = hitData;
        if (velocity.sqrMagnitude > 0) transform.rotation = Quaternion.LookRotation(velocity);
    }

    /// <summary>Flies under gravity and hits the first collider on its path that is not its owner's.</summary>
    private void FixedUpdate()
    {
        if (m_didHit || m_nview == null || !m_nview.IsValid()) return;
        float dt = Time.fixedDeltaTime;
        m_ttl -= dt;
        if (m_ttl <= 0f) { m_nview.Destroy(); return; }
        m_vel += Vector3.down * m_gravity * dt;
        Vector3 from = transform.position, step = m_vel * dt;
        RaycastHit best = default; bool found = false;
        foreach (var h in Physics.RaycastAll(from, step.normalized, step.magnitude, ~0))
        {
            if (!h.collider || h.collider.isTrigger || (m_owner && h.collider.transform.IsChildOf(m_owner.transform))) continue;
            if (!found || h.distance < best.distance) { best = h; found = true; }
        }
        if (found) { transform.position = best.point; OnHit(best.collider, best.point, false, best.normal); return; }
        transform.position = from + step;
        if (m_vel.sqrMagnitude > 0) transform.rotation = Quaternion.LookRotation(m_vel);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnHit(Collider collider, Vector3 hitPoint, bool water, Vector3 normal)
    {
        if (m_didHit) return;
        m_didHit = true;
        if (m_damage != null && collider)
        {
            m_damage.m_point = hitPoint; m_damage.m_dir = m_vel.normalized; m_damage.m_hitCollider = collider;
            var character = collider.GetComponentInParent<Character>();
            if (character) character.Damage(m_damage);
            else collider.GetComponentInParent<IDestructible>()?.Damage(m_damage);
        }
        m_nview.Destroy();
    }
}
