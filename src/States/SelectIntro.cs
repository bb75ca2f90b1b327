using UnityEngine;

namespace PlagueDoctor.States
{
    /// <summary>На экране выбора персонажа модель сразу играет SelectFlask, если такое состояние есть.</summary>
    public sealed class SelectIntro : MonoBehaviour
    {
        /// <summary>
        /// OnEnable, so the clip restarts each time the model is shown again. Only layer 0 is
        /// checked.
        /// </summary>
        private void OnEnable()
        {
            Animator animator = GetComponent<Animator>();
            if (animator != null && animator.HasState(0, Animator.StringToHash("SelectFlask")))
                animator.Play("SelectFlask", 0, 0f);
        }
    }
}
