/*
 * Hangs a short green trail off the cane tip for states to switch on and off. Attach has to run on
 * the model first: it stores the non-emitting TrailRenderer on a CaneTrail at the model root,
 * which is where Set looks, and without it Set does nothing.
 */
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;

namespace PlagueDoctor
{
    /// <summary>
    /// A green after-image off the cane's tip. It stays off until a state switches it on
    /// through <see cref="Set"/>.
    /// </summary>
    internal sealed class CaneTrail : MonoBehaviour
    {
        public TrailRenderer Trail;

        public static void Attach(GameObject model)
        {
            // Inactive children count too, and the first transform named exactly "cane" wins.
            // Without one, the model gets no CaneTrail at all.
            var cane = model.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "cane");
            if (cane == null)
            {
                return;
            }
            var tip = new GameObject("CaneTip");
            tip.transform.SetParent(cane, false);
            // This is a world-space drop scaled by the model's height scale, so at scale 0.5 the
            // tip sits 0.54 units below the cane pivot.
            tip.transform.position = cane.position + Vector3.down * 1.08f * model.transform.lossyScale.y;

            var trail = tip.AddComponent<TrailRenderer>();
            trail.time = 0.18f;
            trail.minVertexDistance = 0.05f;
            trail.widthCurve = AnimationCurve.Linear(0, 0.22f, 1, 0);
            trail.colorGradient = new Gradient
            {
                colorKeys = new[]
                {
                    new GradientColorKey(new Color(0.6f, 1f, 0.4f), 0),
                    new GradientColorKey(new Color(0.2f, 0.7f, 0.1f), 1),
                },
                alphaKeys = new[] { new GradientAlphaKey(0.85f, 0), new GradientAlphaKey(0, 1) },
            };
            trail.sharedMaterial = new Material(Fx.ParticleShader());
            trail.emitting = false;
            model.AddComponent<CaneTrail>().Trail = trail;
        }

        public static void Set(EntityState state, bool on)
        {
            var model = state.outer != null ? state.outer.GetComponent<ModelLocator>()?.modelTransform : null;
            var trail = model != null ? model.GetComponent<CaneTrail>() : null;
            if (trail != null && trail.Trail != null)
            {
                trail.Trail.emitting = on;
            }
        }
    }
}
