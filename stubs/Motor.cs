// Stand-in for the game's character motor: velocity, root motion, gravity and a flat ground at y = 0.
using UnityEngine;

namespace KinematicCharacterController
{
    public class KinematicCharacterMotor
    {
        internal float ungroundedUntil;

        /// <summary>Keeps the body off the ground for that time, so an upward launch is not snapped back.</summary>
        public void ForceUnground(float time = 0.1f) => ungroundedUntil = Time.fixedTime + time;
    }
}

namespace RoR2
{
    public class CharacterMotor : MonoBehaviour
    {
        private const float Gravity = 30f;
        private const float GroundAcceleration = 80f;

        public Vector3 velocity;
        public Vector3 rootMotion;
        public float mass = 100f;

        public KinematicCharacterController.KinematicCharacterMotor Motor { get; private set; }
        public bool isGrounded { get; private set; }

        private void Awake() => Motor = new KinematicCharacterController.KinematicCharacterMotor();

        public void ApplyForce(Vector3 force) => velocity += force / mass;

        /// <summary>
        /// Falls unless grounded, moves by velocity and root motion, and lands on y = 0; on the
        /// ground the horizontal velocity follows the move input.
        /// </summary>
        private void FixedUpdate()
        {
            float dt = Time.fixedDeltaTime;
            bool forced = Time.fixedTime < Motor.ungroundedUntil;
            if (forced || velocity.y > 0f) isGrounded = false;
            if (!isGrounded) velocity.y -= Gravity * dt;
            else
            {
                CharacterBody body = GetComponent<CharacterBody>();
                InputBankTest input = GetComponent<InputBankTest>();
                Vector3 target = input && body ? input.moveVector * body.moveSpeed : Vector3.zero;
                velocity.x = Mathf.MoveTowards(velocity.x, target.x, GroundAcceleration * dt);
                velocity.z = Mathf.MoveTowards(velocity.z, target.z, GroundAcceleration * dt);
            }
            Vector3 position = transform.position + velocity * dt + rootMotion;
            rootMotion = Vector3.zero;
            if (position.y <= 0f)
            {
                position.y = 0f;
                if (!forced && velocity.y <= 0f)
                {
                    velocity.y = 0f;
                    isGrounded = true;
                }
            }
            transform.position = position;
        }
    }
}
