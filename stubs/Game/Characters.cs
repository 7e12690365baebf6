/*
 * Stand-in for the host game's characters (the game is not rebuilt here): health and damage
 * through RPC_Damage, look and move direction, movement in FixedUpdate, stamina, PVP, taming and
 * factions, the inventory and held items, the visible equipment, the native attack and dodge, and
 * the local player's input in Player.Update. Methods the plug-in patches are kept from inlining.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters }
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 100f, m_runSpeed = 7f;
    public bool m_pvp, m_tamed, m_teleporting, m_swimming, m_staggering, m_sitting;
    public Vector3 m_moveDir, m_lookDir = Vector3.forward;
    protected Vector3 m_dodgeDir;
    protected Rigidbody m_body;
    protected ZNetView m_nview;

    protected virtual void Awake() { m_body = GetComponent<Rigidbody>(); m_nview = GetComponent<ZNetView>(); }

    /// <summary>Moves toward the wanted direction at 30 m/s², keeping vertical speed; a dodge moves at 9 m/s.</summary>
    protected virtual void FixedUpdate()
    {
        if (!m_body || IsDead()) return;
        var want = InDodge() ? m_dodgeDir.normalized * 9f : Vector3.ClampMagnitude(m_moveDir, 1) * m_runSpeed;
        var flat = Vector3.MoveTowards(new Vector3(m_body.velocity.x, 0, m_body.velocity.z), new Vector3(want.x, 0, want.z), 30f * Time.fixedDeltaTime);
        m_body.velocity = new Vector3(flat.x, m_body.velocity.y, flat.z);
    }

    public void Damage(HitData hit) { if (m_nview && m_nview.IsValid()) RPC_Damage(0L, hit); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        m_health -= hit.GetTotalDamage();
        if (m_body && hit.m_dir.sqrMagnitude > 0) m_body.velocity += hit.m_dir.normalized * hit.m_pushForce * .1f;
    }

    public bool IsDead() => m_health <= 0f;
    public virtual bool InDodge() => false;
    public bool IsPVPEnabled() => m_pvp;
    public bool IsTamed() => m_tamed;
    public bool IsTeleporting() => m_teleporting;
    public bool IsSwimming() => m_swimming;
    public bool IsStaggering() => m_staggering;
    public bool IsSitting() => m_sitting;
    public Vector3 GetLookDir() => m_lookDir;
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
}

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem, m_leftItem;
    protected VisEquipment m_visEquipment;
    protected readonly Inventory m_inventory = new Inventory();
    private float m_attackUntil;

    protected override void Awake() { base.Awake(); m_visEquipment = GetComponent<VisEquipment>(); }

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem ?? m_leftItem;
    public bool InAttack() => Time.time < m_attackUntil;

    /// <summary>A weapon goes to the right hand, and the visible equipment follows.</summary>
    public void EquipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item; item.m_equipped = true;
        if (m_visEquipment) SetupVisEquipment(m_visEquipment, false);
    }

    /// <summary>An attack takes the weapon for .6 s and cannot start while another runs.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (InAttack() || GetCurrentWeapon() == null) return false;
        m_attackUntil = Time.time + .6f;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        visEq.SetRightItem(m_rightItem?.m_dropPrefab ? m_rightItem.m_dropPrefab.name : "");
        visEq.SetLeftItem(m_leftItem?.m_dropPrefab ? m_leftItem.m_dropPrefab.name : "", 0);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_stamina = 100f, m_maxStamina = 100f, m_noiseRange;
    public bool m_autoRun;
    private float m_dodgeUntil;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake() { base.Awake(); m_faction = Faction.Players; }

    private void OnDestroy() { if (m_localPlayer == this) m_localPlayer = null; }

    /// <summary>No menu or chat is open in the stand-in, so the local player always takes input.</summary>
    public bool TakeInput() => true;
    public override bool InDodge() => Time.time < m_dodgeUntil;
    public bool HaveStamina(float amount) => m_stamina >= amount;
    public void UseStamina(float amount) => m_stamina = Mathf.Max(0, m_stamina - amount);
    public void AddNoise(float range) => m_noiseRange = Mathf.Max(m_noiseRange, range);

    /// <summary>
    /// The local player's input: W/S/A/D move relative to the look, AutoRun toggles running
    /// forward, Block with Jump dodges, and Attack starts the native attack. Stamina comes back
    /// at 6 per second.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (this != m_localPlayer || IsDead() || !TakeInput()) return;
        m_stamina = Mathf.Min(m_maxStamina, m_stamina + 6f * Time.deltaTime);
        var flat = Vector3.ProjectOnPlane(m_lookDir, Vector3.up).normalized;
        var side = Vector3.Cross(Vector3.up, flat);
        m_moveDir = flat * ((Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0)) + side * ((Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0));
        if (ZInput.GetButtonDown("AutoRun")) m_autoRun = !m_autoRun;
        if (m_autoRun && m_moveDir.sqrMagnitude < .01f) m_moveDir = flat;
        if (ZInput.GetButton("Block") && ZInput.GetButtonDown("Jump")) Dodge(m_moveDir.sqrMagnitude > .01f ? m_moveDir : flat);
        PlayerAttackInput(Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void PlayerAttackInput(float dt) { if (ZInput.GetButton("Attack")) StartAttack(null, false); }

    /// <summary>A dodge costs 10 stamina and lasts .7 s.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Dodge(Vector3 dodgeDir)
    {
        if (InDodge() || !HaveStamina(10f)) return;
        UseStamina(10f);
        m_dodgeDir = dodgeDir; m_dodgeUntil = Time.time + .7f;
    }
}

public class BaseAI : MonoBehaviour
{
    /// <summary>Different factions are enemies, except a tamed creature and a player.</summary>
    public static bool IsEnemy(Character a, Character b)
    {
        if (a.m_faction == b.m_faction) return false;
        return !((a is Player && b.IsTamed()) || (b is Player && a.IsTamed()));
    }
}

public class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand, m_leftHand;
    public GameObject m_rightItemInstance, m_leftItemInstance;
    private string m_rightItem = "", m_leftItem = "";

    public void SetRightItem(string name) { if (name != m_rightItem) { m_rightItem = name; m_rightItemInstance = AttachItem(m_rightHand, name, m_rightItemInstance); } }
    public void SetLeftItem(string name, int variant) { if (name != m_leftItem) { m_leftItem = name; m_leftItemInstance = AttachItem(m_leftHand, name, m_leftItemInstance); } }

    /// <summary>Copies the item prefab's "attach" child onto the hand joint.</summary>
    private static GameObject AttachItem(Transform joint, string name, GameObject old)
    {
        if (old) Destroy(old);
        var prefab = ObjectDB.instance && name != "" ? ObjectDB.instance.GetItemPrefab(name) : null;
        var attach = prefab ? prefab.transform.Find("attach") : null;
        return attach && joint ? Instantiate(attach.gameObject, joint, false) : null;
    }
}
