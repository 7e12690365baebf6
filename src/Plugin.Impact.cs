/*
 * Handles elemental bolt impacts and the paired wind shot. A Harmony prefix and postfix wrap every
 * Projectile.OnHit overload that takes a Collider. The prefix finds the bolt's element from its
 * object name and records an ImpactState, but only on the client that owns the projectile. The
 * postfix then spawns that element's effect clone and applies the element's damage. Effect clones
 * come from MakeFx, which strips a template down to its network identity plus a NetworkFx tag.
 * Procedural sounds and the particle, line and ring visuals are local only; their clips and
 * materials are built on first use and cached in static fields.
 */
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EvreRia.DualCrossbows
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Synthesises one clip per element and caches it in voices[k - 4]. The six-entry tone
        /// table means k must be 4 to 9. The clip is 18000 samples at 24000 Hz, so 0.75 s long.
        /// </summary>
        static void Accent(Vector3 at, int k)
        {
            int a = k - 4;
            if (!voices[a])
            {
                float[] s = new float[18000];
                // The seed depends only on k, so an element's noise is the same every time its
                // clip is built.
                System.Random r = new System.Random(113 + k);
                float tone = new float[] { 685f, 105f, 347f, 1180f, 145f, 226f }[a];
                float filter = 0, phase = 0;
                for (int i = 0; i < s.Length; i++)
                {
                    float t = i / 24000f;
                    // Running lerp toward fresh white noise acts as a low-pass filter. Element 8's
                    // factor of .07 gives a dark rumble, while .7 leaves the noise almost raw.
                    filter = Mathf.Lerp(filter, (float)r.NextDouble() * 2 - 1, k == 8 ? .07f : (k == 5 ? .16f : .7f));
                    // Pitch glides down from 1.68 times the tone at t = 0 toward .68 times it.
                    // Element 9 adds a slow wobble on top.
                    phase += 6.2832f * tone / 24000 * (.68f + Mathf.Exp(-16 * t) + (k == 9 ? .35f * Mathf.Sin(18 * t) : 0));
                    float body = Mathf.Sin(phase) + .42f * Mathf.Sin(phase * 1.51f);
                    float spark = Mathf.Sin(410 * t + 14 * (1 - Mathf.Exp(-32 * t))) * Mathf.Exp(-13 * t);
                    float voiced = k == 8 ? 2 : (k == 6 ? Mathf.Abs(Mathf.Cos(t * 38)) : (k == 5 ? 1.5f : .24f));
                    // The first clamp ramps in over 1/600 s, about 40 samples. The second fades
                    // out over the last 1/18 s: at t = .7 it gives (.05 × 18) = .9, and it reaches
                    // 0 exactly at the end of the buffer.
                    s[i] = (.29f * spark + .19f * body * Mathf.Exp(-t * (k == 7 ? 5 : 9)) + .46f * voiced * filter * Mathf.Exp(-6 * t)) * Mathf.Clamp01(t * 600) * Mathf.Clamp01((.75f - t) * 18);
                }
                voices[a] = AudioClip.Create("BR " + AmmoAssets[k], s.Length, 1, 24000, false);
                voices[a].SetData(s, 0);
            }
            AudioSource.PlayClipAtPoint(voices[a], at, .76f);
        }

        /// <summary>
        /// Nothing is shown on headless servers or when the camera is more than 60 m away (3600 is
        /// 60 squared).
        /// </summary>
        static void RelicImpact(Vector3 at, int k, Vector3 direction)
        {
            if (Application.isBatchMode || !Camera.main || (Camera.main.transform.position - at).sqrMagnitude > 3600) return;
            Accent(at, k);
            // Above 18 live Bloom objects the sound still plays, but no new Bloom or particle
            // burst is made.
            if (Bloom.live >= 18) return;
            Bloom b = new GameObject("BR " + AmmoAssets[k]) { transform = { position = at } }.AddComponent<Bloom>();
            b.k = k; b.forward = direction;
            Bloom.live++;
            // The dust colour is the element colour moved 32% toward white. Element 5 gets 32
            // larger particles, element 7 longer-lived ones, and element 8 a flat ground ring.
            Burst(at, Color.Lerp(ElementColors[k], Color.white, .32f), k == 5 ? 32 : 17, k == 8 ? 6 : 4,
                k == 5 ? .21f : .115f, k == 7 ? .72f : .46f, k == 8);
        }

        /// <summary>
        /// Builds each effect clone once and passes it to Register with the given list and map on
        /// every call. The wind clone is kind 0 and impacts use indices 1 and up, so impactFx[0] is
        /// never filled here.
        /// </summary>
        void RegisterSpecialFx(GameObject template, List<GameObject> list, Dictionary<int, GameObject> map)
        {
            if (!windFx) windFx = MakeFx(template, "BR_DC_WindPiercer", 0, true);
            Register(list, map, windFx);
            for (int k = 1; k < impactFx.Length; k++)
            {
                if (!impactFx[k]) impactFx[k] = MakeFx(template, "BR_DC_Impact_" + AmmoAssets[k], k, false);
                Register(list, map, impactFx[k]);
            }
        }

        /// <summary>
        /// Clones the template under root, then turns it into an invisible network carrier. The
        /// clone is inactive while being stripped and is reactivated only after NetworkFx is
        /// attached.
        /// </summary>
        GameObject MakeFx(GameObject template, string id, int element, bool wind)
        {
            GameObject o = Instantiate(template, root.transform, false);
            o.name = id;
            o.SetActive(false);
            // Only ZNetView and any component whose type is named ZSyncTransform survive, so the
            // clone keeps its network identity and transform sync.
            foreach (MonoBehaviour script in o.GetComponentsInChildren<MonoBehaviour>(true))
                if (!(script is ZNetView) && script.GetType().Name != "ZSyncTransform")
                    DestroyImmediate(script);
            foreach (ParticleSystem ps in o.GetComponentsInChildren<ParticleSystem>(true))
            {
                ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                ParticleSystem.MainModule main = ps.main;
                main.playOnAwake = false;
            }
            foreach (AudioSource source in o.GetComponentsInChildren<AudioSource>(true)) { source.Stop(); source.playOnAwake = false; }
            foreach (Light light in o.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (Renderer item in o.GetComponentsInChildren<Renderer>(true)) item.enabled = false;
            foreach (Collider col in o.GetComponentsInChildren<Collider>(true)) col.enabled = false;
            // Rigidbodies are made kinematic without gravity so the carrier does not fall or get
            // pushed.
            foreach (Rigidbody rb in o.GetComponentsInChildren<Rigidbody>(true))
            { rb.isKinematic = true; rb.useGravity = false; }
            ZNetView view = o.GetComponent<ZNetView>();
            if (view)
            {
                // Both flags are set through the reflection helper before the clone is
                // reactivated.
                Set(view, "m_persistent", false);
                Set(view, "m_distant", false);
            }
            o.AddComponent<NetworkFx>().kind = wind ? 0 : element;
            o.SetActive(true);
            return o;
        }

        /// <summary>
        /// Spawns two wind shots side by side. It returns false with a notice, and consumes
        /// nothing, when the effect is missing or either ammo count is below 1.
        /// </summary>
        bool FireWind(Player p, ItemDrop.ItemData d, ZDO z)
        {
            if (!windFx || Count(d, 0) < 1 || Count(d, 1) < 1) { Notice("Gale needs bolts or prefab"); return false; }
            // If the call does not return a bool, the stamina check is skipped and firing
            // continues.
            if (Call(p, "HaveStamina", 18f) is bool affordable && !affordable) { Notice("Gale needs stamina"); return false; }
            Vector3 target = AimTarget(p);
            Vector3 direction = (target - AimAnchor(p)).normalized;
            // Falls back to the camera aim when the aim target sits on the anchor and the
            // direction would be near zero.
            if (direction.sqrMagnitude < .01f) direction = CameraAim(p);
            Vector3 horizontal = Vector3.ProjectOnPlane(direction, Vector3.up).normalized;
            if (horizontal.sqrMagnitude < .01f) horizontal = p.transform.forward;
            Vector3 side = Vector3.Cross(Vector3.up, horizontal).normalized;
            // Shots start 1.25 m up and .9 m ahead, then are offset 1 m to each side along the
            // side vector.
            Vector3 origin = p.transform.position + Vector3.up * 1.25f + horizontal * .9f;
            // Nine entries, so Tier(d) must return 0 to 8.
            float dmg = new float[] { 32, 44, 56, 70, 86, 104, 124, 146, 79 }[Tier(d)];
            List<GameObject> spawned = new List<GameObject>();
            try
            {
                for (int i = 0; i < 2; i++)
                {
                    GameObject shot = Instantiate(windFx, origin + side * (i == 0 ? -1f : 1f), Quaternion.LookRotation(direction));
                    spawned.Add(shot);
                    NetworkFx fx = shot.GetComponent<NetworkFx>();
                    ZNetView shotView = shot.GetComponent<ZNetView>();
                    // Each shot must carry both components and be owned by this client. Otherwise
                    // the whole volley is aborted.
                    if (!fx || !shotView || !shotView.IsValid() || !shotView.IsOwner())
                        throw new InvalidOperationException("Wind network identity missing");
                    fx.InitWind(p, direction, dmg, i);
                }
            }
            catch (Exception e)
            {
                // Every clone spawned so far is removed: through its network view when owned,
                // otherwise by a local Destroy.
                foreach (GameObject shot in spawned)
                    if (shot)
                    {
                        shot.SetActive(false);
                        ZNetView v = shot.GetComponent<ZNetView>();
                        if (v && v.IsValid() && v.IsOwner()) Call(v, "Destroy");
                        else Destroy(shot);
                    }
                Logger.LogError("[BR DC] Wind spawn: " + e);
                Notice("Gale error — see log");
                return false;
            }
            // Costs are paid only after both shots exist: one from each ammo count, 18 stamina,
            // .35 durability (floored at 0), one increment of the ZWind counter on z, and 15
            // noise.
            Store(p, d, 0, Count(d, 0) - 1);
            Store(p, d, 1, Count(d, 1) - 1);
            Call(p, "UseStamina", 18f);
            if (d.m_shared.m_useDurability) d.m_durability = Mathf.Max(0, d.m_durability - .35f);
            z.Set(ZWind, z.GetInt(ZWind) + 1);
            Call(p, "AddNoise", 15f);
            return true;
        }

        /// <summary>
        /// Looks the hashed id up in the scene's private named-prefab dictionary. It returns null
        /// when there is no scene instance or no match.
        /// </summary>
        static GameObject NativeSource(string id)
        {
            Dictionary<int, GameObject> named = ZNetScene.instance
                ? Get(ZNetScene.instance, "m_namedPrefabs") as Dictionary<int, GameObject> : null;
            return named != null && named.TryGetValue(Hash(id), out GameObject source) ? source : null;
        }

        /// <summary>
        /// Replaces the bolt's look with a stripped clone of the looked-up projectile at .48 scale.
        /// Trail renderers stay visible. Any exception is only logged as a warning.
        /// </summary>
        static void CopyModerVisual(GameObject boltPrefab)
        {
            GameObject source = NativeSource("dragon_ice_projectile");
            if (!source) return;
            try
            {
                GameObject visual = Instantiate(source, Instance.root.transform, false);
                visual.SetActive(false);
                foreach (MonoBehaviour script in visual.GetComponentsInChildren<MonoBehaviour>(true))
                    DestroyImmediate(script);
                foreach (Collider col in visual.GetComponentsInChildren<Collider>(true)) DestroyImmediate(col);
                foreach (Rigidbody body in visual.GetComponentsInChildren<Rigidbody>(true)) DestroyImmediate(body);
                foreach (AudioSource audio in visual.GetComponentsInChildren<AudioSource>(true)) DestroyImmediate(audio);
                foreach (Renderer r in boltPrefab.GetComponentsInChildren<Renderer>(true))
                    if (!(r is TrailRenderer)) r.enabled = false;
                visual.name = "BR_DC_ModerIceVisual";
                visual.transform.SetParent(boltPrefab.transform, false);
                visual.transform.localPosition = Vector3.zero;
                visual.transform.localRotation = Quaternion.identity;
                visual.transform.localScale = Vector3.one * .48f;
                visual.SetActive(true);
            }
            catch (Exception e) { if (Instance) Instance.Logger.LogWarning("[BR DC] Moder visual: " + e.Message); }
        }

        /// <summary>
        /// Patches every instance overload of OnHit that has a Collider parameter, each with both
        /// the prefix and the postfix.
        /// </summary>
        void RegisterImpactHook()
        {
            MethodInfo[] targets = typeof(Projectile).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "OnHit" && m.GetParameters().Any(a => a.ParameterType == typeof(Collider))).ToArray();
            foreach (MethodInfo target in targets)
                harmony.Patch(target, prefix: new HarmonyMethod(typeof(Plugin), nameof(ImpactPrefix)),
                    postfix: new HarmonyMethod(typeof(Plugin), nameof(ImpactPostfix)));
            if (targets.Length == 0) Logger.LogWarning("[BR DC] Projectile.OnHit(Collider) not found: elemental FX disabled");
        }

        /// <summary>
        /// Leaves __state null unless this is a mod bolt, owned here, not yet fired, and hitting a
        /// solid non-owner collider. The postfix relies on that null to do nothing.
        /// </summary>
        static void ImpactPrefix(Projectile __instance, object[] __args, ref ImpactState __state)
        {
            if (!Instance || !__instance) return;
            string n = __instance.gameObject.name; int e = 0;
            // The first AmmoAssets name whose prefix matches wins. Index 0 is never tested, so an
            // element of 0 means the projectile is not a mod bolt.
            for (int i = 1; i < AmmoAssets.Length; i++)
                if (n.StartsWith("BR_DC_Bolt_" + AmmoAssets[i], StringComparison.Ordinal)) { e = i; break; }
            if (e == 0) return;
            ZNetView view = __instance.GetComponent<ZNetView>();
            // Only the owner continues, so each impact is handled once across the network.
            if (!view || !view.IsValid() || !view.IsOwner()) return;
            ImpactMark mark = __instance.GetComponent<ImpactMark>();
            if (!mark) mark = __instance.gameObject.AddComponent<ImpactMark>();
            if (mark.fired) return;
            Collider c = __args.OfType<Collider>().FirstOrDefault();
            Character owner = Get(__instance, "m_owner") as Character;
            // Hits on the shooter's own colliders are ignored.
            if (c && owner && c.transform.IsChildOf(owner.transform)) return;
            if (!c || c.isTrigger) return;
            Vector3 p = __instance.transform.position;
            // The first Vector3 argument is taken as the hit point. If there is none, the
            // projectile's own position is used.
            foreach (object a in __args) if (a is Vector3 h) { p = h; break; }
            __state = new ImpactState { element = e, pos = p, mark = mark, attacker = owner as Player,
                directTarget = c.GetComponentInParent<Character>() };
        }

        /// <summary>
        /// Calls the reflected ward check with the position first and every other parameter filled:
        /// "flash" gets false, defaulted ones keep their default, floats get 0 and anything else
        /// gets false. A missing method or any exception denies the blast.
        /// </summary>
        static bool AllowedBlast(Vector3 pos)
        {
            if (wardCheck == null) return false;
            ParameterInfo[] ps = wardCheck.GetParameters();
            object[] args = new object[ps.Length];
            args[0] = pos;
            for (int i = 1; i < ps.Length; i++)
            {
                ParameterInfo p = ps[i];
                if (p.Name == "flash") args[i] = false;
                else if (p.HasDefaultValue) args[i] = p.DefaultValue;
                else if (p.ParameterType == typeof(float)) args[i] = 0f;
                else args[i] = false;
            }
            try { return (bool)wardCheck.Invoke(null, args); } catch { return false; }
        }

        /// <summary>
        /// Breaks rock and built pieces within 2.4 m of the hit, nearest first. It runs only for
        /// the local player's own shots and only where the blast centre passes the ward check.
        /// </summary>
        static void YagluthBlast(ImpactState state)
        {
            if (!state.attacker || state.attacker != Player.m_localPlayer || !AllowedBlast(state.pos)) return;
            HashSet<IDestructible> struck = new HashSet<IDestructible>();
            int solidMask = LayerMask.GetMask("Default", "Default_small", "static_solid", "piece", "piece_nonsolid");
            foreach (Collider col in Physics.OverlapSphere(state.pos, 2.4f, solidMask, QueryTriggerInteraction.Ignore).OrderBy(x => x.bounds.SqrDistance(state.pos)))
            {
                if (!col || col.GetComponentInParent<Character>()) continue;
                IDestructible destructible = col.GetComponentInParent<IDestructible>();
                Component component = destructible as Component;
                // The struck set makes sure a destructible with several colliders is damaged only
                // once.
                if (!component || struck.Contains(destructible)) continue;
                bool structure = component is WearNTear && component.GetComponentInParent<Piece>();
                bool natural = component is MineRock || component is MineRock5 || component is Destructible;
                if (!structure && !natural) continue;
                // Collider.ClosestPoint supports only convex mesh colliders, so concave meshes use
                // their bounds instead.
                Vector3 point = col is MeshCollider mesh && !mesh.convex ? col.bounds.ClosestPoint(state.pos) : col.ClosestPoint(state.pos);
                if (!AllowedBlast(point) || !AllowedBlast(component.transform.position)) continue;
                Vector3 delta = point - state.pos;
                // A blocker between the centre and the contact point cancels the hit unless the
                // blocker is the same object. The ray starts .04 m out, and points closer than
                // about .12 m skip the test.
                if (delta.sqrMagnitude > .015f && Physics.Linecast(state.pos + delta.normalized * .04f, point, out RaycastHit cover,
                        solidMask | LayerMask.GetMask("terrain"), QueryTriggerInteraction.Ignore)
                    && cover.collider.GetComponentInParent<IDestructible>() != destructible) continue;
                HitData hit = new HitData { m_point = point, m_dir = delta.sqrMagnitude > .0001f ? delta.normalized : Vector3.down,
                    m_ranged = true };
                hit.SetAttacker(state.attacker);
                // Structures take 18 blunt damage. Rocks and destructibles take 35 pickaxe damage
                // at tool tier 3 when the field exists.
                if (structure) hit.m_damage.m_blunt = 18;
                else
                {
                    hit.m_damage.m_pickaxe = 35;
                    FieldInfo tier = AccessTools.Field(typeof(HitData), "m_toolTier");
                    if (tier != null) tier.SetValue(hit, Convert.ChangeType(3, tier.FieldType));
                }
                Set(hit, "m_hitCollider", col);
                struck.Add(destructible);
                destructible.Damage(hit);
            }
        }

        /// <summary>
        /// Reads a raw WAV file, skipping a 44-byte header, as 16-bit mono at 32000 Hz. A
        /// 64044-byte file gives 32000 samples, which is one second.
        /// </summary>
        static AudioClip ReloadClip(int type)
        {
            string wav = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets", type == 8 ? "draw.wav" : "latch.wav");
            using (BinaryReader r = new BinaryReader(File.OpenRead(wav)))
            {
                r.BaseStream.Position = 44;
                int n = (int)(r.BaseStream.Length - 44) / 2;
                float[] s = new float[n];
                for (int i = 0; i < n; i++) s[i] = r.ReadInt16() / 32768f;
                AudioClip c = AudioClip.Create("Mythic_" + type, n, 1, 32000, false);
                c.SetData(s, 0);
                return c;
            }
        }

        /// <summary>
        /// Runs only when the prefix stored state for a mark that has not fired yet.
        /// </summary>
        static void ImpactPostfix(Projectile __instance, ImpactState __state)
        {
            if (__state == null || !Instance || !__state.mark || __state.mark.fired) return;
            // If the original OnHit did not register a hit, the mark stays unfired so a later hit
            // can still trigger.
            if (__instance && Get(__instance, "m_didHit") is bool didHit && !didHit) return;
            // The mark is set before the effects run, so this projectile cannot trigger them
            // again.
            __state.mark.fired = true;
            GameObject fx = Instance.impactFx[__state.element];
            if (fx) Instantiate(fx, __state.pos, __instance ? __instance.transform.rotation : Quaternion.identity);
            if (__state.element == 3)
                try { YagluthBlast(__state); }
                catch (Exception e) { Instance.Logger.LogWarning("[BR DC] Yagluth blast: " + e.Message); }
            // Elements 4 and up go to RelicDamage. Elements 1 and 3 also splash nearby characters.
            // Element 2 gets only the effect clone.
            if (__state.element >= 4) RelicDamage(__state);
            else if (__state.element == 1 || __state.element == 3)
            {
                if (__state.attacker)
                {
                    // Lightning uses 1.8 m and 8 damage; fire uses 2.4 m and 18 damage. Distinct
                    // keeps characters with several colliders to one hit.
                    float radius = __state.element == 1 ? 1.8f : 2.4f;
                    foreach (Character c in Physics.OverlapSphere(__state.pos, radius, SolidMask(), QueryTriggerInteraction.Ignore)
                        .Select(x => x.GetComponentInParent<Character>()).Where(x => x).Distinct())
                    {
                        // The direct target is skipped because the projectile's own hit already
                        // struck it.
                        if (c == __state.directTarget || !CanHit(__state.attacker, c)) continue;
                        HitData hit = new HitData();
                        if (__state.element == 1) hit.m_damage.m_lightning = 8;
                        else hit.m_damage.m_fire = 18;
                        hit.m_point = c.transform.position + Vector3.up;
                        hit.m_dir = (c.transform.position - __state.pos).normalized;
                        hit.m_ranged = true;
                        hit.SetAttacker(__state.attacker);
                        c.Damage(hit);
                    }
                }
            }
        }

        /// <summary>
        /// Decides which characters a shot may damage. Players count only when both sides have PVP
        /// on.
        /// </summary>
        static bool CanHit(Player owner, Character c)
        {
            if (!owner || !c || c == owner) return false;
            if (Call(c, "IsDead") is bool dead && dead) return false;
            if (c is Player)
                return Call(owner, "IsPVPEnabled") is bool ownerPvp && ownerPvp
                    && Call(c, "IsPVPEnabled") is bool targetPvp && targetPvp;
            MethodInfo enemy = AccessTools.Method(typeof(BaseAI), "IsEnemy",
                new Type[] { typeof(Character), typeof(Character) });
            // Prefers a static BaseAI.IsEnemy(Character, Character). Without it, any AI character
            // that is not tamed counts, and anything else is refused.
            if (enemy != null && enemy.IsStatic && enemy.ReturnType == typeof(bool))
                return (bool)enemy.Invoke(null, new object[] { owner, c });
            if (c.GetComponent<BaseAI>()) return !(Call(c, "IsTamed") is bool tamed && tamed);
            return false;
        }

        /// <summary>
        /// Returns one of two cached materials: a soft alpha-blended one for dust, or an additive
        /// one for lines and rings. It returns null when none of the shaders can be found.
        /// </summary>
        static Material FxMat(bool soft)
        {
            Material existing = soft ? dustMat : additive;
            if (existing) return existing;
            Shader shader = Shader.Find(soft ? "Legacy Shaders/Particles/Alpha Blended" : "Legacy Shaders/Particles/Additive");
            if (!shader) shader = Shader.Find("Sprites/Default");
            if (!shader) return null;
            Material primitive = new Material(shader);
            if (soft)
            {
                Texture2D cloud = new Texture2D(32, 32, TextureFormat.RGBA32, false);
                Color[] pixels = new Color[32 * 32];
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                    {
                        float dx = (x - 15.5f) / 15.5f, dy = (y - 15.5f) / 15.5f;
                        // Alpha is (1 − r)^1.6 for distance r from the centre. It is near 1 in the
                        // middle, about .33 at r = .5, and 0 at the rim and corners.
                        pixels[y * 32 + x] = new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy)), 1.6f));
                    }
                cloud.SetPixels(pixels);
                cloud.Apply();
                primitive.mainTexture = cloud;
                dustMat = primitive;
            }
            else additive = primitive;
            return primitive;
        }

        /// <summary>
        /// Emits a one-shot puff. Emission is off, so all count particles come from Emit, with four
        /// spare slots.
        /// </summary>
        static void Burst(Vector3 at, Color color, int count, float speed, float size, float life, bool ground = false)
        {
            if (Application.isBatchMode) return;
            Material material = FxMat(true);
            if (!material) return;
            GameObject dust = new GameObject("BR_DC_Dust");
            dust.transform.position = at;
            ParticleSystem ps = dust.AddComponent<ParticleSystem>();
            // The system must be stopped before main.duration can be changed.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = false; main.duration = .15f;
            // Lifetime, speed and size each vary randomly from a fraction of the given value up to
            // the full value.
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * .65f, life);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed * .45f, speed);
            main.startSize = new ParticleSystem.MinMaxCurve(size * .35f, size);
            main.startColor = color; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = count + 4;
            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ground ? ParticleSystemShapeType.Circle : ParticleSystemShapeType.Sphere;
            shape.radius = .18f;
            // The circle is tilted 90° so ground bursts spread flat.
            if (ground) shape.rotation = new Vector3(90, 0, 0);
            ParticleSystem.EmissionModule emission = ps.emission;
            emission.enabled = false;
            ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
            fade.enabled = true;
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
                new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(.6f, .45f), new GradientAlphaKey(0, 1) });
            fade.color = new ParticleSystem.MinMaxGradient(g);
            dust.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
            ps.Play();
            ps.Emit(count);
            // Destroyed .25 s after the longest lifetime, so the last particles finish first.
            Destroy(dust, life + .25f);
        }

        /// <summary>
        /// Adds a world-space line with a single colour, a single width and the additive material.
        /// Two cap vertices round its ends.
        /// </summary>
        static LineRenderer Line(GameObject g, Color col, float width)
        {
            LineRenderer line = g.AddComponent<LineRenderer>();
            line.useWorldSpace = true;
            line.sharedMaterial = FxMat(false);
            line.startColor = col; line.endColor = col;
            line.startWidth = width; line.endWidth = width;
            line.numCapVertices = 2;
            return line;
        }

        /// <summary>
        /// Does nothing without the additive material. The expansion itself is driven by
        /// ExpandingRing.
        /// </summary>
        static void Ring(Vector3 at, Color color, float radius, float duration)
        {
            if (!FxMat(false)) return;
            ExpandingRing ring = new GameObject("BR_DC_Shockwave") { transform = { position = at } }.AddComponent<ExpandingRing>();
            ring.color = color;
            ring.radius = radius;
            ring.duration = duration;
        }

        /// <summary>
        /// Scales a pale blue puff by stage. Stage 1 gives 8 particles at speed .9 and size .32;
        /// stage 3 gives 24 at speed 1.5 and size .48; stage 0 emits nothing.
        /// </summary>
        static void ChargeFlash(Vector3 at, int stage)
        {
            if (Application.isBatchMode) return;
            Color color = new Color(.68f, .9f, 1, .8f);
            Burst(at, color, 8 * stage, .6f + stage * .3f, .24f + stage * .08f, .48f, false);
        }
    }
}
