/*
 * The pose modes that DualPose shares through the ZDO, the descending lightning of element 1
 * impacts, and the frame body of WindFlight: the Gale's head runs along its ground samples,
 * redraws its vortex strips, plays the landing burst once at the stop point and then ends.
 */
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace EvreRia.DualCrossbows
{
    public sealed partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Stored as an int in the ZDO. ReloadLeft must follow ReloadRight, since the mode is
        /// ReloadRight plus the reloading hand.
        /// </summary>
        internal enum PoseMode { Idle, Aim, ReloadRight, ReloadLeft, LatchedIdle, Charge, Dodge, Release }

        /// <summary>
        /// A jagged bolt that drops from 14 units above its point in .12 s, fades, and is gone
        /// after .45 s. Live counts the bolts in the scene.
        /// </summary>
        internal sealed class DescendingLightning : MonoBehaviour
        {
            internal static int Live;
            private WindStrips bolt;
            private float age;
            private void Awake() { Live++; }
            private void Update()
            {
                age += Time.deltaTime;
                if (age >= .45f) { Destroy(gameObject); return; }
                if (bolt == null) { bolt = new WindStrips(transform, "BR DC lightning"); bolt.tint = ElementColors[1]; }
                Vector3 ground = transform.position, top = ground + Vector3.up * 14f;
                Vector3 tip = Vector3.Lerp(top, ground, Mathf.Clamp01(age / .12f));
                float alpha = 1f - Mathf.Clamp01((age - .12f) / .33f);
                bolt.Begin();
                for (int i = 0; i < 2; i++)
                {
                    Vector3 kink = new Vector3(Mathf.Sin(age * 60f + i * 2f), 0, Mathf.Cos(age * 47f + i * 3f)) * .6f;
                    bolt.Sweep(top, Vector3.Lerp(top, tip, .33f) + kink, Vector3.Lerp(top, tip, .66f) - kink, tip, i == 0 ? .16f : .06f, alpha, i);
                }
                bolt.End();
            }
            private void OnDestroy() { Live--; bolt?.Dispose(); }
        }

        internal sealed partial class WindFlight : MonoBehaviour
        {
            /// <summary>stopAt stays negative until the first SetStop.</summary>
            private float stopAt = -1f, stopDistance;
            private readonly List<Vector3> groundSamples = new List<Vector3>(13);
            /// <summary>
            /// Without a stop from the bolt, the head stops at Range. The strips are rebuilt at 30
            /// frames a second; the landing burst starts once at the stop, and the flight ends
            /// 1.75 s after it, when EndpointBurst has faded.
            /// </summary>
            private void Update()
            {
                age += Time.deltaTime;
                if (stopAt < 0f && age * Speed >= Range) SetStop(Range);
                bool landed = stopAt >= 0f && age >= stopAt;
                float travel = Mathf.Min(age * Speed, stopAt >= 0f ? stopDistance : Range);
                Vector3 at = origin + direction * travel;
                if (head) head.transform.SetPositionAndRotation(at, Quaternion.LookRotation(direction));
                if (flightSpin) flightSpin.transform.position = at;
                // The primary flight leaves a native smoke wake at each ground sample it passes.
                for (; nextNativeWake < groundSamples.Count && nextNativeWake * Spacing <= travel; nextNativeWake++)
                    if (primary) ValkyrieSpin(transform, groundSamples[nextNativeWake], Quaternion.LookRotation(direction), .3f, false, 1.1f, true);
                if (landed && !finaleSound)
                {
                    finaleSound = true;
                    endpointGround = GroundFx(at);
                    PlaySound(at, 4);
                    if (head) head.SetActive(false);
                    impactLines = new WindStrips(transform, "BR DC endpoint slashes", "wind_gale_stream") { tint = ValkyrieEdge };
                    impactMist = new WindStrips(transform, "BR DC endpoint smoke", "wind_billow") { tint = mist.tint };
                }
                if (landed && age - stopAt > 1.75f) { Destroy(gameObject); return; }
                if (age < nextMesh) return;
                nextMesh = age + 1f / 30f;
                Vector3 a = Vector3.Cross(direction, Vector3.up).normalized;
                if (a.sqrMagnitude < .5f) a = Vector3.right;
                Vector3 b = Vector3.Cross(a, direction).normalized;
                float alpha = landed ? 1f - Mathf.Clamp01((age - stopAt) / .4f) : 1f;
                lines.Begin(); mist.Begin();
                RollingVortex(lines, mist, at, a, b, direction, .55f, .35f, age, alpha, 6, primary ? 0f : 1.3f);
                lines.End(); mist.End();
                if (!landed) return;
                impactLines.Begin(); impactMist.Begin();
                EndpointBurst(impactLines, impactMist, at, endpointGround, age - stopAt);
                impactLines.End(); impactMist.End();
            }
            private void OnDestroy()
            {
                if (counted) { Live--; counted = false; }
                lines?.Dispose(); mist?.Dispose(); impactLines?.Dispose(); impactMist?.Dispose();
            }
        }
    }
}
