/*
 * Each frame, every Animator layer above the base one moves its weight toward 0 while it rests in
 * Empty outside a transition, and toward 1 otherwise.
 */
using UnityEngine;

namespace PlagueDoctor.States
{
    /// <summary>
    /// Когда атака кончается и слой стоит в Empty — плавно убираем вес слоя, оставаясь на базовом слое.
    /// </summary>
    public sealed class LayerFader : MonoBehaviour
    {
        private static readonly int EmptyHash = Animator.StringToHash("Empty");
        private const float FadeTime = 0.15f;

        private Animator _animator;

        private void Awake() => _animator = GetComponent<Animator>();

        private void LateUpdate()
        {
            if (_animator == null) return;
            for (int i = 1; i < _animator.layerCount; i++)
            {
                bool idle = _animator.GetCurrentAnimatorStateInfo(i).shortNameHash == EmptyHash
                            && !_animator.IsInTransition(i);
                float current = _animator.GetLayerWeight(i);
                float target = idle ? 0f : 1f;
                // A step of deltaTime / 0.15 makes a full fade take 0.15 s. At 60 fps the weight
                // moves about 0.11 per frame, going from 1 to 0 in nine frames.
                if (current != target)
                    _animator.SetLayerWeight(i, Mathf.MoveTowards(current, target, Time.deltaTime / FadeTime));
            }
        }
    }
}
