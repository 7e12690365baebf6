/*
 * Xunit tests drive a simulated game World frame by frame with held keys, then check pack stacks
 * in the inventory, the loaded-bolt text, drawn GUI text, target and rock health, and Harmony
 * patch owners. The helpers build a world holding iron dual crossbows plus packs, sum pack counts,
 * place components in the scene, and run a cycle-reload-fire sequence. The tests read shared
 * static state such as GUI.Drawn and Plugin.WindFlight.Live, and the assembly attribute turns off
 * parallel test runs.
 */
using System.Linq;
using EvreRia.DualCrossbows;
using HarmonyLib;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class JobTests
{
    const KeyCode RMB = KeyCode.Mouse1, LMB = KeyCode.Mouse0, MMB = KeyCode.Mouse2;
    /// <summary>
    /// Defaults to 40 plain magazines. After the Q press, 180 frames let both hands reload, since
    /// each hand takes about 90 frames (see QReloadsBothHandsInTurnFromPacks).
    /// </summary>
    static World Loaded(params (string, int)[] packs)
    {
        var w = World.Start("BR_DualCrossbowsIron", packs.Length > 0 ? packs : new[] { ("BR_CrossbowMagazine", 40) });
        w.Frames(5); w.Frames(1, KeyCode.Q); w.Frames(180);
        return w;
    }
    /// <summary>
    /// Sums m_stack over every item whose drop prefab name matches, giving 0 when none is carried.
    /// </summary>
    static int Stack(World w, string pack) => w.Player.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == pack).Sum(i => i.m_stack);

    [Fact]
    public void SceneAndDatabaseRegisterWeaponsPacksAndWorkbenchRecipes()
    {
        var w = World.Start();
        Assert.NotNull(w.Db.GetItemPrefab("BR_DualCrossbowsSeaDragon"));
        Assert.NotNull(w.Scene.GetPrefab("BR_CrossbowMagazineHydra"));
        Assert.NotNull(w.Scene.GetPrefab("BR_DC_Bolt_hydra"));
        var recipes = w.Db.m_recipes.Where(r => r.name.StartsWith("Recipe_BR_")).ToList();
        // Counts only recipes whose name starts with "Recipe_BR_".
        Assert.Equal(19, recipes.Count);
        Assert.All(recipes, r => Assert.Equal("$piece_workbench", r.m_craftingStation.m_name));
        Assert.Equal(30, recipes.Single(r => r.name == "Recipe_BR_CrossbowMagazineSigil").m_amount);
    }

    [Fact]
    public void QReloadsBothHandsInTurnFromPacks()
    {
        var w = World.Start("BR_DualCrossbowsIron", ("BR_CrossbowMagazine", 40));
        // With 40 packs, one hand shows "10/0" after 90 frames and both show "10/10" after 180.
        // The 20 packs left mean each hand's load uses 10.
        w.Frames(5); w.Frames(1, KeyCode.Q); w.Frames(90);
        Assert.Equal("10/0", w.Loaded());
        w.Frames(90);
        Assert.Equal("10/10", w.Loaded());
        Assert.Equal(20, Stack(w, "BR_CrossbowMagazine"));
    }

    [Fact]
    public void ReloadWithoutPacksSaysOutOfBolts()
    {
        // Starting with no arguments gives no packs, so the Q press reaches the out-of-bolts
        // message and both hands stay at "0/0".
        var w = World.Start();
        w.Frames(5); w.Frames(1, KeyCode.Q); w.Frames(2);
        Assert.Contains("Out of bolts", GUI.Drawn);
        Assert.Equal("0/0", w.Loaded());
    }

    [Fact]
    public void AimingAndFiringWithEmptyHandsReloadsFirst()
    {
        var w = World.Start("BR_DualCrossbowsIron", ("BR_CrossbowMagazine", 40));
        // Holding aim and fire with nothing loaded spends 10 of the 40 packs within these 110
        // frames.
        w.Frames(10, RMB); w.Frames(100, RMB, LMB);
        Assert.Equal(30, Stack(w, "BR_CrossbowMagazine"));
    }

    [Fact]
    public void AimedFireSpendsBoltsAndDamagesTheTarget()
    {
        var w = Loaded();
        // The 40 idle frames after firing give the bolts time to land, and the player's ZDO int
        // "br.dc.shot" counts shots.
        w.Frames(40, RMB, LMB); w.Frames(40);
        Assert.NotEqual("10/10", w.Loaded());
        Assert.True(w.Target.m_health < 100f);
        Assert.True(w.Player.GetComponent<ZNetView>().GetZDO().GetInt("br.dc.shot") > 0);
    }

    [Fact]
    public void BackQuoteCyclesAmmoAndReloadLoadsTheSelectedElement()
    {
        var w = World.Start("BR_DualCrossbowsIron", ("BR_CrossbowMagazine", 40), ("BR_CrossbowMagazineEikthyr", 20));
        // One BackQuote press moves the selection from plain to Eikthyr. The reload then uses all
        // 20 Eikthyr packs and leaves the 40 plain ones untouched.
        w.Frames(5); w.Frames(1, KeyCode.BackQuote); w.Frames(1);
        Assert.Contains("Ammo • Eikthyr", GUI.Drawn);
        w.Frames(1, KeyCode.Q); w.Frames(180);
        Assert.Equal(0, Stack(w, "BR_CrossbowMagazineEikthyr"));
        Assert.Equal(40, Stack(w, "BR_CrossbowMagazine"));
    }

    [Fact]
    public void GaleChargesToStageThreeFiresAndItsFlightsEnd()
    {
        var w = Loaded();
        // Holding MMB for 260 frames reaches stage III, and the release frame launches two wind
        // flights. "9/9" shows one bolt spent per hand.
        w.Frames(260, MMB); w.Frames(1);
        Assert.Equal(2, Plugin.WindFlight.Live);
        w.Frames(200);
        Assert.Equal(0, Plugin.WindFlight.Live);
        Assert.True(w.Target.m_health < 100f);
        Assert.Equal("9/9", w.Loaded());
    }

    [Fact]
    public void GaleReleasedEarlyDoesNotFire()
    {
        var w = Loaded();
        // Sixty frames of MMB are too few for stage III, so the release only shows the hint.
        w.Frames(60, MMB); w.Frames(1);
        Assert.Contains("Hold MMB until stage III", GUI.Drawn);
        Assert.Equal(0, Plugin.WindFlight.Live);
    }

    [Fact]
    public void BackDodgeWhileAimingFiresAVolleyButASideStepDoesNot()
    {
        var w = Loaded();
        Assert.Equal("10/10", w.Loaded());
        var start = w.Player.transform.position;
        // Space with S while aiming is a back dodge. It spends one bolt per hand and moves the
        // player more than 4 units toward negative z.
        w.Frames(5, RMB); w.Frames(1, RMB, KeyCode.Space, KeyCode.S); w.Frames(30);
        Assert.Equal("9/9", w.Loaded());
        Assert.True(w.Player.transform.position.z < start.z - 4f);
        // After 100 frames, Space with D is a side step. It leaves "9/9" unchanged and moves the
        // player over 2 units toward positive x.
        w.Frames(100); w.Frames(5, RMB); w.Frames(1, RMB, KeyCode.Space, KeyCode.D); w.Frames(30);
        Assert.Equal("9/9", w.Loaded());
        Assert.True(w.Player.transform.position.x > start.x + 2f);
    }

    [Fact]
    public void LoadPatchesTheGameAndUnloadRemovesEveryPatch()
    {
        var w = World.Start();
        var onHit = AccessTools.Method(typeof(Projectile), "OnHit");
        Assert.Contains(Plugin.Guid, Harmony.GetPatchInfo(onHit).Owners);
        // Destroying the plugin component and stepping one frame must leave no method patched
        // under Plugin.Guid.
        Object.Destroy(w.Plugin); w.Frames(1);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(Plugin.Guid));
    }

    /// <summary>
    /// T is added while the object is inactive, so its Awake runs on SetActive(true), after the
    /// ZNetView exists and the position is set. Character objects use the "character" layer and all
    /// others use "Default".
    /// </summary>
    static T Beside<T>(string name, Vector3 at) where T : Component
    {
        var g = new GameObject(name) { layer = LayerMask.NameToLayer(typeof(T) == typeof(Character) ? "character" : "Default") };
        g.SetActive(false);
        g.AddComponent<CapsuleCollider>().center = Vector3.up;
        g.AddComponent<ZNetView>();
        var c = g.AddComponent<T>();
        g.transform.position = at;
        g.SetActive(true);
        return c;
    }

    static void ShootElement(World w, int presses)
    {
        // The presses count cycles the ammo away from plain, and an idle frame follows each press.
        for (int i = 0; i < presses; i++) { w.Frames(1, KeyCode.BackQuote); w.Frames(1); }
        w.Frames(1, KeyCode.Q); w.Frames(180);
        w.Frames(10, RMB, LMB); w.Frames(40);
    }

    [Fact]
    public void ElementImpactsSplashNearbyFoesAndBlastRocksOutsideWards()
    {
        var w = World.Start("BR_DualCrossbowsIron", ("BR_CrossbowMagazineEikthyr", 20));
        // With Eikthyr bolts, the foe 1.5 units off x at z 12 takes splash damage, while the one
        // at x 15 keeps full health.
        var near = Beside<Character>("Neck", new Vector3(1.5f, 0, 12));
        var far = Beside<Character>("Boar", new Vector3(15, 0, 12));
        w.Frames(5); ShootElement(w, 1);
        Assert.True(near.m_health < 100f);
        Assert.Equal(100f, far.m_health);

        // With Sigil ammo (four presses), the foe at x 2 is hurt and the one at x -3 is not.
        w = World.Start("BR_DualCrossbowsIron", ("BR_CrossbowMagazineSigil", 20));
        near = Beside<Character>("Neck", new Vector3(2, 0, 12));
        far = Beside<Character>("Boar", new Vector3(-3, 0, 12));
        w.Frames(5); ShootElement(w, 4);
        Assert.True(near.m_health < 100f);
        Assert.Equal(100f, far.m_health);

        w = World.Start("BR_DualCrossbowsIron", ("BR_CrossbowMagazineYagluth", 40));
        var rock = Beside<MineRock>("rock", new Vector3(1.5f, 0, 12));
        w.Frames(5); ShootElement(w, 3);
        Assert.True(rock.m_health < 100f);
        float left = rock.m_health;
        // A guard stone placed at the impact area makes a second Yagluth shot leave the rock's
        // health unchanged. The 40 packs are enough for that second reload.
        Beside<PrivateArea>("guard_stone", new Vector3(0, 0, 12));
        ShootElement(w, 0);
        Assert.Equal(left, rock.m_health);
    }

    [Fact]
    public void PlayerCarriesThePoseBothHandsHoldTheModelAndChargingShowsAnAura()
    {
        var w = Loaded();
        var pose = w.Player.GetComponent<Plugin.DualPose>();
        Assert.NotNull(pose);
        var hands = w.Player.GetComponent<VisEquipment>();
        // Each hand must hold a child transform named BR_DC_Arsenal.
        Assert.All(new[] { hands.m_rightHand, hands.m_leftHand }, h => Assert.Contains(h.GetComponentsInChildren<Transform>(), t => t.name == "BR_DC_Arsenal"));
        Assert.NotNull(w.Db.GetItemPrefab("BR_DualCrossbowsArcana").GetComponentInChildren<Plugin.RelicGlow>(true));
        var aura = AccessTools.Field(typeof(Plugin.DualPose), "aura");
        // The private aura field stays null until MMB has been held for 60 frames.
        Assert.Null(aura.GetValue(pose));
        w.Frames(60, MMB);
        Assert.NotNull(aura.GetValue(pose) as Plugin.ChargeAura);
    }
}
