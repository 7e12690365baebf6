/*
 * Builds the visual pieces of the wind, smoke and fire shot effects and caches the shared ones in
 * static fields so they are created only once. Textured materials come from PNG files in an assets
 * folder beside the plugin assembly. When a shader or file is missing, the code falls back to
 * other shaders or to FxMat. Particle systems are made with emission switched off, so particles
 * appear only when EmitCloud pushes them in. Native game materials, the ValkyrieSpin template and
 * turret clips are looked up lazily and then reused. RollingVortex and EndpointBurst compute
 * per-frame geometry that they pass to WindStrips.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace EvreRia.DualCrossbows
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        #region Particles

        /// <summary>
        /// Returns a new material on each call, so the wrappers below cache the result. Blending is
        /// alpha-blended when soft and additive otherwise. A missing shader or an exception while
        /// reading the PNG falls back to FxMat(soft). If LoadImage returns false, the material is
        /// still returned, just without a texture.
        /// </summary>
        static Material TexturedMat(string name, bool soft)
        {
            Shader shader = Shader.Find(soft
                ? "Legacy Shaders/Particles/Alpha Blended"
                : "Legacy Shaders/Particles/Additive");
            if (!shader) shader = Shader.Find("Sprites/Default");
            if (!shader) return FxMat(soft);

            Material mat = new Material(shader);
            try
            {
                // Path example: an assembly in plugins/X gives plugins/X/assets/wind_ribbon.png.
                string path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "assets", name + ".png");
                Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                // The final true marks the texture non-readable, which frees its CPU-side copy
                // after upload. The 2x2 size is replaced by the image's real size.
                if (ImageConversion.LoadImage(tex, File.ReadAllBytes(path), true))
                {
                    tex.wrapMode = TextureWrapMode.Clamp;
                    mat.mainTexture = tex;
                }
            }
            catch (Exception e)
            {
                // Instance is checked because this can run before the plugin instance exists.
                // Logging is then skipped, but the fallback still happens.
                if (Instance) Instance.Logger.LogWarning("[BR DC] Texture " + name + ": " + e.Message);
                return FxMat(soft);
            }

            // Do not desaturate the authored pixel art: keep the texture's own colour.
            if (mat.HasProperty("_TintColor")) mat.SetColor("_TintColor", Color.white);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            return mat;
        }

        static Material RibbonMat()
        {
            // Unity's overloaded bool test also treats a destroyed material as missing, so a
            // destroyed cache entry is rebuilt on the next call.
            if (!windRibbon) windRibbon = TexturedMat("wind_ribbon", false);
            return windRibbon;
        }
        static Material WindDustMat()
        {
            if (!windDust) windDust = TexturedMat("wind_dust", true);
            return windDust;
        }

        static Material FireMat()
        {
            if (!firePuff) firePuff = TexturedMat("fire_puff", true);
            return firePuff;
        }
        /// <summary>
        /// The line uses the shared ribbon material stretched once along its whole length. The
        /// width is zero at both ends, peaks at 16% of the length, and is still 0.7 at 72%, giving
        /// tapered ribbons with no end caps.
        /// </summary>
        static LineRenderer Ribbon(GameObject g, float width, Color color, int points)
        {
            LineRenderer line = Line(g, color, width);
            line.sharedMaterial = RibbonMat();
            line.positionCount = points;
            line.numCapVertices = 0;
            line.textureMode = LineTextureMode.Stretch;
            line.widthCurve = new AnimationCurve(new Keyframe(0f,0f), new Keyframe(.16f,1f), new Keyframe(.72f,.7f), new Keyframe(1f,0f));
            return line;
        }
        /// <summary>
        /// Builds a looping, world-space system that never emits by itself. Callers feed it with
        /// EmitCloud, and the lifetime, size and colour settings here act as defaults. For life
        /// 1.3, a default lifetime falls between 0.845 and 1.3. For size 0.85, the start size falls
        /// between 0.425 and 0.85.
        /// </summary>
        static ParticleSystem Clouds(GameObject g, Material mat, Color color,
            float size, float life, int max)
        {
            ParticleSystem ps = g.AddComponent<ParticleSystem>();
            // AddComponent can start the system at once, so it is stopped and cleared before the
            // main module is configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life * .65f, life);
            main.startSpeed = 0f;
            main.startSize = new ParticleSystem.MinMaxCurve(size * .5f, size);
            // World simulation space keeps particles where they were emitted even when the parent
            // object moves.
            main.startColor = color; main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = max;
            ParticleSystem.EmissionModule em = ps.emission; em.enabled = false;
            ParticleSystem.ShapeModule sh = ps.shape; sh.enabled = false;
            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            // Constant RGB with opaque-then-quiet alpha.
            Gradient alpha = new Gradient();
            // Alpha rises from 0 to full by 12% of a particle's life, fades to 0.65 at 45%, and
            // reaches 0 at death. The RGB stays white, so the start colour passes through
            // unchanged.
            alpha.SetKeys(new[]{new GradientColorKey(Color.white,0f), new GradientColorKey(Color.white,1f)},
                new[]{new GradientAlphaKey(0f,0f), new GradientAlphaKey(1f,.12f), new GradientAlphaKey(.65f,.45f), new GradientAlphaKey(0f,1f)});
            col.color = new ParticleSystem.MinMaxGradient(alpha);
            ParticleSystem.SizeOverLifetimeModule size2 = ps.sizeOverLifetime;
            size2.enabled = true;
            // Each particle starts at 35% of its size, reaches 90% by a quarter of its life, and
            // ends at 180%, so puffs swell as they fade.
            size2.size = new ParticleSystem.MinMaxCurve(1f,
                new AnimationCurve(new Keyframe(0f,.35f), new Keyframe(.25f,.9f), new Keyframe(1f,1.8f)));
            g.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            ps.Play();
            return ps;
        }

        /// <summary>
        /// The EmitParams override position, velocity, size, lifetime and colour for this one
        /// particle. A null or destroyed system is ignored.
        /// </summary>
        static void EmitCloud(ParticleSystem ps, Vector3 at, Vector3 velocity, float size,
            float life, Color color)
        {
            if (!ps) return;
            ParticleSystem.EmitParams p = new ParticleSystem.EmitParams
            { position = at, velocity = velocity, startSize = size, startLifetime = life, startColor = color };
            ps.Emit(p, 1);
        }

        /// <summary>
        /// Casts down from 1.5 above the point for 5 units, so it finds ground between 1.5 above
        /// and 3.5 below. Example: a point at y=10 over ground at y=8 returns y=8.12. With no hit,
        /// or when neither layer exists (mask 0), it returns y=9.05, that is 0.95 lower.
        /// </summary>
        static Vector3 GroundFx(Vector3 at)
        {
            int mask = LayerMask.GetMask("terrain", "static_solid");
            if (mask != 0 && Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down,
                out RaycastHit hit, 5f, mask, QueryTriggerInteraction.Ignore))
                return hit.point + Vector3.up * .12f;
            return at - Vector3.up * .95f;
        }
        /// <summary>
        /// Returns null in headless batch mode and while 6 or more WindFlight instances are live,
        /// so callers must handle null. A near-zero direction becomes world forward so that
        /// LookRotation gets a valid input.
        /// </summary>
        static WindFlight WindVisual(Vector3 origin, Vector3 direction, bool primary)
        {
            if (Application.isBatchMode) return null;
            if (direction.sqrMagnitude < .001f) direction = Vector3.forward;
            if (WindFlight.Live >= 6) return null;
            GameObject g = new GameObject("BR_DC_WindFlight");
            g.transform.SetPositionAndRotation(origin, Quaternion.LookRotation(direction));
            WindFlight f = g.AddComponent<WindFlight>();
            f.origin = origin; f.direction = direction.normalized; f.primary = primary;
            return f;
        }

        /// <summary>
        /// Stretched particles lengthen along their velocity: lengthScale sets a base length in
        /// proportion to size, and velocityScale adds 0.13 units per unit of speed.
        /// </summary>
        static ParticleSystem StreakLayer(GameObject parent, string name, int max, float life, float stretch)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent.transform, false);
            ParticleSystem ps = Clouds(g, StreakMat(), Color.white, .2f, life, max);
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.lengthScale = stretch;
            r.velocityScale = .13f;
            return ps;
        }
        static ParticleSystem DustLayer(GameObject parent, string name, int max, float life)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent.transform, false);
            return Clouds(g, WindDustMat(), Color.white, .85f, life, max);
        }

        // The useful part of a native vfx Particle System is its renderer's
        // material/texture/shader.  Spawning the native burst would also
        // include unrelated controllers/lights/audio.  Borrow only the gust
        // renderer material and keep our emitter cold between events.
        static Material NativeGustMaterial()
        {
            // Resolution runs only once per session. If no native material was found, every later
            // call gets WindDustMat. A call made before ZNetScene exists returns the fallback
            // without setting the flag, so the lookup is tried again later.
            if (nativeGustResolved) return nativeGustMat ? nativeGustMat : WindDustMat();
            if (!ZNetScene.instance) return WindDustMat();
            nativeGustResolved = true;
            foreach (string prefab in new[] { "vfx_sledge_hit", "vfx_gdking_stomp" })
            {
                GameObject source = NativeSource(prefab);
                if (!source) continue;
                // OrderByDescending on a bool puts renderers whose names contain dust or smoke
                // ahead of the rest.
                foreach (ParticleSystemRenderer r in source.GetComponentsInChildren<ParticleSystemRenderer>(true)
                         .Where(x => x).OrderByDescending(x =>
                         x.name.ToLowerInvariant().Contains("dust") ||
                         x.name.ToLowerInvariant().Contains("smoke")))
                {
                    if (!r) continue;
                    string n = r.name.ToLowerInvariant();
                    string m = r.sharedMaterial ? r.sharedMaterial.name.ToLowerInvariant() : "";
                    // The first match must have a supported shader, a main texture and a non-mesh
                    // render mode, so that it can draw billboard particles in this system.
                    if ((n.Contains("dust") || n.Contains("smoke") || m.Contains("dust") || m.Contains("smoke")) &&
                        r.sharedMaterial && r.sharedMaterial.shader && r.sharedMaterial.shader.isSupported &&
                        r.sharedMaterial.mainTexture && r.renderMode != ParticleSystemRenderMode.Mesh)
                    {
                        nativeGustMat = r.sharedMaterial;
                        if (Instance) Instance.Logger.LogInfo("[BR DC] Wind dust uses native particle material: " + prefab + " / " + r.name);
                        return nativeGustMat;
                    }
                }
            }
            return WindDustMat();
        }
        static ParticleSystem NativeGustLayer(GameObject parent)
        {
            GameObject g = new GameObject("Native Valheim dust / pressure wake");
            g.transform.SetParent(parent.transform, false);
            // Allows up to 96 particles, each 0.45 to 0.9 in size, living 0.845 to 1.3 seconds.
            ParticleSystem ps = Clouds(g, NativeGustMaterial(), Color.white, 0.9f, 1.3f, 96);
            ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return ps;
        }
        static Material StreakMat()
        {
            if (!streakMaterial) streakMaterial = TexturedMat("wind_streak", true);
            return streakMaterial;
        }
        /// <summary>
        /// The mesh and material are built on the first call and then shared by every core. Each
        /// call adds only a new child object. The spindle has 5 rings of 16 vertices each, with
        /// ellipses squashed to 80% height. It runs from z=-1.6 to z=0.65, and the near-zero end
        /// radii make pointed tips.
        /// </summary>
        static GameObject WindCore(Transform parent)
        {
            if (!coreMaterial)
            {
                // Shader.Find returns a real null when a shader is missing, so the ?? chain works
                // here. If none is found, coreMaterial stays unset.
                Shader sh = Shader.Find("Unlit/Color") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Legacy Shaders/Diffuse");
                if (sh) { coreMaterial = new Material(sh); if (coreMaterial.HasProperty("_Color")) coreMaterial.color = new Color(.97f,1,1,1); }
            }
            if (!coreMesh)
            {
                List<Vector3> verts = new List<Vector3>();
                List<int> ix = new List<int>();
                float[] z = { -1.6f, -.75f, -.2f, .3f, .65f };
                float[] r = { .012f, .18f, .31f, .24f, .006f };
                for (int ring = 0; ring < z.Length; ring++)
                    for (int a = 0; a < 16; a++)
                    {
                        float ang = a * Mathf.PI * 2 / 16;
                        verts.Add(new Vector3(Mathf.Cos(ang) * r[ring], Mathf.Sin(ang) * r[ring] * .8f, z[ring]));
                    }
                for (int bands = 0; bands < z.Length - 1; bands++)
                    for (int a = 0; a < 16; a++)
                    {
                        // p0 and p1 are neighbouring vertices on one ring, and q0 and q1 are the
                        // matching vertices on the next ring. The modulo closes the seam between
                        // vertex 15 and vertex 0. Four bands of 16 quads make 128 triangles over
                        // 80 vertices.
                        int p0 = bands * 16 + a, p1 = bands * 16 + (a + 1) % 16, q0 = p0 + 16, q1 = p1 + 16;
                        ix.AddRange(new[] { p0, p1, q0, p1, q1, q0 });
                    }
                coreMesh = new Mesh { name = "BR_DC_WhiteWindSpindle" }; coreMesh.vertices = verts.ToArray(); coreMesh.triangles = ix.ToArray(); coreMesh.RecalculateNormals(); coreMesh.RecalculateBounds();
            }
            GameObject g = new GameObject("Solid white wind core");
            g.transform.SetParent(parent, false);
            g.AddComponent<MeshFilter>().sharedMesh = coreMesh;
            g.AddComponent<MeshRenderer>().sharedMaterial = coreMaterial;
            return g;
        }
        /// <summary>
        /// Gives the point at angle on the circle spanned by a and b. With unit, perpendicular a
        /// and b, angle 0 returns a, and angle π/2 returns b.
        /// </summary>
        static Vector3 Orbit(Vector3 a, Vector3 b, float angle) => a*Mathf.Cos(angle)+b*Mathf.Sin(angle);
        /// <summary>A continuous vortex sheet, not a shower of curved sticks.
        /// Each lobe winds around a major toroidal circle; every pass is
        /// attached to that circle, with mist puffs for volume and a few
        /// inner catches on alternate lobes.</summary>
        static void RollingVortex(WindStrips lines, WindStrips mist, Vector3 center,
            Vector3 a, Vector3 b, Vector3 axis, float radius, float tube, float time,
            float alpha, int lobes, float seed)
        {
            // Nearly invisible frames return at once, so no puffs or strips are queued.
            if (alpha <= .005f) return;
            for (int lobe = 0; lobe < lobes; lobe++)
            {
                // The lobes are evenly spaced and together rotate at 5.7 rad/s. The sheet phase
                // runs at 7.1 rad/s, and each lobe is offset by 2.39996, so neighbouring lobes do
                // not pulse in step.
                float angle = lobe * Mathf.PI * 2 / lobes + time * 5.7f + seed;
                float sheet = time * 7.1f + lobe * 2.39996f + seed;
                // The lobe's distance from center swings by ±34% of tube around radius. Its axial
                // offset is a cosine of the same phase, so the core traces a loop around the tube.
                float layer = radius + tube * .34f * Mathf.Sin(sheet);
                Vector3 toward = Orbit(a, b, angle), tangent = Orbit(a, b, angle + Mathf.PI * .5f);
                Vector3 sheetCore = center + toward * layer + axis * (tube * .42f * Mathf.Cos(sheet));
                mist.Puff(sheetCore, tube * (1.55f + .32f * Mathf.Sin(sheet)), tube * (1.2f + .25f * Mathf.Cos(sheet)), alpha * .73f, angle + sheet * .37f);
                // Even-numbered lobes get an extra inner puff and, below, a thinner inner strip.
                // With an odd lobe count, the last even lobe sits next to lobe 0.
                if (lobe % 2 == 0)
                {
                    Vector3 recirculation = sheetCore - toward * tube * .32f + axis * tube * .25f;
                    mist.Puff(recirculation, tube * 1.25f, tube * .8f, alpha * .5f, -sheet);
                }
                // The pitch shrinks as lobes are added, so strips stay within their own sector.
                // With 6 lobes, pitch is 0.35, so a strip runs from angle-0.77 to angle+0.77.
                float pitch = 2.1f / lobes, ribbonWidth = tube * .11f;
                Vector3 leading = center + Orbit(a,b,angle - pitch * 2.2f) * (layer + tube*.15f) - axis*tube*.25f;
                Vector3 control = sheetCore + tangent * tube * .09f;
                Vector3 trailing = center + Orbit(a,b,angle + pitch*2.2f) * (layer - tube*.19f) + axis*tube*.19f;
                lines.Add(leading, control, trailing, ribbonWidth, alpha * .93f);
                if (lobe % 2 == 0)
                {
                    Vector3 engageA = center + Orbit(a,b,angle - pitch*1.6f) * (layer - tube*.42f);
                    Vector3 elbow = sheetCore - toward * tube * .44f;
                    Vector3 engageB = center + Orbit(a,b,angle + pitch*1.1f) * (layer - tube*.52f) + axis*tube*.48f;
                    lines.Add(engageA, elbow, engageB, ribbonWidth * .55f, alpha * .71f);
                }
            }
        }

        /// <summary>
        /// Clones a copy of a native prefab with its behaviour removed and returns the instance, or
        /// null. It returns null in batch mode, when the plugin, its root or ZNetScene is missing,
        /// or when 18 or more budgeted instances are live.
        /// </summary>
        static GameObject ValkyrieSpin(Transform parent, Vector3 position,
            Quaternion rotation, float scale, bool loop, float life, bool smokeOnly = false)
        {
            if (Application.isBatchMode || !Instance || !Instance.root || !ZNetScene.instance || ValkyrieFxBudget.Live >= 18)
                return null;
            // The template is resolved only once. A missing prefab, an exception or a template
            // without particles leaves it unset for the rest of the session, and later calls
            // return null.
            if (!valkyrieSpinResolved)
            {
                valkyrieSpinResolved = true;
                try
                {
                    GameObject source = NativeSource("fx_fallenfalkyrie_spin");
                    if (!source) { Instance.Logger.LogWarning("[BR DC] Valkyrie spin missing; using shadow ribbons"); return null; }
                    GameObject t = Object.Instantiate(source, Instance.root.transform, false);
                    // The template is kept inactive under root and then stripped. Scripts,
                    // colliders and audio are removed, lights are turned off and rigidbodies
                    // frozen, so only the particle visuals remain.
                    t.SetActive(false);
                    foreach (MonoBehaviour m in t.GetComponentsInChildren<MonoBehaviour>(true))
                        if (m) Object.DestroyImmediate(m);
                    foreach (Collider c in t.GetComponentsInChildren<Collider>(true)) if (c) Object.DestroyImmediate(c);
                    foreach (AudioSource s in t.GetComponentsInChildren<AudioSource>(true)) if (s) Object.DestroyImmediate(s);
                    foreach (Light l in t.GetComponentsInChildren<Light>(true)) if (l) l.enabled = false;
                    foreach (Rigidbody rb in t.GetComponentsInChildren<Rigidbody>(true))
                    { rb.isKinematic = true; rb.useGravity = false; }
                    foreach (ParticleSystem p in t.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        p.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
                        // Each system is capped at 64 particles. Hierarchy scaling makes the
                        // instance's localScale resize the particles as well.
                        var m = p.main; m.playOnAwake = false; m.maxParticles = Mathf.Min(m.maxParticles, 64);
                        m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                    }
                    if (t.GetComponentsInChildren<ParticleSystem>(true).Length == 0) { UnityEngine.Object.Destroy(t); return null; }
                    valkyrieSpinTemplate = t;
                    Instance.Logger.LogInfo("[BR DC] Native Valkyrie spin particles ready");
                }
                catch (Exception e) { Instance.Logger.LogWarning("[BR DC] Valkyrie spin setup: " + e.Message); return null; }
            }
            if (!valkyrieSpinTemplate) return null;
            GameObject g = null;
            try
            {
                g = Object.Instantiate(valkyrieSpinTemplate);
                g.name = "BR_DC_ValkyrieSpin_Local";
                g.transform.SetParent(parent, false);
                // This sets the world position and rotation. Parenting with false only keeps the
                // child's local values until this line overrides them.
                g.transform.SetPositionAndRotation(position, rotation);
                g.transform.localScale = Vector3.one * scale;
                foreach (ParticleSystem p in g.GetComponentsInChildren<ParticleSystem>(true))
                {
                    // Local simulation keeps the emitted particles attached to the instance as it
                    // moves. loop decides whether the effect repeats or plays once.
                    var m = p.main; m.loop = loop; m.playOnAwake = false; m.simulationSpace = ParticleSystemSimulationSpace.Local;
                }
                if (smokeOnly)
                {
                    bool kept = false;
                    foreach (ParticleSystem p in g.GetComponentsInChildren<ParticleSystem>(true))
                    {
                        ParticleSystemRenderer r = p.GetComponent<ParticleSystemRenderer>();
                        // Smoke-only mode matches keywords in each system's name together with its
                        // material name. Example: a system named "Smoke" whose material name
                        // contains "ring" is hidden, because ring and slash exclude a system.
                        string n = (p.name + " " + (r && r.sharedMaterial ? r.sharedMaterial.name : "")).ToLowerInvariant();
                        bool haze = (n.Contains("smoke") || n.Contains("feather") || n.Contains("dust") ||
                                n.Contains("mist") || n.Contains("fog")) && !n.Contains("ring") && !n.Contains("slash");
                        if (r) r.enabled = haze;
                        if (!haze)
                        {
                            var em = p.emission; em.enabled = false;
                        }
                        else kept = true;
                    }
                    // When every system was filtered out, the instance is dropped rather than
                    // returned empty.
                    if (!kept) { Object.Destroy(g); return null; }
                }
                // The budget component is added before activation, so the Live count used in the
                // check above includes this instance.
                g.AddComponent<ValkyrieFxBudget>().Count();
                g.SetActive(true);
                foreach (ParticleSystem p in g.GetComponentsInChildren<ParticleSystem>(false))
                {
                    var r = p.GetComponent<ParticleSystemRenderer>();
                    if (!smokeOnly || (r && r.enabled)) p.Play(false);
                }
                // With life at or below zero the instance is never auto-destroyed, and the caller
                // owns its lifetime.
                if (life > 0) Object.Destroy(g, life);
                return g;
            }
            catch (Exception e)
            {
                if (g) Object.Destroy(g);
                // HashSet.Add returns false for a key already present, so this warning is logged
                // only once per session.
                if (Instance && missingNativeVisuals.Add("BR_DC_ValkyrieSpin_Local")) Instance.Logger.LogWarning("[BR DC] Valkyrie spin instance: " + e.Message);
                return null;
            }
        }
        /// <summary>
        /// Uses the shared spindle mesh with a near-black copy of the core material, which is made
        /// once. If coreMaterial was never created, the spindle keeps the renderer's original
        /// material.
        /// </summary>
        static GameObject ShadowWindCore(Transform parent)
        {
            GameObject g = WindCore(parent);
            if (!shadowHeadMaterial && coreMaterial)
            {
                shadowHeadMaterial = new Material(coreMaterial);
                if (shadowHeadMaterial.HasProperty("_Color")) shadowHeadMaterial.SetColor("_Color", new Color(.025f,.008f,.04f,1));
            }
            if (shadowHeadMaterial) g.GetComponent<MeshRenderer>().sharedMaterial = shadowHeadMaterial;
            return g;
        }
        /// <summary>
        /// Draws one frame of a landing burst at age t. Outside 0 to 1.75 seconds nothing is drawn.
        /// Example: at t=0.275, grow is 0.5, so radius is 0.1+3.1×0.75=2.425. From t=0.55 on, the
        /// radius stays at 3.2.
        /// </summary>
        static void EndpointBurst(WindStrips lines, WindStrips mist, Vector3 at, Vector3 floor, float t)
        {
            if (t < 0 || t > 1.75f) return;
            float grow = Mathf.Clamp01(t / .55f), radius = .1f + 3.1f * (1 - (1 - grow) * (1 - grow));
            // Alpha fades in over the first 0.022 seconds, then falls toward zero at 1.75. At
            // t=0.875 it is about 0.52.
            float alpha = Mathf.Clamp01(t / .022f) * Mathf.Pow(1 - Mathf.Clamp01(t / 1.75f), .95f);
            // Dense Fibonacci clusters, not polar skeleton angles.
            for (int i = 0; i < 42; i++)
            {
                // The y values step evenly from 0.976 down to -0.976, and each step turns by
                // 2.39996 rad, which spreads the 42 directions over a sphere. The ring is the
                // horizontal radius at that height; at i=0 it is about 0.217.
                float y = 1 - 2*(i+.5f)/42, angle = i * 2.39996f + t*2.1f;
                float ring = Mathf.Sqrt(Mathf.Max(0, 1 - y*y));
                Vector3 dir = new Vector3(Mathf.Cos(angle) * ring, y, Mathf.Sin(angle) * ring);
                // The tangent is horizontal and perpendicular to dir. Because |y| never exceeds
                // 0.976, dir is never parallel to up, so normalising never divides by zero.
                Vector3 tan = Vector3.Cross(dir, Vector3.up).normalized;
                Vector3 head = at + dir * radius, coil = at + dir * (radius * .14f);
                Vector3 swirl = at + dir * (radius * .46f) + tan * .4f * grow;
                Vector3 recoil = at + dir * (radius * .82f) - tan * .27f * grow;
                mist.Puff(head, 1.04f + .72f * grow, .86f + .6f * grow, alpha * .98f, angle + t*4);
                mist.Puff(at + dir * radius * .52f, 1.12f + .55f * grow, .92f, alpha * .88f, -angle);
                // The width order matters: i%4 is tested first. So i=0 and i=12 get 0.23, i=3 and
                // i=9 get 0.11, and the rest get 0.04.
                lines.Sweep(coil, swirl, recoil, head, i%4==0?.23f:(i%3==0?.11f:.04f), alpha, i);
                // Same local curvature, shifted along the shell, adds lamellae.
                lines.Sweep(coil + tan * .17f, swirl + tan * .24f, recoil + tan * .17f,
                    head + tan * .12f, i%3==0?.085f:.04f, alpha * .95f, i + 4);
            }
            // Three coil planes of 8 coils each. Plane 1 turns the other way, at -5 rad/s against
            // 6 rad/s. Even coils get the larger length and width values.
            for (int plane = 0; plane < 3; plane++)
            {
                Vector3 nx = plane == 0 ? Vector3.right : plane == 1 ? Vector3.forward : Vector3.right;
                Vector3 ny = plane == 0 ? new Vector3(0,.66f,.75f) : plane == 1 ? new Vector3(.75f,-.66f,0) : Vector3.forward;
                Vector3 nz = Vector3.Cross(nx, ny).normalized;
                for (int i = 0; i < 8; i++)
                {
                    float angle = i*2.39996f + t*(plane==1?-5f:6f) + plane;
                    lines.Coil(at, nx, ny, nz, angle,
                        i%2==0 ? 2.45f : 1.4f, radius*.96f, radius*1.05f, .32f,
                        i%2==0 ? .2f : .065f, alpha * .98f, i + plane);
                }
            }
            // Twenty spokes lie flat on the floor point. Each runs from 35% to 122% of radius and
            // is raised slightly so it does not clip into the ground, with a puff at its outer
            // end.
            for (int i = 0; i < 20; i++)
            {
                float angle = i * Mathf.PI * 2f / 20 + t * .9f;
                Vector3 side = Orbit(Vector3.right, Vector3.forward, angle);
                Vector3 far = floor + side * radius * 1.22f + Vector3.up * .12f;
                Vector3 inner = floor + side * (radius * .35f) + Vector3.up * .06f;
                lines.Sweep(inner, inner + side * .32f, far - side * .25f, far,
                    i % 3 == 0 ? .16f : .045f, alpha * .91f, i);
                mist.Puff(far, 1f + .55f * grow, .53f + .2f * grow, alpha * .94f, angle);
            }
        }
        /// <summary>
        /// Adds a small pale-blue burst just ahead of the muzzle. When NativeVisual's result for
        /// the turret effect is false or null, sound 0 plays instead. Headless batch mode draws
        /// nothing.
        /// </summary>
        static void NormalShotVisual(Vector3 at, Vector3 direction)
        {
            if (Application.isBatchMode) return;
            if (direction.sqrMagnitude < .001f) direction = Vector3.forward;
            Burst(at + direction*.06f, new Color(.76f, .87f, 1, .75f), 6, 1.8f, .087f, .13f, false);
            if (!NativeVisual("fx_turret_fire",at,Quaternion.LookRotation(direction),1.25f,.65f)) PlaySound(at, 0);
        }
        static void CaptureTurretAudio(GameObject source)
        {
            // This runs once. Even an empty result is stored as a non-null array, so later calls
            // return at once.
            if (turretClips != null) return;
            List<AudioClip> clips = new List<AudioClip>();
            foreach (MonoBehaviour m in source.GetComponentsInChildren<MonoBehaviour>(true))
            {
                // Components are matched by type name and read by reflection, whether the field is
                // public or private. If the field is missing, the null-conditional skips that
                // component.
                if (!m || m.GetType().Name != "ZSFX") continue;
                FieldInfo f = m.GetType().GetField("m_audioClips",
                    BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                if (f?.GetValue(m) is AudioClip[] set)
                    foreach (AudioClip c in set) if (c && !clips.Contains(c)) clips.Add(c);
            }
            turretClips = clips.ToArray();
        }

        #endregion
    }

}
