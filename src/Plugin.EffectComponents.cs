/*
 * Draws wind-bolt, burst, aura and ring effects as dynamic camera-facing meshes and line
 * renderers, and runs the owner-side movement and hit test of networked wind bolts. WindStrips
 * gathers quads and ribbons between Begin and End into one mesh per strip, with materials cached
 * per texture name; Bloom, ChargeAura and WindFlight each own strips and rebuild them on a
 * throttled timer. NetworkFx writes a bolt's origin, direction and lane to its ZDO so every client
 * can build the same visual. Once the owner's bolt hits or reaches 30 units, the owner writes a
 * stop distance, which each client passes to its WindFlight through SetStop. ValkyrieFxBudget.Live
 * and WindFlight.Live are static counters of live instances.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace EvreRia.DualCrossbows
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Points are given in world space and stored in the child's local space through
        /// InverseTransformPoint, so the mesh follows its parent. Call Begin, then any mix of Puff,
        /// Add, Sweep and Coil, then End. Dispose destroys only the mesh.
        /// </summary>
        private sealed class WindStrips
        {
            private readonly Mesh mesh;

            private readonly Transform space;
            private readonly List<Vector3> vertices;
            private readonly List<Vector2> uv;
            private readonly List<Color> colors;
            private readonly List<int> indices;
            /// <summary>
            /// The camera basis is captured once in Begin, so every primitive in one rebuild faces
            /// the same view.
            /// </summary>
            private Vector3 cameraPosition;
            private Vector3 cameraRight;
            private Vector3 cameraUp;
            /// <summary>
            /// Read when each primitive is added, so a tint change affects only primitives added
            /// after it; each primitive's alpha is multiplied by tint.a.
            /// </summary>
            internal Color tint = new Color(0.97f, 0.99f, 1f, 1f);
            /// <summary>
            /// Scratch buffer shared by Sweep and Coil: they fill all 13 samples (12 segments), and
            /// RibbonPath then reads them.
            /// </summary>
            private readonly Vector3[] curvePoints = new Vector3[13];
            internal WindStrips(Transform parent, string name, string texture = "wind_filament")
            {
                // The strip named "BR cut air" reserves 128 vertices, and all others reserve 4096;
                // index capacity is 1.5 times that, since each 4-vertex quad uses 6 indices. The
                // lists still grow past these sizes.
                var cut = name == "BR cut air";
                var capacity = cut ? 128 : 4096;
                vertices = new List<Vector3>(capacity);
                uv = new List<Vector2>(capacity);
                colors = new List<Color>(capacity);
                indices = new List<int>(cut ? 384 : 6144);
                var root = new GameObject(name);
                root.transform.SetParent(parent, false);
                space = root.transform;
                mesh = new Mesh { name = name };
                mesh.MarkDynamic();
                root.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Materials are shared by every strip using the same texture. One is rebuilt when
                // missing or when Unity's null check reports it destroyed.
                if (!materials.TryGetValue(texture, out var mat) || !mat)
                {
                    var shader = Shader.Find("Sprites/Default");
                    if (!shader || !shader.isSupported)
                        shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
                    // A material is created and cached only when one of the two shaders is
                    // supported.
                    if (shader && shader.isSupported)
                    {
                        mat = new Material(shader);
                        // The textured material is used only as the source of the main texture.
                        var sample = TexturedMat(texture, true);
                        if (sample) mat.mainTexture = sample.mainTexture;
                        if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                        if (mat.HasProperty("_TintColor"))
                            mat.SetColor("_TintColor", Color.white);
                        // 3000 is Unity's Transparent queue, so strips draw after opaque geometry.
                        mat.renderQueue = 3000;
                        materials[texture] = mat;
                    }
                }
                var rend = root.AddComponent<MeshRenderer>();
                rend.sharedMaterial = mat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
            }
            /// <summary>
            /// Clears the previous rebuild's geometry. With no main camera, it assumes a viewer 4
            /// units above the strip and the world axes as the view basis.
            /// </summary>
            internal void Begin()
            {
                vertices.Clear(); uv.Clear(); colors.Clear(); indices.Clear();
                var cam = Camera.main;
                cameraPosition = cam ? cam.transform.position : space.position + Vector3.up * 4f;
                cameraRight = cam ? cam.transform.right : Vector3.right;
                cameraUp = cam ? cam.transform.up : Vector3.up;
            }
            /// <summary>
            /// Adds one camera-facing quad, turned by spin radians within the view plane. a and b
            /// are half-extent axes; with spin 0, a is cameraRight*width/2 and b is
            /// cameraUp*height/2. Nothing is added when alpha is at most .005 or more than 12000
            /// vertices are already stored.
            /// </summary>
            internal void Puff(Vector3 at, float width, float height, float alpha, float spin = 0f)
            {
                if (alpha <= .005f || vertices.Count > 12000) return;
                var c = Mathf.Cos(spin); var s = Mathf.Sin(spin);
                var a = (cameraRight * c + cameraUp * s) * width * .5f;
                var b = (cameraUp * c - cameraRight * s) * height * .5f;
                var start = vertices.Count;
                var col = new Color(tint.r, tint.g, tint.b,
                    Mathf.Clamp01(alpha * tint.a));
                vertices.Add(space.InverseTransformPoint(at - a - b));
                vertices.Add(space.InverseTransformPoint(at + a - b));
                vertices.Add(space.InverseTransformPoint(at - a + b));
                vertices.Add(space.InverseTransformPoint(at + a + b));
                uv.Add(Vector2.zero); uv.Add(Vector2.right);
                uv.Add(Vector2.up); uv.Add(Vector2.one);
                for (var i = 0; i < 4; i++) colors.Add(col);
                // Two triangles over the corners 0 bottom-left, 1 bottom-right, 2 top-left, 3
                // top-right.
                indices.Add(start); indices.Add(start + 2); indices.Add(start + 1);
                indices.Add(start + 1); indices.Add(start + 2); indices.Add(start + 3);
            }
            /// <summary>
            /// Adds a flat spindle from a through b to c, made of three vertex pairs. The side
            /// vector is perpendicular to the chord a to c and to the view ray at b. When those are
            /// parallel, it falls back to the chord crossed with world up, then to world right.
            /// </summary>
            internal void Add(Vector3 a, Vector3 b, Vector3 c, float width, float alpha)
            {
                if (alpha <= .005f || vertices.Count > 12000) return;
                var side = Vector3.Cross(c - a, cameraPosition - b).normalized;
                if (side.sqrMagnitude < .01f)
                    side = Vector3.Cross(c - a, Vector3.up).normalized;
                if (side.sqrMagnitude < .01f) side = Vector3.right;
                var start = vertices.Count;
                var col = new Color(tint.r, tint.g, tint.b, alpha * tint.a);
                for (var i = 0; i < 3; i++)
                {
                    var p = i == 0 ? a : i == 1 ? b : c;
                    var v = i * .5f;
                    // i * .5f is exactly .5 for the middle pair, so only b gets the full width and
                    // the ends get 22 percent.
                    var half = width * (v == .5f ? 1f : .22f);
                    vertices.Add(space.InverseTransformPoint(p - side * half));
                    vertices.Add(space.InverseTransformPoint(p + side * half));
                    uv.Add(new Vector2(v, 0f)); uv.Add(new Vector2(v, 1f));
                    colors.Add(col); colors.Add(col);
                }
                // Four triangles join the three vertex pairs into two quads.
                indices.Add(start); indices.Add(start + 1); indices.Add(start + 2);
                indices.Add(start + 1); indices.Add(start + 3); indices.Add(start + 2);
                indices.Add(start + 2); indices.Add(start + 3); indices.Add(start + 4);
                indices.Add(start + 3); indices.Add(start + 5); indices.Add(start + 4);
            }
            /// <summary>
            /// Turns the 13 curvePoints into a 26-vertex ribbon of 12 quads. The capacity check
            /// covers all 26 vertices, so a ribbon is never cut off partway.
            /// </summary>
            private void RibbonPath(float width, float alpha, float seed)
            {
                if (alpha <= .005f || vertices.Count + 26 > 12000) return;
                var start = vertices.Count;
                for (var i = 0; i < 13; i++)
                {
                    var t = i / 12f;
                    var point = curvePoints[i];
                    // Central difference for the tangent, one-sided at the first and last points.
                    var tangent = curvePoints[Mathf.Min(12, i + 1)] -
                        curvePoints[Mathf.Max(0, i - 1)];
                    var side = Vector3.Cross(tangent, cameraPosition - point).normalized;
                    if (side.sqrMagnitude < .01f)
                        side = Vector3.Cross(tangent, Vector3.up).normalized;
                    if (side.sqrMagnitude < .01f) side = cameraRight;
                    // Sin(t*pi) peaks at mid-ribbon and is floored at .015; raised to .58 this
                    // gives about .09 at the ends and 1 at t=.5. Alpha uses the same taper, so
                    // both ends thin out and fade.
                    var taper = Mathf.Pow(Mathf.Max(.015f,
                        Mathf.Sin(t * Mathf.PI)), .58f);
                    // A seeded sine scales the width between 78 and 100 percent along the length,
                    // so ribbons drawn with different seeds differ.
                    var half = width * .5f * taper *
                        (.78f + .22f * Mathf.Sin(t * 8.5f + seed));
                    var col = new Color(tint.r, tint.g, tint.b,
                        Mathf.Clamp01(alpha * tint.a * taper));
                    vertices.Add(space.InverseTransformPoint(point - side * half));
                    vertices.Add(space.InverseTransformPoint(point + side * half));
                    uv.Add(new Vector2(t, 0f)); uv.Add(new Vector2(t, 1f));
                    colors.Add(col); colors.Add(col);
                    if (i == 0) continue;
                    // q is the first vertex of the previous pair, and q+2, q+3 are the pair just
                    // added.
                    var q = start + (i - 1) * 2;
                    indices.Add(q); indices.Add(q + 1); indices.Add(q + 2);
                    indices.Add(q + 1); indices.Add(q + 3); indices.Add(q + 2);
                }
            }
            /// <summary>
            /// Samples a cubic Bézier through a, b, c, d at 13 even parameter steps, then draws it
            /// as a ribbon. If a equals b and c equals d, the path is the straight segment from a
            /// to d.
            /// </summary>
            internal void Sweep(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                float width, float alpha, float seed)
            {
                if (alpha <= .005f) return;
                for (var i = 0; i < 13; i++)
                {
                    var t = i / 12f;
                    var r = 1 - t;
                    curvePoints[i] = a * r * r * r + b * (3 * r * r * t) +
                        c * (3 * r * t * t) + d * (t * t * t);
                }
                RibbonPath(width, alpha, seed);
            }
            /// <summary>
            /// Samples an arc around center offset by Orbit(a, b, phase), with phase running from
            /// angle to angle+span radians. Radius moves from r0 to r1 with a seeded swing of plus
            /// or minus 7.5 percent. The shift along axis runs from -pitch/2 to +pitch/2, centring
            /// the coil on center, plus a small seeded wobble.
            /// </summary>
            internal void Coil(Vector3 center, Vector3 a, Vector3 b, Vector3 axis,
                float angle, float span, float r0, float r1, float pitch,
                float width, float alpha, float seed)
            {
                if (alpha <= .005f) return;
                for (var i = 0; i < 13; i++)
                {
                    var t = i / 12f; var phase = angle + span * t;
                    var radius = Mathf.Lerp(r0, r1, t) * (1f +
                        .075f * Mathf.Sin(t * 10f + seed));
                    curvePoints[i] = center + Orbit(a, b, phase) * radius +
                        axis * (pitch * (t - .5f) +
                        .025f * Mathf.Sin(t * 8f + seed));
                }
                RibbonPath(width, alpha, seed);
            }
            /// <summary>
            /// Clearing first drops the old triangles, so a shorter vertex list is never referenced
            /// by stale indices.
            /// </summary>
            internal void End()
            {
                mesh.Clear();
                mesh.SetVertices(vertices); mesh.SetUVs(0, uv);
                mesh.SetColors(colors); mesh.SetTriangles(indices, 0);
                mesh.RecalculateBounds();
            }
            /// <summary>
            /// The shared cached material and the child GameObject are left alone; the child goes
            /// away with its parent.
            /// </summary>
            internal void Dispose()
            {
                if (mesh) Destroy(mesh);
            }
            /// <summary>
            /// Static, so the cache is shared by all strips and outlives any single effect.
            /// </summary>
            private static readonly Dictionary<string, Material> materials =
                new Dictionary<string, Material>();
        }

        private sealed partial class Bloom : MonoBehaviour
        {
            /// <summary>
            /// Flattens forward onto the ground plane. A vertical or zero forward normalizes to a
            /// zero vector and is replaced by world forward.
            /// </summary>
            private void Start()
            {
                lines = new WindStrips(transform, "Runes", "wind_filament");
                fog = new WindStrips(transform, "Bloom", "wind_cloud");
                forward = Vector3.ProjectOnPlane(forward, Vector3.up).normalized;
                if (forward.sqrMagnitude < .1f) forward = Vector3.forward;
            }
            /// <summary>
            /// Lifetime depends on k: 1.6 s for 6, 1.12 s for 7, .64 s for 4 and .86 s otherwise.
            /// Geometry is rebuilt at most every .028 s. At t=.5, eased = 1 - .5^4 = .9375 and
            /// alpha = 1 - .25 = .75, so shapes reach full size early and fade late.
            /// </summary>
            private void Update()
            {
                age += Time.deltaTime;
                var total = k == 6 ? 1.6f : k == 7 ? 1.12f :
                    k == 4 ? .64f : .86f;
                if (age >= total)
                {
                    Destroy(gameObject);
                    return;
                }
                if (age < next) return;
                next = age + .028f;
                var t = age / total;
                var eased = 1f - Mathf.Pow(1f - t, 4f);
                var alpha = 1f - t * t;
                var p = transform.position;
                var up = Vector3.up;
                // Horizontal vector perpendicular to the flattened forward.
                var right = Vector3.Cross(up, forward);
                var f = forward;
                lines.Begin(); fog.Begin();
                lines.tint = Color.Lerp(ElementColors[k], Color.white, .23f);
                fog.tint = ElementColors[k];
                // A central smoke puff grows from 1 to 3 units and fades with (1-t)^2, while age
                // sets its spin.
                fog.Puff(p, 1f + eased * 2f, 1f + eased * 2f, .68f * (1f - t) * (1f - t), age);
                if (k == 4)
                {
                    // The ring radius rises and falls over the lifetime, peaking at 1.42 when
                    // t^.62 = .5, about t = .33.
                    var r = 1.42f * Mathf.Sin(Mathf.PI * Mathf.Pow(t, .62f));
                    // Six arcs turning at 3 rad/s in the vertical plane across forward, each also
                    // joined by a chord.
                    for (var i = 0; i < 6; i++)
                    {
                        var a = i * Mathf.PI / 3f + age * 3f;
                        lines.Coil(p, right, up, f, a, .88f, r, r, 0, .09f, alpha, i);
                        var cir = right * Mathf.Cos(a) + up * Mathf.Sin(a);
                        // 2.0944 rad is a third of a turn, so each chord links the point at angle
                        // a to the point 120 degrees ahead. Duplicated control points in Sweep
                        // make the chord straight.
                        var cis = right * Mathf.Cos(a + 2.0944f) +
                            up * Mathf.Sin(a + 2.0944f);
                        var sa = p + cir * r; var sb = p + cis * r;
                        lines.Sweep(sa, sa, sb, sb, .047f, alpha, i);
                    }
                    fog.Puff(p, .47f, 4f * eased, alpha * .9f);
                }
                else if (k == 5)
                {
                    // Eleven streams start at p, rise and arc out; i*2.4 rad spreads their
                    // horizontal directions around the circle. Reach varies with i%4 and arc
                    // height with i%3, and the ends sink by up to .55 units as t goes to 1.
                    for (var i = 0; i < 11; i++)
                    {
                        var a = i * 2.4f;
                        var dir = right * Mathf.Cos(a) + f * Mathf.Sin(a);
                        var q = p + dir * eased * (1 + i % 4 * .48f) +
                            up * (Mathf.Sin(t * Mathf.PI) * (1 + i % 3 * .56f) - t * .55f);
                        lines.Sweep(p, p + up * eased,
                            p + up * eased * 2f + dir * .7f, q, .15f * alpha, alpha, i);
                        fog.Puff(q, .47f, .86f, alpha * .65f, a);
                    }
                }
                else if (k == 6)
                {
                    // Nine spokes at .2222*pi rad steps (40 degrees) close a full circle. Each has
                    // three concentric horizontal arcs at one, two and three thirds of the radius.
                    var r = 2.4f * eased;
                    for (var i = 0; i < 9; i++)
                    {
                        var a = i * Mathf.PI * .2222f;
                        var dir = (right * Mathf.Cos(a) + f * Mathf.Sin(a)) * r;
                        lines.Sweep(p, p + dir * .3f + up * .34f,
                            p + dir * .65f - up * .21f, p + dir, .052f, alpha, i);
                        for (var j = 1; j <= 3; j++)
                            lines.Coil(p, right, f, up, a, .71f,
                                r * j / 3f, r * j / 3f, 0, .04f, alpha, i + j);
                        fog.Puff(p + dir * .75f, .5f, .52f, .52f * alpha, a);
                    }
                }
                else if (k == 7)
                {
                    // A fan of nine blades from i=-4 to 4 in .185 rad steps about forward. i & 1
                    // is 1 for odd i, negative too, so odd blades sit .25*eased closer. Tips are
                    // lower toward the fan's edges.
                    for (var i = -4; i <= 4; i++)
                    {
                        var a = i * .185f;
                        var dir = f * Mathf.Cos(a) + right * Mathf.Sin(a);
                        var hilt = p + dir * (.5f + eased * (2.5f - .25f * (i & 1)));
                        var tip = hilt + up * eased * (1.55f - .18f * Mathf.Abs(i)) + dir * .56f;
                        lines.Sweep(p, p + dir * .44f, hilt, tip, .24f, alpha, i + 4);
                        lines.Sweep(hilt - right * .22f, hilt, tip, tip, .09f, alpha, i + 5);
                        fog.Puff(hilt, .65f, .92f, .65f * alpha, a);
                    }
                }
                else if (k == 8)
                {
                    // Twelve coils at .5236 rad (30 degree) steps on a horizontal ring growing to
                    // radius 3, each rising .45 units along up.
                    for (int i = 0; i < 12; i++)
                    {
                        var a = i * .5236f; var r = 3f * eased;
                        lines.Coil(p, right, f, up, a, .74f, r * .91f, r, .45f, .26f, alpha, i);
                        fog.Puff(
                            p + (right * Mathf.Cos(a) + f * Mathf.Sin(a)) * r,
                            .94f, .64f, alpha * .6f, a);
                    }
                }
                else
                {
                    // Two centres on opposite sides orbit at 9 rad/s. Each carries a wide and a
                    // thin coil of span 10 rad whose height grows to 2.4*eased.
                    for (var i = 0; i < 2; i++)
                    {
                        var a = age * 9 + i * Mathf.PI;
                        var center = p + (right * Mathf.Cos(a) + f * Mathf.Sin(a)) * eased;
                        lines.Coil(center + up * eased,
                            right, f, up, a, 10f, .88f,
                            .09f, 2.4f * eased, .17f, alpha, i);
                        lines.Coil(center + up * eased,
                            right, f, up, a + .9f, 10f, .68f,
                            .08f, 2.4f * eased, .055f, alpha, i + 3);
                        fog.Puff(center + up * eased,
                            1.45f, 3f * eased, alpha * .6f, a);
                    }
                }
                lines.End(); fog.End();
            }
            /// <summary>
            /// Start may not have run before destruction, hence the null-conditional calls.
            /// </summary>
            private void OnDestroy()
            {
                live--;
                lines?.Dispose(); fog?.Dispose();
            }
        }

        internal sealed class ImpactMark : MonoBehaviour
        {
            internal bool fired;
        }

        internal sealed class ImpactState
        {
            internal int element;
            internal Vector3 pos;
            internal ImpactMark mark;
            internal Player attacker;
            internal Character directTarget;
        }

        /// <summary>
        /// kind 0 is a travelling wind bolt; any other kind is passed to ImpactVisual. Only the ZDO
        /// owner moves the bolt, tests hits and deals damage. Other clients only read the stop
        /// distance.
        /// </summary>
        internal sealed class NetworkFx : MonoBehaviour
        {
            public int kind;
            private ZNetView view;
            private Player attacker;
            private Vector3 origin;
            private Vector3 direction;
            private float damage;
            /// <summary>
            /// Distance covered along direction, capped at 30.
            /// </summary>
            private float travel;
            private float born;
            private bool initialized;
            private bool started;
            private bool hasSync;
            private int lane;
            private bool stopped;
            private WindFlight flight;
            /// <summary>
            /// Must run before Start for Start to use these local values instead of the ZDO. Only
            /// the owner writes origin, direction and lane to the ZDO, with stop -1 meaning the
            /// bolt is still flying.
            /// </summary>
            internal void InitWind(Player p, Vector3 d, float value, int index)
            {
                lane = index; attacker = p;
                origin = transform.position; direction = d.normalized;
                damage = value; initialized = true;
                var z = GetComponent<ZNetView>();
                if (z && z.IsValid() && z.IsOwner())
                {
                    var zdo = z.GetZDO();
                    zdo.Set("br.dc.wind.origin", origin);
                    zdo.Set("br.dc.wind.dir", direction);
                    zdo.Set("br.dc.wind.lane", lane);
                    zdo.Set("br.dc.wind.stop", -1f);
                }
            }
            private void Start()
            {
                view = GetComponent<ZNetView>();
                born = Time.time; started = true;
                hasSync = GetComponents<MonoBehaviour>().Any(
                    b => b && b.GetType().Name == "ZSyncTransform");
                // Headless instances build no visuals.
                if (Application.isBatchMode) return;
                if (kind == 0)
                {
                    var o = transform.position; var d = transform.forward;
                    // The spawning side uses its own values. Other clients read the ZDO, falling
                    // back to the transform and lane 0. Lane 0 builds the primary flight.
                    if (initialized) { o = origin; d = direction; }
                    else if (view && view.IsValid())
                    {
                        var zdo = view.GetZDO();
                        o = zdo.GetVec3("br.dc.wind.origin", o);
                        d = zdo.GetVec3("br.dc.wind.dir", d);
                        lane = zdo.GetInt("br.dc.wind.lane", 0);
                    }
                    flight = WindVisual(o, d, lane == 0);
                }
                else ImpactVisual(transform.position, kind, transform.forward);
            }
            /// <summary>
            /// Without a valid view, the object destroys itself locally after 5 s. Every client
            /// polls the stop distance; SetStop returns early once stopAt is non-negative, so
            /// repeated polling has no effect. Non-owners stop there. The owner destroys impacts
            /// after 3.5 s, bolts never initialized or without an attacker after .3 s, and stopped
            /// bolts after 3.1 s.
            /// </summary>
            private void Update()
            {
                if (!started) return;
                if (!view || !view.IsValid())
                {
                    if (Time.time - born > 5f) Destroy(gameObject);
                    return;
                }
                if (kind == 0 && flight)
                {
                    var stop = view.GetZDO().GetFloat("br.dc.wind.stop", -1f);
                    if (stop >= 0f) flight.SetStop(stop);
                }
                if (!view.IsOwner()) return;
                if (kind != 0)
                {
                    if (Time.time - born > 3.5f) Call(view, "Destroy");
                    return;
                }
                if (!initialized || !attacker)
                {
                    if (Time.time - born > .3f) Call(view, "Destroy");
                    return;
                }
                if (stopped)
                {
                    if (Time.time - born > 3.1f) Call(view, "Destroy");
                    return;
                }
                // Advances by WindSpeed per second, clamped to the 30-unit range: from 29 with a
                // 2-unit step, next becomes 30.
                var next = Mathf.Min(30f, travel + Time.deltaTime * WindSpeed);
                var start = origin + direction * travel;
                var end = origin + direction * next;
                Character hit = null; var dist = float.PositiveInfinity;
                // A radius-1 capsule sweeps this frame's segment. Mask ~4 leaves out layer 2, and
                // trigger colliders are ignored.
                var hits = Physics.OverlapCapsule(start, end, 1f, ~4,
                    QueryTriggerInteraction.Ignore);
                for (var i = 0; i < hits.Length; i++)
                {
                    var c = hits[i].GetComponentInParent<Character>();
                    if (!CanHit(attacker, c)) continue;
                    // Projects each collider's point nearest to start onto the path, clamped to
                    // this step, and keeps the nearest accepted Character. With travel 10 and next
                    // 12, a collider projecting at 11.4 wins over one at 11.9.
                    var t = Mathf.Clamp(Vector3.Dot(
                        hits[i].bounds.ClosestPoint(start) - origin,
                        direction), travel, next);
                    if (t < dist) { dist = t; hit = c; }
                }
                if (hit)
                {
                    // The bolt is cut short at the hit distance, so the stop distance matches the
                    // target.
                    next = dist; end = origin + direction * next;
                    var hd = new HitData();
                    // Pierce damage equal to the stored value, aimed one unit above the target's
                    // origin, with push force 12.
                    hd.m_damage.m_pierce = damage;
                    hd.m_point = hit.transform.position + Vector3.up;
                    hd.m_dir = direction; hd.m_pushForce = 12f;
                    hd.m_ranged = true;
                    hd.SetAttacker(attacker);
                    hit.Damage(hd);
                }
                // Moves the rigidbody as well as the transform, so both report the new spot.
                var body = GetComponent<Rigidbody>();
                if (body) body.position = end;
                transform.position = end; travel = next;
                // A bolt stops on its first hit or at full range, so it damages at most one
                // Character. The stop distance goes to the ZDO for other clients and straight to
                // the local flight.
                if (hit || travel >= 30f)
                {
                    stopped = true;
                    view.GetZDO().Set("br.dc.wind.stop", travel);
                    if (flight) flight.SetStop(travel);
                }
            }
        }

        /// <summary>
        /// The ring eases from .2 out to radius with a quadratic ease-out: at u=.5 it has
        /// covered 75 percent. It sits .08 units above the object, fades to transparent, thins from
        /// .16 to .025, and is destroyed once u reaches 1.
        /// </summary>
        internal sealed class ExpandingRing : MonoBehaviour
        {
            internal Color color; internal float radius; internal float duration;
            private LineRenderer line; private float age;
            private void Start()
            {
                // 65 points over 64 steps; the last equals the first, which closes the circle.
                line = Line(gameObject, color, .08f); line.positionCount = 65;
            }
            private void Update()
            {
                age += Time.deltaTime;
                var u = Mathf.Clamp01(age / duration);
                var r = Mathf.Lerp(.2f, radius,
                    1f - Mathf.Pow(1f - u, 2f));
                for (var i = 0; i < 65; i++)
                {
                    float a = i * Mathf.PI * 2f / 64;
                    line.SetPosition(i, transform.position +
                        new Vector3(Mathf.Cos(a) * r, .08f, Mathf.Sin(a) * r));
                }
                var c = color; c.a *= 1f - u; line.startColor = line.endColor = c;
                line.startWidth = line.endWidth = Mathf.Lerp(.16f, .025f, u);
                if (u >= 1f) Destroy(gameObject);
            }
        }

        /// <summary>
        /// Count is idempotent, and OnDestroy gives back only what was counted, never letting Live
        /// fall below zero.
        /// </summary>
        internal sealed class ValkyrieFxBudget : MonoBehaviour
        {
            internal static int Live;
            private bool counted;
            internal void Count()
            {
                if (counted) return;
                counted = true; Live++;
            }
            private void OnDestroy()
            {
                if (!counted) return;
                Live = Mathf.Max(0, Live - 1);
                counted = false;
            }
        }

        /// <summary>
        /// Follows the follow transform and destroys itself once that is gone. Stages 1 to 3 draw
        /// 7, 10 or 13 filaments per hand, with radius and pitch growing per stage. Rebuilds are
        /// capped near 30 per second.
        /// </summary>
        internal sealed class ChargeAura : MonoBehaviour
        {
            private WindStrips lines;
            private WindStrips mist;
            private readonly GameObject[] spin = new GameObject[2];
            private float nextMesh;
            private bool nativeStarted;
            internal Transform follow, left, right;
            internal int stage;
            private void Start()
            {
                lines = new WindStrips(transform,
                    "BR DC Valkyrie violet filaments", "wind_gale_stream");
                mist = new WindStrips(transform, "BR DC black wind", "wind_billow");
                lines.tint = ValkyrieEdge; mist.tint = ShadowWind;
            }
            private void LateUpdate()
            {
                if (!follow) { Destroy(gameObject); return; }
                if (lines == null || mist == null || stage < 1 || Time.time < nextMesh)
                    return;
                nextMesh = Time.time + .03333333f;
                var f = follow.forward;
                var right = follow.right;
                var up = Vector3.up; var t = Time.time;
                var sr = .16f + stage * .055f;
                var n = stage == 1 ? 7 : stage == 2 ? 10 : 13;
                lines.Begin(); mist.Begin();
                for (var h = 0; h < 2; h++)
                {
                    var b = h == 0 ? left : this.right;
                    // The left and right transforms are used when present. Otherwise a point 1.25
                    // up and .3 to each side of follow is used, and both are pushed .43 forward.
                    var o = (b ? b.position :
                        follow.position + up * 1.25f +
                        right * (h == 0 ? -.3f : .3f)) + f * .43f;
                    // Spin objects are requested only on the first drawn pass, since nativeStarted
                    // is set after the loop; a null result is not requested again.
                    if (!nativeStarted)
                        spin[h] = ValkyrieSpin(transform, o,
                            Quaternion.LookRotation(f), .19f, true, 0f, false);
                    if (spin[h])
                    {
                        spin[h].transform.SetPositionAndRotation(o,
                            Quaternion.LookRotation(f) *
                            Quaternion.Euler(90f, 0f, 0f));
                        spin[h].transform.localScale = Vector3.one *
                            (.12f + stage * .045f);
                    }
                    for (var i = 0; i < n; i++)
                    {
                        // Each filament's angle is offset by 2.39996 rad and its cycle by .618, so
                        // neighbours don't line up. As p runs 0 to 1, the radius shrinks from 1.16
                        // to .68 of sr, and alpha peaks at .96 when p is .5.
                        var a = t * (6.7f + stage * .75f) + i * 2.39996f + h;
                        var p = Mathf.Repeat(t * (1.3f + stage * .19f) +
                            i * .618f, 1f);
                        var r = sr * (.68f + .48f * (1f - p));
                        var al = .52f + .44f * Mathf.Sin(p * Mathf.PI);
                        // Every fourth filament is thick and long, other multiples of three are
                        // medium, and the rest are thin.
                        var half = i % 4 == 0 ? .095f :
                            i % 3 == 0 ? .05f : .021f;
                        var span = i % 4 == 0 ? 2.45f : i % 3 == 0 ? 1.8f : 1.15f;
                        lines.Coil(o, right, up, f, a, span,
                            r * 1.28f, r * .6f, .24f + stage * .045f,
                            half, al, i);
                        // Even filaments get a thin companion line, slightly phase-shifted.
                        if (i % 2 == 0)
                            lines.Coil(o, right, up, f, a + .14f,
                                span * .92f, r * 1.22f, r * .62f,
                                .24f + stage * .045f, .009f, al * .85f, i + .3f);
                        // Each filament also gets a mist coil 2.7 times its line width.
                        mist.Coil(o, right, up, f, a +.08f, span, r * 1.35f,
                            r * .63f, .24f + stage * .045f, half * 2.7f,
                            al * .9f, i);
                        if (i % 3 == 0) mist.Puff(o + Orbit(right, up, a) * r,
                            .24f, .16f, .66f * al, a);
                    }
                }
                nativeStarted = true; mist.End(); lines.End();
            }
            private void OnDestroy()
            {
                lines?.Dispose();
                mist?.Dispose();
            }
        }

        internal sealed partial class WindFlight : MonoBehaviour
        {
            /// <summary>
            /// Live goes up in Start, and counted records that. Range 30 matches the bolt's 30-unit
            /// cap, and 13 ground samples at Spacing 2.5 cover 0 to 30.
            /// </summary>
            internal static int Live;
            private bool counted;
            internal Vector3 origin, direction;
            internal bool primary;
            private GameObject head, flightSpin;
            private WindStrips lines;
            private WindStrips mist;
            private WindStrips impactLines;
            private WindStrips impactMist;
            private float age, nextMesh;
            private bool finaleSound;
            private Vector3 endpointGround;
            private int nextNativeWake;
            private const float Speed = 48f;
            private const float Range = 30f;
            private const float Spacing = 2.5f;
            /// <summary>
            /// Only the first call counts. The distance is clamped to 0..30, and stopAt is the time
            /// the head reaches it at Speed, but never earlier than now: 24 units gives .5 s, or .7
            /// s if age is already .7.
            /// </summary>
            internal void SetStop(float distance)
            {
                if (stopAt >= 0f) return;
                stopDistance = Mathf.Clamp(distance, 0f, Range);
                stopAt = Mathf.Max(age, stopDistance / Speed);
            }
            private void Start()
            {
                Live++; counted = true;
                head = ShadowWindCore(transform);
                head.transform.localScale = new Vector3(.19f, .19f, .27f);
                lines = new WindStrips(transform, "BR DC split violet slashes",
                    "wind_gale_stream");
                mist = new WindStrips(transform, "BR DC raven smoke",
                    "wind_billow");
                lines.tint = ValkyrieEdge;
                // Near-black smoke with alpha .98.
                mist.tint = new Color(.025f, .012f, .035f, .98f);
                flightSpin = ValkyrieSpin(transform, origin,
                    Quaternion.LookRotation(direction), .18f, true, .875f, false);
                for (var i = 0; i <= 12; i++) groundSamples.Add(
                    GroundFx(origin + direction * (i * Spacing)));
            }
        }
    }
}
