/*
 * Plays and stops states on the character model's Animator for the entity states. Play sets the
 * attackRate parameter and plays the first matching state it finds; Stop cross-fades a layer back
 * to Empty, after which LayerFader lowers that layer's weight.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace PlagueDoctor.States
{
    internal static class Anim
    {
        private static readonly int AttackRate = Animator.StringToHash("attackRate");

        public static void Play(EntityState state, string layer, params string[] names) =>
            Play(state, layer, 1f, names);

        public static void Play(EntityState state, string layer, float rate, params string[] names)
        {
            // Any missing link from body to Animator makes the call do nothing.
            Animator animator = state.outer != null
                ? state.outer.GetComponent<ModelLocator>()?.modelTransform?.GetComponent<Animator>()
                : null;
            if (animator == null) return;

            animator.SetFloat(AttackRate, rate);

            // Layers are the outer loop and names the inner, so a fallback name on the requested
            // layer wins over the first name on a later layer. Only one state is played, because
            // the first match returns.
            foreach (string l in new[] { layer, "Gesture, Override", "Gesture, Additive", "FullBody, Override" })
            {
                int layerIndex = animator.GetLayerIndex(l);
                if (layerIndex < 0) continue;
                foreach (string name in names)
                {
                    if (!animator.HasState(layerIndex, Animator.StringToHash(name))) continue;
                    animator.Play(name, layerIndex, 0f);
                    animator.SetLayerWeight(layerIndex, 1f);
                    return;
                }
            }
        }

        public static void Stop(EntityState state, string layer)
        {
            Animator animator = state.outer != null
                ? state.outer.GetComponent<ModelLocator>()?.modelTransform?.GetComponent<Animator>()
                : null;
            int index = animator != null ? animator.GetLayerIndex(layer) : -1;
            // Layers without an Empty state are left playing.
            if (index >= 0 && animator.HasState(index, Animator.StringToHash("Empty")))
                animator.CrossFadeInFixedTime("Empty", 0.1f, index);
        }
    }
}
