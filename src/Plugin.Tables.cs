/*
 * Holds the data tables for crossbow tiers and bolt elements, plus the effect and sound helpers
 * used when bolts fly and land. Tier tables share one index from 0 to 8, and element tables
 * (colors, bonuses, magazines, names, recipes, effect text) share one index from 0 to 9. Impacts
 * first try NativeVisual, which copies a game prefab once, strips its gameplay components, caches
 * it and clones it per hit. When that returns false they draw generated bursts, rings and wind
 * meshes instead. Sounds are synthesized or loaded once per type into a static cache, and the
 * trail components rebuild WindStrips meshes from sampled positions on a timer.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EvreRia.DualCrossbows
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        private readonly Dictionary<string, GameObject> items = new Dictionary<string, GameObject>();
        /// <summary>
        /// One slot per element, sized from AmmoAssets so it stays in step with the element tables.
        /// </summary>
        private readonly GameObject[] projectiles = new GameObject[AmmoAssets.Length];
        private int reloadHand = -1;
        private string status = "";
        private int lastAttached = -1;
        /// <summary>
        /// Per-element slots, indexed like projectiles.
        /// </summary>
        private readonly GameObject[] impactFx = new GameObject[AmmoAssets.Length];

        /// <summary>
        /// Indexed by element, where 0 is the standard bolt; ImpactVisual and FlightArt index it
        /// directly, so an element must lie in 0 to 9.
        /// </summary>
        private static readonly Color[] ElementColors = { new Color(.75f, .63f, .38f), new Color(.12f, .55f, 1f), new Color(.65f, .92f, 1f), new Color(1f, .19f, .04f), new Color(.74f, .37f, 1f), new Color(1f, .37f, .06f), new Color(.68f, 1f, .1f), new Color(.32f, .78f, 1f), new Color(.25f, .91f, .86f), new Color(.08f, 1f, .69f) };
        /// <summary>
        /// Two entries, paired by index with ElementKeys.
        /// </summary>
        private static readonly string[] AmmoKeys = { "br.dc.right", "br.dc.left" };
        private static readonly string[] WeaponIds = { "BR_DualCrossbowsFlint", "BR_DualCrossbowsBronze", "BR_DualCrossbowsIron", "BR_DualCrossbowsSilver", "BR_DualCrossbowsBlackMetal", "BR_DualCrossbowsArcana", "BR_DualCrossbowsFlametal", "BR_DualCrossbowsDeepNorth", "BR_DualCrossbowsSeaDragon" };
        private static readonly string[] TierNames = { "Flint", "Bronze", "Iron", "Silver", "Black Metal", "Arcana", "Flametal", "Deep North", "Sea Dragon" };
        private static readonly string[] TierAssets = { "flint", "bronze", "iron", "silver", "blackmetal", "arcana", "molten", "polar", "nereid" };
        private static readonly float[] TierPierce = { 9, 12, 15.5f, 19.5f, 24, 29, 34.5f, 40.5f, 22 };
        /// <summary>
        /// Per-element bonus, zero for the standard magazine at index 0.
        /// </summary>
        private static readonly float[] ElementBonus = { 0, 16, 16, 18, 21, 24, 18, 25, 16, 22 };
        private static readonly string[] PackIds = { "BR_CrossbowMagazine", "BR_CrossbowMagazineEikthyr", "BR_CrossbowMagazineModer", "BR_CrossbowMagazineYagluth", "BR_CrossbowMagazineSigil", "BR_CrossbowMagazineCinder", "BR_CrossbowMagazineArachne", "BR_CrossbowMagazineRime", "BR_CrossbowMagazineTide", "BR_CrossbowMagazineHydra" };
        private static readonly string[] AmmoNames = { "Standard", "Eikthyr", "Moder", "Yagluth", "Sigil", "Caldera", "Spiderweb", "Rime", "Tide", "Leviathan" };
        private static readonly string[] AmmoAssets = { "normal", "eikthyr", "moder", "yagluth", "sigil", "cinder", "arachne", "rime", "tide", "hydra" };
        private static readonly string[] ElementKeys = { "br.dc.type.right", "br.dc.type.left" };
        /// <summary>
        /// MemberwiseClone is protected on object, so it needs a NonPublic lookup; invoking it
        /// makes a shallow copy of any instance.
        /// </summary>
        private static readonly MethodInfo MemberClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        private static int faced = -1;
        private static int aimCacheFrame = -1;
        /// <summary>
        /// Rows follow the element index and pair with AmmoRecipeCounts by row and column; for
        /// example, row 1 means Wood 20, Flint 20, Resin 4 and GreydwarfEye 4, so both tables need
        /// matching row lengths.
        /// </summary>
        internal static readonly string[][] AmmoRecipeMaterials =
        {
            new[] { "Wood", "Flint" },
            new[] { "Wood", "Flint", "Resin", "GreydwarfEye" },
            new[] { "Wood", "Flint", "FreezeGland", "Obsidian" },
            new[] { "Wood", "Flint", "Coal", "Needle" },
            new[] { "YggdrasilWood", "Eitr", "BlackCore" },
            new[] { "Blackwood", "FlametalNew", "SulfurStone" },
            new[] { "YggdrasilWood", "Bilebag", "Carapace" },
            new[] { "Frostwood", "FreezeGland", "Crystal" },
            new[] { "FineWood", "Chitin", "SerpentScale" },
            new[] { "YggdrasilWood", "SerpentScale", "Eitr" }
        };
        internal static readonly int[][] AmmoRecipeCounts =
        {
            new[] { 20, 20 }, new[] { 20, 20, 4, 4 }, new[] { 20, 20, 2, 4 }, new[] { 20, 20, 6, 2 },
            new[] { 6, 2, 1 }, new[] { 6, 2, 2 }, new[] { 6, 1, 3 }, new[] { 6, 3, 2 }, new[] { 6, 3, 1 }, new[] { 6, 2, 1 }
        };
        private static readonly Color HudCyan = new Color(.65f, .96f, 1f);
        private static readonly Color HudAmber = new Color(1f, .67f, .22f);
        private static readonly Color HudGreen = new Color(.2f, 1f, .65f);
        /// <summary>
        /// Player-facing text per element, in the same order as AmmoNames.
        /// </summary>
        private static readonly string[] EffectNames = { "Standard bolt.", "Lightning strike.", "Leaves a trail of ice.", "A 2.4 m fire blast also damages rocks, ore deposits and structures, including your own.", "A sigil strikes a second enemy within 5 m.", "Lava splash with a 2.7 m radius.", "Venomous web with a 2.4 m radius.", "Ice shards pierce a cone behind the target.", "A wave knocks back enemies within 3 m.", "Twin vortices strike up to two nearby targets within 4 m." };
        private static readonly AudioClip[] voices = new AudioClip[6];
        /// <summary>
        /// Cache indexed by PlaySound's type argument, filled lazily on first play of each type.
        /// </summary>
        private static readonly AudioClip[] sounds = new AudioClip[10];
        /// <summary>
        /// Picks a static PrivateArea.CheckAccess overload that returns bool, takes a Vector3
        /// first, and has only optional, float or bool parameters after it, so it can be called by
        /// reflection; it is null when no overload fits.
        /// </summary>
        private static readonly MethodInfo wardCheck = typeof(PrivateArea).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).FirstOrDefault(m => m.Name == "CheckAccess" && m.ReturnType == typeof(bool) && m.GetParameters().Length > 0 && m.GetParameters()[0].ParameterType == typeof(Vector3) && m.GetParameters().Skip(1).All(p => p.HasDefaultValue || p.ParameterType == typeof(float) || p.ParameterType == typeof(bool)));
        /// <summary>
        /// Stripped prefab copies keyed by prefab name, shared by every later spawn of that effect.
        /// </summary>
        private static readonly Dictionary<string, GameObject> nativeVisuals = new Dictionary<string, GameObject>();
        /// <summary>
        /// Names that failed once, so the lookup and its warning happen a single time per name.
        /// </summary>
        private static readonly HashSet<string> missingNativeVisuals = new HashSet<string>();
        private static readonly Color ShadowWind = new Color(.055f, .025f, .075f, .95f);
        private static readonly Color ValkyrieEdge = new Color(.91f, .38f, .76f, .91f);

        /// <summary>
        /// Restarts any audio source with a clip on the spawned effect; only when none exists does
        /// it play a random captured turret clip, or else synthesized sound type 0.
        /// </summary>
        private static void PlayTurretAudio(GameObject g)
        {
            bool any = false;
            foreach (AudioSource source in g.GetComponentsInChildren<AudioSource>(false))
                if (source.clip) { if (!source.isPlaying) source.Play(); any = true; }
            if (!any)
            {
                if (turretClips != null && turretClips.Length > 0) AudioSource.PlayClipAtPoint(turretClips[UnityEngine.Random.Range(0, turretClips.Length)], g.transform.position, 0.8f);
                else PlaySound(g.transform.position, 0);
            }
        }

        /// <summary>
        /// Returns false in batch mode, before the plugin root or scene exists, or for a name
        /// already known to fail; callers use that to draw their own fallback.
        /// </summary>
        private static bool NativeVisual(string id, Vector3 at, Quaternion rotation, float life, float scale = 1)
        {
            if (Application.isBatchMode || !Instance || !Instance.root || !ZNetScene.instance || missingNativeVisuals.Contains(id)) return false;
            try
            {
                // The second test catches a cached copy that Unity has destroyed, so it gets
                // rebuilt.
                if (!nativeVisuals.TryGetValue(id, out GameObject shared) || !shared)
                {
                    // Reads the scene's private prefab table through reflection; its keys are the
                    // hashes of the prefab names.
                    var prefabs = Get(ZNetScene.instance, "m_namedPrefabs") as Dictionary<int, GameObject>;
                    if (prefabs == null || !prefabs.TryGetValue(Hash(id), out GameObject original) || !original)
                    {
                        if (missingNativeVisuals.Add(id)) Instance.Logger.LogWarning("[BR DC] Native FX missing: " + id);
                        return false;
                    }
                    // Done on the original prefab, because the copy loses all its MonoBehaviours
                    // below.
                    if (id == "fx_turret_fire") CaptureTurretAudio(original);
                    shared = UnityEngine.Object.Instantiate(original, Instance.root.transform, false);
                    // Kept inactive while stripped, then reactivated so later clones spawn active.
                    shared.SetActive(false);
                    // A native snapshot can contain the spawner's scripts/colliders/bodies. Keep the
                    // renderer/particle rig as the asset, but disconnect every live gameplay authority.
                    foreach (var behaviour in shared.GetComponentsInChildren<MonoBehaviour>(true)) UnityEngine.Object.DestroyImmediate(behaviour);
                    foreach (var fxCollider in shared.GetComponentsInChildren<Collider>(true)) fxCollider.enabled = false;
                    foreach (var body in shared.GetComponentsInChildren<Rigidbody>(true)) { body.isKinematic = true; body.useGravity = false; }
                    shared.SetActive(true);
                    nativeVisuals[id] = shared;
                }
                // Each call clones the stripped cached copy, not the game prefab.
                var instance = UnityEngine.Object.Instantiate(shared, at, rotation);
                // Multiplies the prefab's own scale; IceRemnants passes .65 to shrink the ice hit.
                instance.transform.localScale *= scale;
                // The loop reaches every child system, so Play without children is enough for
                // each.
                foreach (var particle in instance.GetComponentsInChildren<ParticleSystem>(false)) particle.Play(false);
                if (id == "fx_turret_fire") PlayTurretAudio(instance);
                UnityEngine.Object.Destroy(instance, life);
                return true;
            }
            catch (Exception e)
            {
                if (missingNativeVisuals.Add(id)) Instance.Logger.LogWarning("[BR DC] Native FX " + id + ": " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Shadow echo behind a moving transform, living .98 s. For the first .43 s it samples
        /// follow every .045 s, keeping up to 10 points, and rebuilds two strip meshes about 30
        /// times a second. Live counts started instances.
        /// </summary>
        internal sealed class ShadowTrail : MonoBehaviour
        {
            internal static int Live;
            private readonly List<Vector3> points = new List<Vector3>(10);
            private readonly List<float> times = new List<float>(10);
            internal Transform follow;
            private WindStrips smoke, streak;
            private float age, next, nextMesh;
            private bool counted;
            private Vector3 previous, travel;
            private void Start()
            {
                Live++; counted = true;
                previous = follow ? follow.position : transform.position;
                travel = follow ? follow.right : Vector3.right;
                smoke = new WindStrips(transform, "Dark RPG shadow echoes", "wind_cloud");
                smoke.tint = new Color(.025f, .032f, .045f, 1f);
                streak = new WindStrips(transform, "Torn dark motion ribbons", "wind_ragged");
                streak.tint = new Color(.055f, .065f, .082f, 1f);
                points.Add(previous); times.Add(0);
            }
            private void Update()
            {
                age += Time.deltaTime;
                if (smoke == null || streak == null) return;
                // Checked before sampling, so no work is done on the frame the object dies.
                if (age >= .98f) { Destroy(gameObject); return; }
                if (age < .43f && follow && Time.time >= next)
                {
                    next = Time.time + .045f;
                    Vector3 at = follow.position, motion = at - previous;
                    // Moves under 5 cm are ignored, so travel keeps its last direction while the
                    // target stands still.
                    if (motion.sqrMagnitude > .0025f)
                    {
                        travel = motion.normalized;
                        // Caps the list at 10; over .43 s at .045 s spacing the samples would
                        // otherwise reach about the same count.
                        if (points.Count < 10) { points.Add(at); times.Add(age); }
                        previous = at;
                    }
                }
                if (age < nextMesh) return;
                nextMesh = age + .033333335f;
                smoke.Begin(); streak.Begin();
                for (int i = 0; i < points.Count; i++)
                {
                    // Fade runs from 1 at sample time to 0 after .66 s; a point sampled at .2 s
                    // drawn at age .53 has dt .33 and f .5.
                    float dt = age - times[i], f = Mathf.Clamp01(1f - dt / .66f);
                    if (f <= 0) continue;
                    var c = points[i];
                    var side = Vector3.Cross(Vector3.up, travel).normalized;
                    for (int j = 0; j < 4; j++)
                    {
                        var up = c + Vector3.up * (.28f + j * .37f + dt * .15f) + side * Mathf.Sin(i * 1.7f + j) * .12f;
                        smoke.Puff(up, .55f + dt * .6f, .68f + dt * .38f, f * (j == 2 ? .9f : .68f), j * .31f + i * .23f);
                        var tail = up - travel * (.7f + j * .16f + dt * .7f);
                        var head = up + travel * .22f;
                        streak.Add(tail, Vector3.Lerp(tail, head, .5f) + Vector3.up * .12f, head, .1f + j * .018f, f * .91f);
                    }
                    // Tint switches to violet for the two side sweeps and is set back before the
                    // next point's streaks.
                    streak.tint = new Color(.53f, .46f, .91f, 1f);
                    for (int side2 = 0; side2 < 2; side2++)
                    {
                        float s = side2 == 0 ? 1 : -1;
                        var lift = c + Vector3.up * (.38f + side2 * .62f) + side * s * .34f;
                        streak.Sweep(lift - travel * 1.25f, lift - travel * .82f + side * s * .32f, lift - travel * .29f + Vector3.up * .21f, lift, .042f, f * .71f, i + side2);
                    }
                    streak.tint = new Color(.055f, .065f, .082f, 1f);
                }
                smoke.End(); streak.End();
            }
            /// <summary>
            /// counted guards against an instance destroyed before Start lowering Live, and Max
            /// keeps the count from going negative.
            /// </summary>
            private void OnDestroy() { if (counted) Live = Mathf.Max(0, Live - 1); smoke?.Dispose(); streak?.Dispose(); }
        }
        /// <summary>
        /// Wind wake behind a flying bolt, rebuilt every .028 s and coloured by element.
        /// </summary>
        internal sealed class FlightArt : MonoBehaviour
        {
            public int element;
            private Vector3 prev;
            private float born, next;
            private WindStrips wisps;
            private void Start() { prev = transform.position; born = Time.time; }
            private void LateUpdate()
            {
                if (Time.time < next) return;
                next = Time.time + .028f;
                var at=transform.position; var move=at-prev; prev=at;
                // Stops on under 2 cm of movement per tick, after 3 s, with no main camera, or
                // beyond 50 m from it (2500 is 50 squared); it clears the mesh once and disables
                // itself.
                if(move.sqrMagnitude<.0004f||Time.time-born>3f||!Camera.main||(Camera.main.transform.position-at).sqrMagnitude>2500f){if(wisps!=null){wisps.Begin();wisps.End();enabled=false;}return;}
                if(wisps==null)wisps=new WindStrips(transform,"BR cut air","wind_filament");
                // The side vector falls back to world right when flight is near vertical and the
                // cross product vanishes.
                var f=move.normalized; var side=Vector3.Cross(f,Vector3.up).normalized; if(side.sqrMagnitude<.01f)side=Vector3.right; var up=Vector3.Cross(side,f);
                // The wake grows at 50 m per second of age up to 1.55 m for the standard bolt and
                // 2.55 m otherwise; at .02 s it is 1 m.
                float age=Time.time-born,length=Mathf.Min(age*50f,element==0?1.55f:2.55f);
                wisps.Begin();
                wisps.tint=Color.Lerp(ElementColors[element],Color.white,.4f);
                // Elements 4 and up draw through RelicWake and skip the coils.
                if(element>=4){RelicWake(wisps,element,at,f,side,up,age,length);wisps.End();return;}
                // The standard bolt gets 2 coils and others 4; element 2 spins slower and looser,
                // and element 3 uses the widest radius.
                for(int s=0;s<(element==0?2:4);s++)
                {float phase=s*2.4f+age*(element==2?7:22),r=element==0?.065f:(element==3?.155f:.107f);
                 wisps.Coil(at-f*(length*.5f),side,up,-f,phase,element==2?1.1f:3.85f,.016f,r,length,.016f,.78f,s);
                 // Element 1 adds a jittering streak from the bolt to the wake's end.
                 if(element==1){Vector3 tip=at-f*length*.46f+(side*Mathf.Sin(phase*8f)+up*Mathf.Cos(phase*11f))*.142f;wisps.Add(at,tip,at-f*length,.024f,.91f);}
                }
                wisps.End();
            }
            private void OnDestroy() { wisps?.Dispose(); }
        }

        internal sealed partial class DualPose : MonoBehaviour
        {
            /// <summary>
            /// Both are taken in Awake from the same GameObject.
            /// </summary>
            private Player p; private ZNetView view;
            private Transform ru, rl, rh, lu, ll, lh, chest;
            private int lastShot, lastLatch, lastVolley, lastEvade, lastReload, lastMode, lastCharge, lastWind;
            private float rightKick, leftKick, pace, run, raise, roll, lean, visualReloadAt;
            private int dodgeSide;
            private bool found, twisted, synced, volleySet;
            private float nextProbe, focus, poseBlend;
            private Vector3 poleL, poleR, previous, filtered;
            private Quaternion original, applied;
            private ChargeAura aura;
            private Transform rightModel, leftModel;
            private void Awake() { p = GetComponent<Player>(); view = GetComponent<ZNetView>(); }
            /// <summary>
            /// Prefers the humanoid Animator mapping, then searches all child transforms, including
            /// inactive ones, for a name that matches case-insensitively or ends in ":" plus the
            /// name; for example "rig:RightHand" matches "RightHand". It returns null when nothing
            /// matches.
            /// </summary>
            private Transform Bone(Animator a, HumanBodyBones b, params string[] names)
            {
                if (a && a.isHuman) { Transform h = a.GetBoneTransform(b); if (h) return h; }
                return GetComponentsInChildren<Transform>(true).FirstOrDefault(t => names.Any(n => string.Equals(n, t.name, StringComparison.OrdinalIgnoreCase) || t.name.EndsWith(":" + n, StringComparison.OrdinalIgnoreCase)));
            }
        }

        /// <summary>
        /// Plays the synthesized stage sound, and at stage 3 also layers a clip taken from a game
        /// effect.
        /// </summary>
        private static void PlayChargeSound(Vector3 pos, int stage)
        {
            if (Application.isBatchMode) return;
            PlaySound(pos, stage);
            if (!valkyrieAudioResolved && ZNetScene.instance)
            {
                // Set before the lookup, so a failed search is not repeated.
                valkyrieAudioResolved = true;
                try
                {
                    GameObject fx = NativeSource("fx_fallenfalkyrie_spin");
                    if (fx)
                    {
                        foreach (AudioSource audio in fx.GetComponentsInChildren<AudioSource>(true))
                            if (audio.clip) { valkyrieChargeClip = audio.clip; break; }
                        if (!valkyrieChargeClip)
                        {
                            foreach (var component in fx.GetComponentsInChildren<MonoBehaviour>(true))
                                if (component && component.GetType().Name == "ZSFX")
                                {
                                    // The fallback reads the clip list of a component whose type
                                    // is named ZSFX through reflection.
                                    FieldInfo f = component.GetType().GetField("m_audioClips", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                                    if (f != null && f.GetValue(component) is AudioClip[] clips) { valkyrieChargeClip = clips.FirstOrDefault(c => c); if (valkyrieChargeClip) break; }
                                }
                        }
                    }
                }
                catch (Exception) { }
            }
            if (valkyrieChargeClip && stage == 3) AudioSource.PlayClipAtPoint(valkyrieChargeClip, pos, .4f);
        }

        /// <summary>
        /// Types 8 and 9 come from ReloadClip; every other type from 0 to 7 is synthesized on first
        /// use as 24 kHz mono, cached, and replayed after that.
        /// </summary>
        private static void PlaySound(Vector3 pos, int type)
        {
            if (Application.isBatchMode || type < 0 || type >= sounds.Length) return;
            try
            {
                if (type == 8 || type == 9)
                {
                    if (!sounds[type]) sounds[type] = ReloadClip(type);
                    AudioSource.PlayClipAtPoint(sounds[type], pos, type == 8 ? .85f : .68f);
                    return;
                }
                if (sounds[type]) { AudioSource.PlayClipAtPoint(sounds[type], pos, type == 0 ? .65f : .8f); return; }
                int rate = 24000;
                // Durations are .23 s for type 0, 1.1 s for types 1 and 2, .9 s for type 3, .55 s
                // for type 4 and .48 s otherwise; type 0 therefore has 24000 × .23 = 5520 samples.
                float duration = type == 0 ? .23f : (type <= 3 ? (type == 3 ? .9f : 1.1f) : (type == 4 ? .55f : .48f));
                int n = (int)(rate * duration);
                var data = new float[n];
                // Seeded per type, so a rebuilt clip is identical.
                var random = new System.Random(971 + type);
                float phase = 0;
                for (int i = 0; i < n; i++)
                {
                    float t = (float)i / rate, noise = (float)(random.NextDouble() * 2 - 1);
                    // Per-sample frequency. Type 0 falls from 455 Hz toward 175 Hz; types 1 to 3
                    // rise from 55 + 33·type, so type 1 starts at 88 Hz and climbs 130 Hz per
                    // second.
                    float start = type == 0 ? 175 + 280 * Mathf.Exp(-t * 45) : type == 9 ? 440 : (type == 8 ? 105 + t * 260 : (type <= 3 ? 55 + type * 33 + t * (95 + type * 35) : (type == 6 ? 330 : (type == 5 ? 58 : (type == 4 ? 90 + 180 * Mathf.Exp(-t * 6) : 74)))));
                    // Accumulating phase keeps the wave continuous while the frequency changes.
                    phase += start * 2 * Mathf.PI / rate;
                    // Types 1 to 3 and 8 use one sine hump over the clip; the rest decay
                    // exponentially, fastest for types 0 and 9.
                    float envelope = type >= 1 && type <= 3 ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / duration)) * (.48f + type * .1f) : (type == 8 ? Mathf.Sin(Mathf.PI * Mathf.Clamp01(t / duration)) * .65f : Mathf.Exp(-t * (type == 0 || type == 9 ? 18 : 7)));
                    float click = noise * Mathf.Exp(-t * 90) * .38f;
                    float sampleValue = type >= 1 && type <= 3
                        ? Mathf.Sin(phase) * .16f + Mathf.Sin(phase * .51f) * .2f + noise * .32f * (.65f + .35f * Mathf.Sin(t * (18 + type * 7)))
                        : Mathf.Sin(phase) * .24f + Mathf.Sin(phase * 2.013f) * .13f + noise * (type == 0 ? .1f : .32f);
                    // Min(1, t·900) ramps the first 1.1 ms in to avoid a start click, and the
                    // clamp keeps samples within the clip's -1 to 1 range.
                    data[i] = Mathf.Clamp((sampleValue * envelope + click) * Mathf.Min(1, t * 900), -1, 1);
                }
                var clip = AudioClip.Create("BR_DC_SFX_" + type, n, 1, rate, false);
                clip.SetData(data, 0);
                sounds[type] = clip;
                AudioSource.PlayClipAtPoint(clip, pos, type == 0 ? .65f : .8f);
            }
            catch (Exception e) { if (Instance) Instance.Logger.LogWarning("[BR DC] SFX: " + e.Message); }
        }
        private static void Lightning(Vector3 at)
        {
            // No new bolt is spawned while 12 are live.
            if (DescendingLightning.Live >= 12) return;
            var o = new GameObject("BR_DC_DescendingLightning"); o.transform.position = at; o.AddComponent<DescendingLightning>();
        }
        /// <summary>
        /// Plays the game's ice hit, then places three shards .65 m out, 2.39 rad apart; any shard
        /// prefab that fails is replaced by a wind core destroyed after 2 s.
        /// </summary>
        private static void IceRemnants(Vector3 at)
        {
            NativeVisual("vfx_dragon_ice_hit", at, Quaternion.identity, 2f, .65f);
            for (int n = 0; n < 3; n++)
            {
                // GroundFx sets the shard position from the ring point.
                var position = GroundFx(at + new Vector3(Mathf.Cos(n * 2.39f) * .65f, 0, Mathf.Sin(n * 2.39f) * .65f));
                if (!NativeVisual("IceShard_0" + (n + 1), position, Quaternion.Euler(0, n * 120, 0), 2f, .2f))
                {
                    GameObject o = WindCore(null);
                    o.name = "BR_DC_IceRemnant"; o.transform.position = position + Vector3.up * .35f; o.transform.rotation = Quaternion.Euler(-90 + n * 8, 0, n * 15); o.transform.localScale = new Vector3(.65f, .65f, .52f + n * .14f); Destroy(o, 2);
                }
            }
        }
        private static void MeteorFlash(Vector3 at) { NativeVisual("vfx_ImpDeath", at, Quaternion.identity, 2.4f, 1f); }

        /// <summary>
        /// kind is the element index; 4 and up go to RelicImpact, and 1 to 3 share a burst and ring
        /// before their own effects.
        /// </summary>
        private static void ImpactVisual(Vector3 at, int kind, Vector3 direction)
        {
            if (kind >= 4) { RelicImpact(at, kind, direction); return; }
            if (kind >= 1 && kind <= 3)
            {
                Burst(at, Color.Lerp(ElementColors[kind], Color.white, .5f), 12, 4, .135f, .26f, false);
                Ring(at, ElementColors[kind], kind == 3 ? 1.6f : 1.13f, .24f);
            }
            if (kind == 1) Lightning(at);
            else if (kind == 2) { IceRemnants(at); Ring(at, new Color(.94f, .99f, 1, .95f), 3f, .65f); Ring(at, new Color(.55f, .84f, 1, .75f), 2.3f, .48f); Burst(at, new Color(.95f, .99f, 1, .85f), 55, 5, .7f, 1.15f, true); Burst(at, new Color(.7f, .9f, 1, .8f), 18, 2.5f, .28f, .8f, false); }
            else if (kind == 3) { MeteorFlash(at); Ring(at, new Color(1, .58f, .13f), 2.4f, .37f); Burst(at, new Color(1, .36f, .04f), 34, 6, .23f, .59f, true); Burst(at + Vector3.up * .21f, new Color(1, .82f, .47f), 16, 4.7f, .13f, .35f, false); }
            // Sound type is kind + 4, so kinds 0 to 3 play types 4 to 7; kind 1 plays type 5.
            PlaySound(at, kind + 4);
        }
    }
}
