/*
 * Runs the local player's paired-crossbow loop every frame and publishes the resulting state to
 * the player's ZDO. Update reads input and drives reloading, alternating shots, the dodge and the
 * middle-mouse charge, in that order of priority. Shoot spawns a networked bolt through a Setup
 * method found by reflection. CompleteReload moves bolts from inventory into a per-element reserve
 * on the item and then into a hand. RelicDamage and RelicWake give per-element splash damage and
 * trail shapes, and OnGUI draws a panel from the same shared fields. Update clears those fields
 * whenever the pair is unequipped or the held item changes.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EvreRia.DualCrossbows
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Owner-only per-frame driver. It exits early at several points, so the pose written to
        /// the ZDO depends on which branch returned first.
        /// </summary>
        void Update()
        {
            if (!operational) { return; }
            try
            {
                // Registration repeats every 2 s of unscaled time, so a scene or ObjectDB that
                // appears later still gets registered. It runs before the batch-mode and player
                // checks.
                if (Time.unscaledTime >= nextRegister)
                {
                    nextRegister = Time.unscaledTime + 2f;
                    if (ZNetScene.instance) { RegisterScene(ZNetScene.instance); }
                    if (ObjectDB.instance) { RegisterDb(ObjectDB.instance); }
                }
                // The batch-mode check comes only after registration, so registration also runs on
                // headless instances.
                if (!operational || Application.isBatchMode) { return; }
                Player p = Player.m_localPlayer;
                if (!p)
                {
                    // With no local player, every transient field is cleared, so a later spawn
                    // starts idle with no pending reload, charge or dodge.
                    queuedShotUntil = 0f; aimRequested = false; holdAimUntil = 0f; current = null; reloadHand = -1; barrageRemaining = 0; chargeStage = 0; windReload = false; windInputSpent = false; windReleaseUntil = 0f; dodging = false; return;
                }
                ZNetView view = p.GetComponent<ZNetView>();
                // Only the ZDO owner writes state, which prevents two clients from fighting over
                // the same keys.
                if (!view || !view.IsValid() || !view.IsOwner()) { return; }
                ItemDrop.ItemData held = Held(p);
                bool pair = IsPair(held); ZDO z = view.GetZDO();
                if (!pair)
                {
                    queuedShotUntil = 0f; aimRequested = false; holdAimUntil = 0f;
                    current = null; reloadHand = -1; manualReload = false; barrageRemaining = 0; chargeStage = 0; windReload = false; windInputSpent = false; windReleaseUntil = 0f; dodging = false;
                    // The published keys are cleared only while ZActive is still set, so
                    // unequipping writes them once instead of every frame.
                    if (z.GetInt(ZActive, 0) != 0) { z.Set(ZActive, 0); z.Set(ZPose, 0); z.Set(ZCharge, 0); }
                    return;
                }
                if (!p.GetComponent<DualPose>()) { p.gameObject.AddComponent<DualPose>(); }
                // This is a reference comparison, so swapping to a different pair of the same type
                // also resets state. nextShot is set to now, so the new pair can fire at once.
                if (current != held)
                {
                    current = held; reloadHand = -1; manualReload = false; barrageRemaining = 0; chargeStage = 0; windReload = false; windInputSpent = false; windReleaseUntil = 0f; dodging = false; nextHand = 0; nextShot = Time.time; queuedShotUntil = 0f; aimRequested = false; holdAimUntil = 0f;
                    Call(p, "SetupVisEquipment", Get(p, "m_visEquipment"), false);
                    z.Set(ZActive, 1); z.Set(ZCharge, 0);
                }
                // Busy is sampled once per frame, and holding block counts as aiming only while
                // not busy.
                bool busy = Busy(p, false), rmb = !busy && ZInput.GetButton("Block");
                // A left click while aiming queues a shot for 0.35 s, so a click that lands during
                // the shot interval still fires when the interval ends.
                if (!busy && rmb && Input.GetMouseButtonDown(0)) { queuedShotUntil = Time.time + 0.35f; }
                if (busy || !rmb) { queuedShotUntil = 0f; }
                bool attackHeld = !busy && rmb && (ZInput.GetButton("Attack") || Input.GetMouseButton(0) || Time.time < queuedShotUntil);
                // The charge input takes precedence. When it consumes the frame, shooting,
                // dodging, reloading and the throttled sync are all skipped.
                if (HandleWindInput(p, held, z)) { queuedShotUntil = 0f; aimRequested = false; return; }
                bool aim = rmb && !dodging;
                // aimRaisedAt marks when aiming began. The shot branch below waits 0.14 s after it
                // before the first shot.
                if (aim && !aimRequested) { aimRaisedAt = Time.time; aimRequested = true; }
                if (!aim) { aimRequested = false; }
                if (aim && reloadHand < 0) { FaceAim(p); }
                // The reload key is only accepted when no reload, charge or release window is
                // active.
                bool reloadKey = UpdateQ(!busy && !dodging && reloadHand < 0 && barrageRemaining == 0 && Time.time >= windReleaseUntil);
                // Dodging requires aim held, Space, a cooldown of dodgeReady and no active charge.
                if (!dodging && !busy && rmb && Input.GetKeyDown(KeyCode.Space) && Time.time >= dodgeReady && barrageRemaining == 0) { BeginDodge(p, z); }
                // Pose codes are 0 idle, 1 aim, 2 and 3 for reloading the right or left hand, 5
                // charging, 6 dodge and 7 release.
                if (dodging) { queuedShotUntil = 0f; z.Set(ZPose, 6); return; }
                if (Time.time < windReleaseUntil) { z.Set(ZPose, 7); return; }
                if (reloadKey) { manualReload = true; }
                // Becoming busy cancels any reload in progress without completing it.
                if (busy) { reloadHand = -1; manualReload = false; }
                if (reloadHand >= 0 && Time.time >= reloadEnd)
                {
                    if (!busy) { CompleteReload(p, held, reloadHand); }
                    reloadHand = -1;
                }
                if (!busy && reloadHand < 0)
                {
                    // Hand 0 is the right crossbow and hand 1 is the left, throughout the code.
                    int right = Count(held, 0), left = Count(held, 1);
                    // A reload starts on the Q request, or automatically when attack is held with
                    // both hands empty. The right hand is tried first.
                    if (manualReload || (attackHeld && right == 0 && left == 0))
                    {
                        int hand = CanReload(p, held, 0) ? 0 : CanReload(p, held, 1) ? 1 : -1;
                        if (hand >= 0) { StartReload(p, z, hand); }
                        else
                        {
                            manualReload = false;
                            // The out-of-bolts notice borrows nextShot as a 0.5 s throttle, so the
                            // message does not repeat every frame.
                            if ((NeedsReload(held, 0) || NeedsReload(held, 1)) && Time.time >= nextShot) { Notice("Out of bolts"); nextShot = Time.time + .5f; }
                        }
                    }
                    else if (attackHeld && Time.time >= nextShot && Time.time - aimRaisedAt >= .14f)
                    {
                        // Shots alternate hands, skipping to the other hand when the next one is
                        // empty. For example, with nextHand 0, right at 0 and left at 3, the left
                        // fires and nextHand becomes 0 again.
                        int hand = Count(held, nextHand) > 0 ? nextHand : 1 - nextHand;
                        // Shoot sets waitingPose when the muzzle is not ready yet. In that case
                        // the next attempt comes after 25 ms instead of a full interval.
                        waitingPose = false; nextShot = Time.time + ShotInterval;
                        // ZShot stores serial*2+hand, so the low bit is the hand and the value
                        // changes on every shot. For example, serial 5 fired from the left gives
                        // 11.
                        if (Count(held, hand) > 0 && Shoot(p, held, hand)) { queuedShotUntil = 0f; nextHand = 1 - hand; z.Set(ZShot, ++shotSerial * 2 + hand); }
                        else if (waitingPose) { nextShot = Time.time + .025f; }
                    }
                }
                int pose = reloadHand >= 0 ? 2 + reloadHand : aim ? 1 : 0;
                // Pose, tier and aim are sent at most ten times per unscaled second to limit ZDO
                // writes.
                if (Time.unscaledTime >= nextState)
                {
                    nextState = Time.unscaledTime + .1f; z.Set(ZActive, 1); z.Set(ZPose, pose); z.Set(ZTier, Tier(held));
                    SyncAim(p, z);
                }
            }
            catch (Exception e)
            {
                // The error is logged and shown only when no status message is active, which keeps
                // a failure that repeats every frame from flooding the log.
                if (Time.unscaledTime >= statusUntil)
                {
                    Logger.LogError("[BR DC] Update: " + e);
                    Notice("Crossbow error — see log");
                }
            }
        }
        /// <summary>
        /// Returns false when the hand index is invalid, the hand is already full of the selected
        /// element, or no bolts are found. Bolts of a different element are not counted as
        /// retained. For example, with capacity 6 and 2 fire bolts loaded while frost is selected
        /// with a frost reserve of 1: missing is 6, up to 5 come from packs, and the 2 fire bolts
        /// return to the fire reserve.
        /// </summary>
        bool CompleteReload(Player p, ItemDrop.ItemData d, int hand)
        {
            if (hand < 0 || hand > 1) { return false; }
            int element = reloadAmmo;
            int loadedElement = Element(d, hand);
            int loaded = Count(d, hand);
            int retained = loadedElement == element ? loaded : 0;
            int missing = Capacity(d) - retained;
            if (missing <= 0) { return false; }
            int reserve = Reserve(d, element);
            // Packs are drained only until the reserve covers the missing count, so surplus bolts
            // stay in the inventory.
            while (reserve < missing)
            {
                var item = FindPack(p, element);
                if (item == null) { break; }
                int before = item.m_stack, take = Mathf.Min(missing - reserve, before);
                p.GetInventory().RemoveItem(item, take);
                // The amount actually removed is measured from the stack, counting a stack that
                // left the inventory as 0 remaining.
                int after = p.GetInventory().GetAllItems().Contains(item) ? item.m_stack : 0;
                int removed = Mathf.Clamp(before - after, 0, take);
                // Stops if a removal took nothing, which prevents an endless loop on a stack that
                // cannot be removed.
                if (removed == 0) { break; }
                reserve += removed;
            }
            if (reserve <= 0) { return false; }
            int fill = Mathf.Min(missing, reserve);
            // Bolts of the old element go back to their own reserve before the hand switches
            // element.
            if (loadedElement != element && loaded > 0) { SetReserve(d, loadedElement, Reserve(d, loadedElement) + loaded); }
            SetReserve(d, element, reserve - fill); d.m_customData[ElementKeys[hand]] = element.ToString(); Store(p, d, hand, retained + fill);
            // br.dc.latch is incremented on each successful reload.
            var view = p.GetComponent<ZNetView>(); if (view && view.IsValid() && view.IsOwner()) { var z = view.GetZDO(); z.Set("br.dc.latch", z.GetInt("br.dc.latch", 0) + 1); }
            PlaySound(p.transform.position + Vector3.up, 9); Notice(hand == 0 ? "Right loaded" : "Left loaded");
            return true;
        }
        /// <summary>
        /// Cancels the charge, and cancels the reload only if the charge input started it, so an
        /// ordinary Q reload survives.
        /// </summary>
        void CancelWind(ZDO z)
        {
            barrageRemaining = 0; chargeStage = 0; z.Set(ZCharge, 0);
            if (windReload) { reloadHand = -1; windReload = false; }
            manualReload = false;
        }
        /// <summary>
        /// Returns true when it has consumed the frame. windInputSpent makes a held middle button
        /// act once until it is released, which avoids repeating notices and restarting rejected
        /// charges.
        /// </summary>
        bool HandleWindInput(Player p, ItemDrop.ItemData d, ZDO z)
        {
            bool mmb = Input.GetMouseButton(2) || Input.GetKey(KeyCode.Mouse2);
            if (Busy(p, true) || dodging)
            {
                if (barrageRemaining > 0 || windReload) { CancelWind(z); Notice("Gale interrupted"); z.Set(ZPose, 0); }
                // Recording the button as spent while interrupted stops a still-held button from
                // starting a new charge once the interruption ends.
                windInputSpent = mmb;
                return false;
            }
            if (!mmb)
            {
                windInputSpent = false;
                if (windReload)
                {
                    CancelWind(z); z.Set(ZPose, 0); Notice("Gale reload cancelled"); return true;
                }
                if (barrageRemaining == 0) { return false; }
                // A full charge means at least 2.40 s held, which is stage III. A release before
                // that cancels the charge without firing.
                bool full = Time.time - chargeStarted >= 2.40f; CancelWind(z);
                if (!full) { Notice("Hold MMB until stage III"); z.Set(ZPose, 0); Logger.LogInfo("[BR DC] MMB released before stage III"); return true; }
                if (FireWind(p, d, z))
                {
                    // A successful release starts a 5 s cooldown and a 0.22 s window during which
                    // Update holds pose 7 and does nothing else.
                    barrageReady = Time.time + 5.00f; windReleaseUntil = Time.time + .22f; z.Set(ZPose, 7); Notice("GALE — released"); Logger.LogInfo("[BR DC] MMB fired (two shadow bolts)");
                }
                else { z.Set(ZPose, 0); }
                return true;
            }
            if (windInputSpent) { return false; }
            if (Time.time < barrageReady) { windInputSpent = true; Notice("Gale cooldown " + (barrageReady - Time.time).ToString("0.0") + "s"); return false; }
            if (!windFx) { Notice("Gale missing — see log"); Logger.LogWarning("[BR DC] MMB rejected: wind prefab missing"); windInputSpent = true; return true; }
            if (d.m_shared.m_useDurability && d.m_durability <= 0f) { Notice("Gale requires repairs"); windInputSpent = true; return true; }
            manualReload = false;
            // A reload already running is taken over by the charge input. When its timer ends, it
            // is completed here and the code continues to the charge checks in the same frame.
            if (reloadHand >= 0)
            {
                windReload = true; z.Set(ZPose, 2 + reloadHand);
                if (Time.time < reloadEnd) { return true; }
                int hand = reloadHand; reloadHand = -1; windReload = false;
                if (!CompleteReload(p, d, hand)) { Notice("Gale needs selected bolts"); windInputSpent = true; return true; }
            }
            // The charge needs both hands loaded, so the first empty hand is chosen for reloading,
            // right before left.
            int empty = Count(d, 0) == 0 ? 0 : Count(d, 1) == 0 ? 1 : -1;
            if (empty >= 0)
            {
                if (barrageRemaining > 0) { CancelWind(z); }
                // Rejected only when no pack is found and the selected element has no reserve on
                // the item.
                if (FindPack(p) == null && Reserve(d, selectedAmmo) == 0) { Notice("Gale needs bolts • " + AmmoNames[selectedAmmo]); Logger.LogInfo("[BR DC] MMB rejected: empty hand and no selected pack"); windInputSpent = true; z.Set(ZPose, 0); return true; }
                if (reloadHand != empty) { StartReload(p, z, empty); }
                windReload = true; z.Set(ZPose, 2 + reloadHand); Logger.LogInfo("[BR DC] MMB auto reload hand " + empty);
                return true;
            }
            reloadHand = -1;
            if (barrageRemaining == 0)
            {
                // barrageRemaining set to 1 marks an active charge, and chargeStarted anchors the
                // stage timing.
                barrageRemaining = 1; chargeStarted = Time.time; chargeStage = 1;
                z.Set(ZCharge, 1); Logger.LogInfo("[BR DC] MMB stage I");
            }
            FaceAim(p); z.Set(ZPose, 5); SyncAim(p, z);
            // Stage is 1 below 1.2 s, 2 from 1.2 s and 3 from 2.4 s. For example, 1.5 s held gives
            // stage 2. The ZDO is only written when the stage changes.
            int stage = Time.time - chargeStarted >= 2.40f ? 3 : Time.time - chargeStarted >= 1.20f ? 2 : 1;
            if (stage != chargeStage) { chargeStage = stage; z.Set(ZCharge, stage); Logger.LogInfo("[BR DC] MMB stage " + stage); }
            return true;
        }
        /// <summary>
        /// Uses the player's GetLookDir through reflection. It falls back to transform.forward when
        /// the result is not a Vector3 or is shorter than 0.1.
        /// </summary>
        internal static Vector3 Look(Player p)
        {
            Vector3 v = Call(p, "GetLookDir") is Vector3 look ? look : p.transform.forward; return v.sqrMagnitude > .01f ? v.normalized : p.transform.forward;
        }
        /// <summary>
        /// Every check that can fail runs before any ammo, stamina or durability is spent. retreat
        /// is passed straight to the muzzle lookup.
        /// </summary>
        bool Shoot(Player p, ItemDrop.ItemData d, int hand, bool retreat = false)
        {
            if (!bolt) { return false; }
            ItemDrop.ItemData boltData = bolt.GetComponent<ItemDrop>().m_itemData;
            int k = Element(d, hand);
            GameObject prefab = projectiles[k];
            if (!prefab || !prefab.GetComponent<Projectile>() || !prefab.GetComponent<ZNetView>()) { Notice("Missing network bolt prefab"); return false; }
            // Matches a Setup overload with 5 or 6 parameters whose first is a Character. The
            // 6-parameter form also receives the bolt item's data.
            MethodInfo setup = typeof(Projectile).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .FirstOrDefault(m => m.Name == "Setup" && (m.GetParameters().Length == 5 || m.GetParameters().Length == 6)
                    && m.GetParameters()[0].ParameterType == typeof(Character));
            if (setup == null) { Notice("Projectile API unavailable"); return false; }
            if (d.m_shared.m_useDurability && d.m_durability <= 0f) { Notice("Crossbows need repairs"); return false; }
            if (Call(p, "HaveStamina", 2f) is bool can && !can) { Notice("Out of stamina"); return false; }
            FaceAim(p);
            Vector3 aim = AimTarget(p), fireLook = CameraAim(p);
            DualPose pose = p.GetComponent<DualPose>();
            // Without a ready muzzle position, the shot is deferred through waitingPose instead of
            // firing from a wrong point.
            if (!pose || !pose.TryMuzzle(hand, aim, out Vector3 start, retreat)) { waitingPose = true; if (Time.unscaledTime >= statusUntil) { Notice("Raising crossbows"); } return false; }
            // The direction runs from the muzzle toward the aim point. It falls back to the camera
            // direction when the target is within 0.5 m or points against the camera.
            Vector3 dir = aim - start; if (dir.sqrMagnitude < .25f || Vector3.Dot(dir, fireLook) < 0f) { dir = fireLook; }
            // The start is nudged 2.5 cm along the shot line.
            dir = dir.normalized; start += dir * .025f;
            HitData hit = new HitData();
            hit.m_damage = Payload(k);
            // The tier's pierce is added on top of the element payload. Element 8 also gets a
            // stronger push.
            hit.m_damage.m_pierce += TierPierce[Tier(d)];
            hit.m_ranged = true; hit.m_pushForce = k == 8 ? 32f : 8f; hit.m_skill = d.m_shared.m_skillType; hit.SetAttacker(p);
            // The bolt is removed before spawning. The catch block puts it back if spawning
            // throws.
            Store(p, d, hand, Count(d, hand) - 1); Call(p, "UseStamina", 2f);
            if (d.m_shared.m_useDurability) { d.m_durability = Mathf.Max(0f, d.m_durability - .1f); }
            GameObject go = null;
            try
            {
                go = UnityEngine.Object.Instantiate(prefab, start, Quaternion.LookRotation(dir));
                Projectile proj = go.GetComponent<Projectile>();
                // The launch velocity is the direction scaled by 55.
                object[] args = setup.GetParameters().Length == 6 ? new object[] { p, dir * 55f, 8f, hit, d, boltData } : new object[] { p, dir * 55f, 8f, hit, d };
                setup.Invoke(proj, args);
                NormalShotVisual(start, dir);
                Call(p, "AddNoise", 8f);
                return true;
            }
            catch (Exception e)
            {
                // An owned networked instance is destroyed through its ZNetView so the networked
                // object is removed as well. Otherwise the local object is destroyed.
                if (go)
                {
                    ZNetView spawned = go.GetComponent<ZNetView>();
                    if (spawned && spawned.IsValid() && spawned.IsOwner()) { Call(spawned, "Destroy"); } else { UnityEngine.Object.Destroy(go); }
                }
                Store(p, d, hand, Count(d, hand) + 1);
                Logger.LogError("[BR DC] Projectile setup failed (ammo restored): " + e);
                return false;
            }
        }
        /// <summary>
        /// GUI.color is reset to white afterwards, so later draws are not tinted.
        /// </summary>
        static void HudRect(float x, float y, float w, float h, Color c)
        {
            GUI.color = c; GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture); GUI.color = Color.white;
        }
        /// <summary>
        /// Draws only on Repaint events and only while a pair is current and a local player exists.
        /// </summary>
        void OnGUI()
        {
            if (Application.isBatchMode || Event.current == null || Event.current.type != EventType.Repaint || !IsPair(current) || !Player.m_localPlayer) { return; }
            // Styles are built once, inside OnGUI, because GUI.skin is only usable there.
            if (hudStyle == null)
            {
                hudStyle = new GUIStyle(GUI.skin.label) { fontSize = 14, alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
                hudStyle.normal.textColor = HudCyan;
                hudSmall = new GUIStyle(hudStyle) { fontSize = 11, fontStyle = FontStyle.Normal };
                hudValue = new GUIStyle(hudStyle) { alignment = TextAnchor.MiddleRight };
            }
            // The panel is anchored 12 px from the right edge and 27.5% down the screen, never
            // higher than 18 px.
            float w = 314f, h = 157f, x = Screen.width - w - 12f, y = Mathf.Max(18f, Screen.height * .275f);
            Color oldGui = GUI.color;
            GUI.color = Color.white;
            GUI.DrawTexture(new Rect(x, y, w, h), Arsenal.Tex("hud_frame", false));
            hudStyle.normal.textColor = new Color(1f, .86f, .57f); hudSmall.normal.textColor = new Color(.94f, .87f, .73f);
            GUI.DrawTexture(new Rect(x + 16, y + 15, 46, 46), Arsenal.Tex("icon_" + TierAssets[Tier(current)], false));
            GUI.Label(new Rect(x + 70, y + 10, 230, 22), "Crossbows • " + TierNames[Tier(current)], hudStyle);
            int cap = Capacity(current);
            for (int hand = 0; hand < 2; hand++)
            {
                // Using i = 1 - hand draws the left crossbow on the first row and the right on the
                // second.
                int i = 1 - hand, n = Count(current, i), e = Element(current, i); float ry = y + 33 + hand * 25;
                GUI.Label(new Rect(x + 69, ry, 27, 19), i == 1 ? "L" : "R", hudSmall);
                GUI.Label(new Rect(x + 242, ry, 49, 19), string.Format("{0:00}/{1}", n, cap), hudValue);
                // Segment width splits 152 px by capacity. For example, capacity 6 gives about
                // 25.3 px per bolt, with a 1 px gap.
                float bx = 152f / cap;
                for (int b = 0; b < cap; b++) { GUI.color = b < n ? ElementColors[e] : new Color(.31f, .29f, .30f); GUI.DrawTexture(new Rect(x + 87 + b * bx, ry + 1, bx - 1, 17), Arsenal.Tex("hud_cut", false)); }
                GUI.color = Color.white;
            }
            GUI.DrawTexture(new Rect(x + 18, y + 79, 41, 53), Arsenal.Tex("icon_" + AmmoAssets[selectedAmmo], false), ScaleMode.ScaleToFit);
            GUI.Label(new Rect(x + 69, y + 80, 230, 20), AmmoNames[selectedAmmo] + "   /   ~", hudSmall);
            // While charging, the bar fills over 2.4 s. Otherwise it shows cooldown recovery over
            // 5 s. For example, 2 s of cooldown left gives 0.6.
            float v = barrageRemaining > 0 ? Mathf.Clamp01((Time.time - chargeStarted) / 2.4f) : Time.time >= barrageReady ? 1f : Mathf.Clamp01(1f - (barrageReady - Time.time) / 5f);
            HudRect(x + 70, y + 102, w - 94, 5, new Color(.12f, .27f, .29f)); HudRect(x + 70, y + 102, (w - 94) * v, 5, barrageRemaining > 0 ? HudCyan : HudGreen);
            // Message priority is charge reload, then charge stage, then reload timer, then the
            // current status notice, then cooldown or ready.
            string msg = windReload ? "Gale reloading" :
                barrageRemaining > 0 ? "Gale " + chargeStage + "/3" + (chargeStage == 3 ? "  RELEASE" : "") :
                reloadHand >= 0 ? "Loading " + (reloadHand == 0 ? "right" : "left") + "  " + Mathf.Max(0f, reloadEnd - Time.time).ToString("0.0") + "s" :
                Time.unscaledTime < statusUntil ? status :
                Time.time < barrageReady ? "Gale " + (barrageReady - Time.time).ToString("0.0") + "s" : "Gale ready";
            GUI.Label(new Rect(x + 69, y + 107, w - 81, 19), msg, hudSmall);
            GUI.Label(new Rect(x + 69, y + 124, w - 81, 18), "Q  Reload    /    Dodge  " + (Time.time >= dodgeReady ? "ready" : (dodgeReady - Time.time).ToString("0.0") + "s"), hudSmall);
            GUI.color = oldGui;
        }
        void OnDestroy()
        {
            harmony?.UnpatchSelf(); if (root) { UnityEngine.Object.Destroy(root); } Instance = null;
        }

        /// <summary>
        /// Maps an element index to its bonus damage type. Element 0 and any unlisted index return
        /// no damage. For example, element 4 with a bonus of 10 gives 6 lightning and 4 spirit.
        /// </summary>
        static HitData.DamageTypes Payload(int k)
        {
            HitData.DamageTypes d = new HitData.DamageTypes(); float x = ElementBonus[k];
            switch (k)
            {
                case 1: d.m_lightning = x; break;
                case 2: case 7: d.m_frost = x; break;
                case 3: case 5: d.m_fire = x; break;
                case 4: d.m_lightning = x * .6f; d.m_spirit = x * .4f; break;
                case 6: d.m_poison = x; break;
                case 8: d.m_blunt = x; break;
                case 9: d.m_lightning = x * .5f; d.m_frost = x * .5f; break;
            }
            return d;
        }
        /// <summary>
        /// Splash damage around an impact. The radius and the number of targets hit depend on the
        /// element: element 4 hits 1 target within 5 m, element 9 hits 2 within 4 m, and the others
        /// hit up to 6.
        /// </summary>
        static void RelicDamage(ImpactState s)
        {
            int k = s.element; if (!s.attacker)
            {
                return;
            }
            float radius = k == 8 ? 3.0f : k == 6 ? 2.4f : k == 5 ? 2.7f : k == 4 ? 5f : 4f;
            int affected = k == 9 ? 2 : k == 4 ? 1 : 6;
            // touch is the direction from a point 1 m above the attacker to the impact.
            Vector3 touch = (s.pos - s.attacker.transform.position - Vector3.up).normalized;
            // Colliders are reduced to distinct characters, excluding the directly hit target, and
            // sorted nearest first so the target limit keeps the closest ones.
            var nearby = Physics.OverlapSphere(s.pos, radius, SolidMask(), QueryTriggerInteraction.Ignore).Select(x => x.GetComponentInParent<Character>()).Distinct().Where(x => x && x != s.directTarget).OrderBy(x => (x.transform.position - s.pos).sqrMagnitude);
            foreach (Character c in nearby)
            {
                if (!CanHit(s.attacker, c)) { continue; }
                Vector3 point = c.transform.position + Vector3.up, dir = (point - s.pos).normalized;
                // Element 7 only hits targets inside a cone of about 52° around the line from the
                // attacker through the impact.
                if (k == 7 && Vector3.Dot(dir, touch) < .62f) { continue; }
                // Terrain, building pieces, static geometry and vehicles block the splash.
                if (Physics.Linecast(s.pos + dir * .06f, point, LayerMask.GetMask("terrain", "piece", "static_solid", "vehicle"), QueryTriggerInteraction.Ignore)) { continue; }
                HitData h = new HitData(); h.m_damage = Payload(k);
                // Only elemental and blunt parts are scaled, to 45% for element 9, 25% for element
                // 8 and 55% for the others.
                float splash = k == 9 ? .45f : k == 8 ? .25f : .55f;
                h.m_damage.m_fire *= splash; h.m_damage.m_poison *= splash; h.m_damage.m_lightning *= splash; h.m_damage.m_frost *= splash; h.m_damage.m_spirit *= splash; h.m_damage.m_blunt *= splash;
                h.m_dir = dir; h.m_point = point; h.m_ranged = true; h.m_pushForce = k == 8 ? 40f : 3f; h.SetAttacker(s.attacker);
                // The countdown stops the loop once the per-element target count is reached.
                c.Damage(h); if (--affected == 0) { break; }
            }
        }
        /// <summary>
        /// Builds the trail shape for a bolt from the element index k, position p, direction v, the
        /// axes x and y, time t and length len. Elements 4 to 8 have their own shapes. Any other
        /// element gets two coils half a turn apart.
        /// </summary>
        static void RelicWake(WindStrips f, int k, Vector3 p, Vector3 v, Vector3 x, Vector3 y, float t, float len)
        {
            if (k == 4)
            {
                for (int i = 0; i < 3; i++) { f.Coil(p - v * (.12f + .37f * i), x, y, v, 10f * t + i, 6.28f, .09f + i * .035f, .09f + i * .035f, 0f, .030f, .95f, i); } return;
            }
            if (k == 5)
            {
                for (int i = 0; i < 6; i++) { float a = i * 2.4f + t * 9f; Vector3 o = (x * Mathf.Cos(a) + y * Mathf.Sin(a)) * .18f; f.Sweep(p, p - v * .25f + o, p - v * .65f - o * .4f, p - v * len * (.44f + .11f * i) + o, .085f, .86f, i); } return;
            }
            if (k == 6)
            {
                for (int i = 0; i < 3; i++) { f.Coil(p - v * len * .50f, x, y, -v, i * 2.094f, 1.3f, .024f, .19f, len, .024f, .92f, i); } return;
            }
            if (k == 7)
            {
                for (int i = 0; i < 5; i++) { Vector3 o = (x * Mathf.Cos(i * 1.257f) + y * Mathf.Sin(i * 1.257f)) * .17f; f.Sweep(p, p - v * .32f + o, p - v * .8f + o, p - v * 1.3f + o * 1.8f, .05f, .96f, i); } return;
            }
            if (k == 8)
            {
                // Element 8 draws two mirrored sweeps, one on each side of the bolt.
                for (int i = -1; i <= 1; i += 2) { f.Sweep(p, p + x * i * .45f - v * .5f, p - x * i * .23f - v * 1.1f, p - v * len, .107f, .75f, i + 1); } return;
            }
            for (int i = 0; i < 2; i++) { f.Coil(p - v * len * .5f, x, y, -v, i * Mathf.PI + t * 26f, 8f, .06f, .19f, len, .075f, .87f, i); }
        }
    }
}
