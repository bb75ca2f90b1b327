/*
 * Builds the doctor's particle effects at runtime from Spec settings passed to Make, on two shared
 * materials made lazily from generated circle textures, one soft and one hard. A Spec without a
 * Rate becomes a one-shot burst that destroys itself, while a Spec with a Rate loops until it is
 * handed to Stop. Initialize hooks ScanInfected onto the game's update, which five times a second
 * keeps one emitter on each body carrying the plague buff and scales its rate to the stack count.
 * The scan also bursts an Epidemic when a heavy infection clears, and it stops emitters whose
 * bodies are gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace PlagueDoctor
{
    /// <summary>
    /// Particle effects, assembled at runtime out of a soft and a hard white circle tinted toxic
    /// green, which keeps them in his palette.
    /// </summary>
    internal static class Fx
    {
        /// <summary>
        /// The alpha of each color becomes the starting alpha of the particles' fade in Make.
        /// </summary>
        public static readonly Color Toxic = new Color(0.35f, 1f, 0.2f, 0.85f);
        public static readonly Color ToxicDark = new Color(0.1f, 0.35f, 0.08f, 0.7f);
        public static readonly Color SmokePurple = new Color(0.45f, 0.25f, 0.6f, 0.75f);
        public static readonly Color Glass = new Color(0.8f, 1f, 0.9f, 1f);

        private static Material _soft;
        private static Material _sharp;
        private static Shader _particleShader;
        private static float _nextInfectedScan;

        /// <summary>
        /// The soft material uses a 64-pixel texture with hardness 1.6, and the sharp one a
        /// 16-pixel texture with hardness 6. Both are built on first use and then reused.
        /// </summary>
        private static Material Soft => _soft ?? (_soft = MakeMaterial(CircleTexture(64, 1.6f)));
        private static Material Sharp => _sharp ?? (_sharp = MakeMaterial(CircleTexture(16, 6f)));

        private static Material MakeMaterial(Texture2D texture)
        {
            return new Material(ParticleShader()) { mainTexture = texture };
        }

        /// <summary>
        /// The first built-in particle-friendly shader that can be found, falling back to the
        /// game's own shaders.
        /// </summary>
        public static Shader ParticleShader()
        {
            if (_particleShader != null)
            {
                return _particleShader;
            }
            // If Shader.Find returns null or throws, the search moves on to the next name. The
            // first hit is cached.
            foreach (var name in new[] { "Sprites/Default", "Legacy Shaders/Particles/Alpha Blended", "UI/Default" })
            {
                try
                {
                    _particleShader = Shader.Find(name);
                }
                catch (Exception)
                {
                    _particleShader = null;
                }
                if (_particleShader != null)
                {
                    return _particleShader;
                }
            }
            // If both game shaders are missing as well, null is cached, so the next call searches
            // again.
            return _particleShader = GameAssets.Load<Shader>(
                "Assets/RoR2/Base/Shaders/Optimized/Switch/FX/ParticleSimpleAlpha_switch.shader")
                ?? GameAssets.Load<Shader>("Assets/RoR2/Base/Shaders/Deferred/HGStandard.shader");
        }

        private static Texture2D CircleTexture(int size, float hardness)
        {
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // This is the distance from the pixel centre to the texture centre, scaled so
                    // that the edge of the inscribed circle is 1.
                    var distance = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(size / 2f, size / 2f))
                                   / (size / 2f);
                    // Example: at distance 0.5, hardness 1.6 gives 1 - 0.33 = 0.67 alpha, while
                    // hardness 6 gives about 0.98, so higher hardness keeps the disc nearly solid
                    // to its rim. At distance 1 or more, as in the corners, alpha is 0.
                    var alpha = Mathf.Clamp01(1 - Mathf.Pow(distance, hardness));
                    texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha));
                }
            }
            texture.Apply();
            return texture;
        }

        private sealed class Spec
        {
            /// <summary>
            /// Count is a single burst when Rate is 0. A Rate above 0 makes the system loop and
            /// emit continuously instead.
            /// </summary>
            public int Count = 20;
            public float Rate;
            public float Lifetime = 1f;
            public float Speed = 3f;
            public float Size = 0.5f;
            public float Grow = 1f;
            public float Gravity;
            public Color Color = Toxic;
            public Color EndColor = ToxicDark;
            public bool Ring;
            public float Radius = 0.3f;
            public bool Sharp;
            public float Duration = 0.1f;
            public Vector3 Rotation = new Vector3(-90f, 0, 0); // Vertical burst, standing up.
        }

        private static ParticleSystem Make(Vector3 position, Spec spec, Transform follow = null)
        {
            var go = new GameObject("PlagueDoctorFx");
            go.transform.position = position;
            go.transform.rotation = Quaternion.Euler(spec.Rotation);
            if (follow != null)
            {
                go.transform.SetParent(follow, true);
            }

            var ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared before it is configured, because Unity does not
            // allow changing main.duration on a playing system.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = spec.Duration;
            main.loop = spec.Rate > 0;
            main.playOnAwake = false;
            // Lifetime, speed and size each start at a random value between a fraction of the Spec
            // value and the full value; for example, Speed 4 gives 2 to 4.
            main.startLifetime = new ParticleSystem.MinMaxCurve(spec.Lifetime * 0.7f, spec.Lifetime);
            main.startSpeed = new ParticleSystem.MinMaxCurve(spec.Speed * 0.5f, spec.Speed);
            main.startSize = new ParticleSystem.MinMaxCurve(spec.Size * 0.6f, spec.Size);
            main.startColor = spec.Color;
            main.gravityModifier = spec.Gravity;
            main.simulationSpace = ParticleSystemSimulationSpace.World; // Stay put behind the doctor.
            // Allows at least 200 particles, or twice the burst count when that is larger.
            main.maxParticles = Mathf.Max(spec.Count * 2, 200);

            var emission = ps.emission;
            emission.rateOverTime = spec.Rate;
            if (spec.Count > 0 && spec.Rate <= 0)
            {
                emission.SetBursts(new[] { new ParticleSystem.Burst(0, (short)spec.Count) });
            }

            var shape = ps.shape;
            shape.shapeType = spec.Ring ? ParticleSystemShapeType.Circle : ParticleSystemShapeType.Sphere;
            shape.radius = spec.Radius;
            if (spec.Ring)
            {
                shape.radiusThickness = 0; // Only the rim, so it reads as a wave rather than a ball.
            }

            var color = ps.colorOverLifetime;
            color.enabled = true;
            var gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(spec.Color, 0), new GradientColorKey(spec.EndColor, 1) },
                new[] { new GradientAlphaKey(spec.Color.a, 0), new GradientAlphaKey(spec.Color.a * 0.8f, 0.4f), new GradientAlphaKey(0, 1) });
            color.color = gradient;

            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // The size multiplier runs linearly from 1 to Grow over each particle's life, so a
            // Grow below 1 shrinks it.
            size.size = new ParticleSystem.MinMaxCurve(1, AnimationCurve.Linear(0, 1f, 1, spec.Grow));

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = spec.Sharp ? Sharp : Soft;
            renderer.renderMode = ParticleSystemRenderMode.Billboard;

            ps.Play();
            if (spec.Rate <= 0)
            {
                // One-shot systems remove themselves once every particle has died; the Splash
                // burst, for example, goes after 0.1 + 0.45 + 0.5 = 1.05 s. Looping ones stay
                // until they are passed to Stop.
                UnityEngine.Object.Destroy(go, spec.Duration + spec.Lifetime + 0.5f);
            }
            return ps;
        }

        /// <summary>A small toxic splash with a few glass shards.</summary>
        public static void Splash(Vector3 position)
        {
            Make(position, new Spec { Count = 14, Lifetime = 0.45f, Speed = 4, Size = 0.35f, Grow = 1.8f, Radius = 0.3f });
            Make(position, new Spec { Count = 10, Lifetime = 0.35f, Speed = 7, Size = 0.08f, Grow = 0.3f, Sharp = true, Color = Glass, EndColor = Toxic, Gravity = 1f });
        }

        /// <summary>The flask: a rising cloud, a ring along the ground and flying glass.</summary>
        public static void FlaskBlast(Vector3 position, float radius, bool smoke = false)
        {
            // smoke swaps the green palette for purple, but the glass shards still start as glass.
            var color = smoke ? SmokePurple : Toxic;
            var dark = smoke ? new Color(0.2f, 0.12f, 0.3f, 0.6f) : ToxicDark;
            // Speeds and cloud size scale with radius: radius 4 gives the cloud a speed of 3.6 and
            // a size of 1.4, and the ground ring a speed of 8.8.
            Make(position + Vector3.up * 0.5f, new Spec
            {
                Count = 35, Lifetime = 1.4f, Speed = radius * 0.9f, Size = radius * 0.35f, Grow = 2.2f,
                Radius = 0.5f, Color = color, EndColor = dark, Gravity = -0.05f,
            });
            Make(position + Vector3.up * 0.1f, new Spec
            {
                Count = 40, Lifetime = 0.6f, Speed = radius * 2.2f, Size = 0.5f, Grow = 2.0f,
                Ring = true, Radius = 0.3f, Color = color, EndColor = dark,
            });
            Make(position + Vector3.up * 0.5f, new Spec
            {
                Count = 25, Lifetime = 0.8f, Speed = 9, Size = 0.1f, Grow = 0.4f,
                Sharp = true, Color = Glass, EndColor = color, Gravity = 1.5f,
            });
        }

        public static void SmokePuff(Vector3 position)
        {
            Make(position, new Spec
            {
                Count = 4, Lifetime = 1.2f, Speed = 0.8f, Size = 1.2f, Grow = 1.8f, Radius = 0.6f,
                Color = SmokePurple, EndColor = new Color(0.15f, 0.1f, 0.2f, 0.5f), Gravity = -0.03f,
            });
        }

        /// <summary>A looping toxic mist that follows the given transform until stopped.</summary>
        public static ParticleSystem Miasma(Transform follow)
        {
            // There is no burst, only 60 particles a second on a ring around the target. The
            // caller keeps the returned system and must pass it to Stop to end it.
            return Make(follow.position, new Spec
            {
                Count = 0, Rate = 60f, Duration = 1f, Lifetime = 0.9f, Speed = 1.5f, Size = 0.6f,
                Grow = 1.5f, Radius = 1.2f, Ring = true, Gravity = -0.2f,
            }, follow);
        }

        /// <summary>
        /// The shockwave cloud: a flat ring racing outward along the ground, a wall of rising
        /// mist, and flying spores.
        /// </summary>
        public static void Shockwave(Vector3 position, float radius)
        {
            // A flat ring racing outward along the ground - this is what reads as a wave.
            Make(position + Vector3.up * 0.15f, new Spec
            {
                Count = 120, Lifetime = 0.7f, Speed = radius * 2f, Size = 0.9f, Grow = 2.5f,
                Ring = true, Radius = 0.5f,
            });
            // Billowing mist behind it, rising.
            Make(position, new Spec
            {
                Count = 45, Lifetime = 1.8f, Speed = 6f, Size = 1.5f, Grow = 2.5f, Radius = 1.5f, Gravity = -0.4f,
                Rotation = new Vector3(-90f, 0f, 0f),
            });
            // Sharp spores flung outward, fading from glass to green.
            Make(position + Vector3.up * 0.3f, new Spec
            {
                Count = 60, Lifetime = 1f, Speed = 14f, Size = 0.12f, Grow = 0.3f,
                Sharp = true, Color = Glass, EndColor = Toxic, Gravity = 2f,
            });
        }

        public static void Epidemic(Vector3 position)
        {
            Make(position, new Spec { Count = 50, Lifetime = 1.2f, Speed = 7, Size = 1f, Grow = 2.4f, Radius = 0.6f });
            Make(position, new Spec { Count = 30, Lifetime = 0.9f, Speed = 11, Size = 0.15f, Grow = 0.4f, Sharp = true, Color = Glass, EndColor = Toxic, Gravity = 1.2f });
        }

        // -- Plague: a living mark over every infected body, one emitter each ------------------

        private static readonly Dictionary<CharacterBody, (ParticleSystem Ps, int Stacks)> _infected
            = new Dictionary<CharacterBody, (ParticleSystem, int)>();

        public static void Initialize()
        {
            // Each call adds ScanInfected to the update again, so this belongs in one-time setup.
            RoR2Application.onUpdate += ScanInfected;
        }

        private static void ScanInfected()
        {
            // Checks at most every 0.2 s, and not at all until the plague buff exists.
            if (Time.time < _nextInfectedScan || PlagueDoctorContent.PlagueBuff == null)
            {
                return;
            }
            _nextInfectedScan = Time.time + 0.2f;

            foreach (var body in CharacterBody.readOnlyInstancesList)
            {
                if (body == null)
                {
                    continue;
                }
                var stacks = body.GetBuffCount(PlagueDoctorContent.PlagueBuff);
                var hasEmitter = _infected.TryGetValue(body, out var existing);
                if (stacks > 0)
                {
                    // This also rebuilds an emitter that was destroyed while its body stayed
                    // infected. Its starting rate of 1 is overwritten just below.
                    if (!hasEmitter || existing.Ps == null)
                    {
                        // The emitter follows the body from its core position, spread over 80% of
                        // the body's radius.
                        existing.Ps = Make(body.corePosition, new Spec
                        {
                            Count = 0, Rate = 1f, Duration = 1f, Lifetime = 1.1f, Speed = 0.6f, Size = 0.35f,
                            Grow = 1.6f, Radius = body.radius * 0.8f, Gravity = -0.15f,
                        }, body.transform);
                    }
                    var emission = existing.Ps.emission;
                    // The rate grows with stacks: 1 stack gives 9 particles a second, and 4 stacks
                    // give 27.
                    emission.rateOverTime = 3f + stacks * 6f;
                    // The tuple is a copy, so the new system and stack count are written back to
                    // the dictionary here.
                    _infected[body] = (existing.Ps, stacks);
                }
                else if (hasEmitter)
                {
                    // Uses the stack count from the last scan, so a body with a HealthComponent
                    // that had 4 or more stacks when its plague ran out bursts once.
                    if (existing.Stacks >= 4 && body.healthComponent != null)
                    {
                        // Epidemic: a heavy infection bursts as it clears.
                        Epidemic(body.corePosition);
                    }
                    Stop(existing.Ps);
                    _infected.Remove(body);
                }
            }
            // Bodies that left play take their emitter with them.
            foreach (var body in _infected.Keys.Where(b => b == null).ToList())
            {
                // A destroyed body compares equal to null in Unity yet still works as a dictionary
                // key. The keys were copied to a list first so entries can be removed during the
                // loop.
                Stop(_infected[body].Ps);
                _infected.Remove(body);
            }
        }

        public static void Stop(ParticleSystem ps)
        {
            if (ps != null)
            {
                // The system is unparented with its world position kept, so its particles stay put
                // instead of moving with, or being destroyed alongside, the followed object.
                ps.transform.SetParent(null, true);
                // Emission stops, but live particles finish their lifetime before the object is
                // destroyed 2 s later.
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                UnityEngine.Object.Destroy(ps.gameObject, 2f);
            }
        }
    }
}
