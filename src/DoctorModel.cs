/*
 * Replaces the Bandit body prefab's model with the plague doctor model from an asset bundle, and
 * makes the character-select copy. Load has to succeed first, because ReplaceModel and MakeDisplay
 * instantiate the prefab it stores and the materials use the shader it loads. ReplaceModel builds
 * by hand what the game reads from a model: a CharacterModel, one capsule hurtbox, a ChildLocator,
 * and the ModelLocator and CharacterDirection links to the new model. Materials are cached in
 * static fields, so all copies share one skin material for textured parts and one flat material
 * per part key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;

namespace PlagueDoctor
{
    /// <summary>
    /// Swaps the vanilla Bandit model for the plague doctor's and builds the display model for the
    /// lobby. The new model gets its own materials, a hurtbox and a child locator.
    /// </summary>
    internal static class DoctorModel
    {
        private static GameObject _prefab;
        private static Shader _shader;
        private static Material _skin;

        /// <summary>Fails soft: without the bundle the character keeps Bandit's model.</summary>
        public static bool Load(string pluginFolder)
        {
            // Expects a bundle file named plaguedoctor, with no extension, directly in the plugin
            // folder.
            var path = Path.Combine(pluginFolder, "plaguedoctor");
            if (!File.Exists(path))
            {
                Plugin.Log.LogWarning("No model bundle next to the mod, keeping Bandit's model.");
                return false;
            }
            var bundle = AssetBundle.LoadFromFile(path);
            // A bundle that fails to load leaves _prefab null and ends in the same error and false
            // return as a missing asset.
            _prefab = bundle != null ? bundle.LoadAsset<GameObject>("mdlPlagueDoctor") : null;
            // This shader is looked up even when the prefab is missing. If it is null, SkinFrom
            // and MaterialFor build on Unity's Standard shader instead.
            _shader = GameAssets.Load<Shader>("Assets/RoR2/Base/Shaders/Deferred/HGStandard.shader");
            if (_prefab == null)
            {
                Plugin.Log.LogError("The model bundle has no mdlPlagueDoctor.");
            }
            return _prefab != null;
        }

        public static void ReplaceModel(GameObject bodyPrefab)
        {
            var locator = bodyPrefab.GetComponent<ModelLocator>();
            var oldModel = locator.modelTransform;
            // The parent and local offset are read before the old model is destroyed, so the new
            // one lands in the same place under the same holder.
            var holder = locator.modelBaseTransform != null ? locator.modelBaseTransform : oldModel.parent;
            var localPosition = oldModel.localPosition;
            UnityEngine.Object.DestroyImmediate(oldModel.gameObject);

            var model = UnityEngine.Object.Instantiate(_prefab, holder);
            model.name = "mdlPlagueDoctor";
            model.transform.localPosition = localPosition;
            ApplyMaterials(model);
            model.AddComponent<States.LayerFader>();
            // A failure while adding the trail is only logged. The model is still finished, just
            // without a cane trail.
            try
            {
                CaneTrail.Attach(model);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Cane trail skipped: " + e.Message);
            }

            var body = bodyPrefab.GetComponent<CharacterBody>();
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.autoPopulateLightInfos = true;
            // This runs after ApplyMaterials, so each default material is the replacement
            // material. Ordering by a bool puts the renderer named PD_Coat first and keeps the
            // rest in their found order.
            characterModel.baseRendererInfos = model.GetComponentsInChildren<Renderer>(true)
                .OrderByDescending(r => r.name == "PD_Coat")
                .Select(r => new CharacterModel.RendererInfo
                {
                    renderer = r,
                    defaultMaterial = r.sharedMaterial,
                    defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On,
                    ignoreOverlays = false,
                }).ToArray();

            // The hurtboxes are where a bullet is allowed to land; without them the doctor is untouchable.
            var hurtbox = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
            hurtbox.transform.SetParent(model.transform, false);
            // The hurtbox sits 0.95 up from the model origin. With the capsule's height of 1.9
            // along Y, it spans from the origin to 1.9 units up.
            hurtbox.transform.position = model.transform.position + Vector3.up * 0.95f;
            hurtbox.transform.rotation = Quaternion.identity;
            // The hurtbox cancels out the model's scale.
            var scale = model.transform.lossyScale;
            // Example: a model at scale 0.5 gives a local scale of 2, so the radius and height
            // below come out as 0.38 and 1.9 world units.
            hurtbox.transform.localScale = new Vector3(1 / scale.x, 1 / scale.y, 1 / scale.z);
            var collider = hurtbox.AddComponent<CapsuleCollider>();
            collider.radius = 0.38f;
            collider.height = 1.9f;
            // Direction 1 is the Y axis, so the capsule stands upright.
            collider.direction = 1;
            // This is the only hurtbox. It is the group's main hurtbox, its single bullseye and
            // index 0, and it routes damage to the body prefab's HealthComponent.
            var hurt = hurtbox.AddComponent<HurtBox>();
            var group = model.AddComponent<HurtBoxGroup>();
            hurt.healthComponent = bodyPrefab.GetComponent<HealthComponent>();
            hurt.isBullseye = true;
            hurt.damageModifier = HurtBox.DamageModifier.Normal;
            hurt.hurtBoxGroup = group;
            hurt.indexInGroup = 0;
            group.hurtBoxes = new[] { hurt };
            group.mainHurtBox = hurt;
            group.bullseyeCount = 1;

            var childLocator = model.AddComponent<ChildLocator>();
            var pairs = new List<ChildLocator.NameTransformPair>();
            // Pairs the names looked up through the ChildLocator with bone names in the model. A
            // bone that isn't found is left out, so looking up that name later finds nothing.
            foreach (var mapping in new[]
            {
                ("Cane", "cane"), ("HandL", "hand.L"), ("HandR", "hand.R"), ("Head", "head"),
                ("Chest", "chest"), ("Hips", "hips"),
            })
            {
                var t = model.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == mapping.Item2);
                if (t != null)
                {
                    pairs.Add(new ChildLocator.NameTransformPair { name = mapping.Item1, transform = t });
                }
            }
            // transformPairs is not public, so the array is written through reflection. It
            // replaces whatever the fresh component held.
            typeof(ChildLocator).GetField("transformPairs", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(childLocator, pairs.ToArray());
            // Writes the locator's private backing field so modelTransform returns the new model
            // instead of the destroyed Bandit one.
            typeof(ModelLocator).GetField("_modelTransform", BindingFlags.Instance | BindingFlags.NonPublic)
                .SetValue(locator, model.transform);
            var direction = bodyPrefab.GetComponent<CharacterDirection>();
            if (direction != null)
            {
                // Points CharacterDirection at the Animator on the new model root. If the model
                // root has no Animator, this is set to null.
                direction.modelAnimator = model.GetComponent<Animator>();
            }
        }

        /// <summary>The model shown on the character select screen.</summary>
        public static GameObject MakeDisplay(Transform holder)
        {
            // Only the materials and the intro component are added here. The display gets no
            // hurtbox, CharacterModel or ChildLocator.
            var model = UnityEngine.Object.Instantiate(_prefab, holder);
            model.name = "PlagueDoctorDisplay";
            ApplyMaterials(model);
            model.AddComponent<States.SelectIntro>();
            return model;
        }

        /// <summary>
        /// One shared material for every textured part, built on the game's shader from the
        /// source material's textures.
        /// </summary>
        private static Material SkinFrom(Material source)
        {
            // The skin is built once from the first textured source it is given. Later calls
            // return that same material whatever source they pass, so every textured renderer ends
            // up with the first one's textures.
            if (_skin != null)
            {
                return _skin;
            }
            _skin = _shader != null ? new Material(_shader) : new Material(Shader.Find("Standard"));
            _skin.name = "matPlagueDoctorSkin";
            _skin.SetColor("_Color", Color.white);
            _skin.SetTexture("_MainTex", source.mainTexture);
            _skin.SetFloat("_Smoothness", 0.15f);

            // Carries over the normal map.
            var bump = source.HasProperty("_BumpMap") ? source.GetTexture("_BumpMap") : null;
            if (bump != null)
            {
                _skin.EnableKeyword("FORCE_SPEC");
                _skin.SetTexture("_NormalTex", bump);
                _skin.SetFloat("_NormalStrength", 0.6f);
            }
            // Carries over the emission map.
            var emission = source.HasProperty("_EmissionMap") ? source.GetTexture("_EmissionMap") : null;
            if (emission != null)
            {
                _skin.EnableKeyword("_EMISSION");
                _skin.SetTexture("_EmTex", emission);
                _skin.SetColor("_EmColor", Color.white);
                _skin.SetFloat("_EmPower", 1.6f);
            }
            return _skin;
        }

        private static void ApplyMaterials(GameObject model)
        {
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true))
            {
                var source = renderer.sharedMaterial;
                // A renderer counts as textured only when its current material has a main texture.
                // All others fall through to a flat material.
                if (source != null && source.mainTexture != null)
                {
                    renderer.sharedMaterial = SkinFrom(source);
                    continue;
                }
                // Untextured parts get a flat material picked by their name.
                var key = renderer.name.StartsWith("PD_") ? renderer.name.Substring(3) : renderer.name;
                var dot = key.IndexOf('.');
                if (dot > 0)
                {
                    key = key.Substring(0, dot);
                }
                renderer.sharedMaterial = MaterialFor(key);
            }
        }

        /// <summary>
        /// Holds one flat material per key, shared by every model that uses that key, including the
        /// display model.
        /// </summary>
        private static readonly Dictionary<string, Material> _materials = new Dictionary<string, Material>();
        private static readonly Dictionary<string, Look> Looks = new Dictionary<string, Look>
        {
            { "Coat", new Look { Color = new Color(0.022f, 0.020f, 0.026f), Smoothness = 0.25f } },
            { "Lining", new Look { Color = new Color(0.05f, 0.16f, 0.13f), Smoothness = 0.2f } },
            { "Leather", new Look { Color = new Color(0.110f, 0.060f, 0.035f), Smoothness = 0.4f } },
            { "DarkLeather", new Look { Color = new Color(0.040f, 0.025f, 0.020f), Smoothness = 0.45f } },
            { "Mask", new Look { Color = new Color(0.62f, 0.55f, 0.42f), Smoothness = 0.45f } },
            { "Stitch", new Look { Color = new Color(0.2f, 0.12f, 0.07f), Smoothness = 0.3f } },
            { "Brass", new Look { Color = new Color(0.75f, 0.52f, 0.2f), Smoothness = 0.75f } },
            { "Steel", new Look { Color = new Color(0.45f, 0.45f, 0.48f), Smoothness = 0.7f } },
            { "Wood", new Look { Color = new Color(0.090f, 0.045f, 0.025f), Smoothness = 0.4f } },
            { "Cloth", new Look { Color = new Color(0.06f, 0.06f, 0.07f), Smoothness = 0.15f } },
            { "HatBand", new Look { Color = new Color(0.28f, 0.040f, 0.040f), Smoothness = 0.3f } },
            { "Cork", new Look { Color = new Color(0.35f, 0.22f, 0.12f), Smoothness = 0.1f } },
            { "Glass", new Look { Color = new Color(0.6f, 0.75f, 0.7f), Smoothness = 0.9f } },
            { "Toxic", new Look { Color = new Color(0.2f, 0.9f, 0.15f), Smoothness = 0.9f, Emission = new Color(0.25f, 1f, 0.1f), EmissionPower = 2.5f } },
            { "Smoke", new Look { Color = new Color(0.45f, 0.25f, 0.7f), Smoothness = 0.9f, Emission = new Color(0.55f, 0.25f, 1f), EmissionPower = 2f } },
            { "Lens", new Look { Color = new Color(0.1f, 1f, 0.25f), Smoothness = 0.95f, Emission = new Color(0.15f, 1f, 0.2f), EmissionPower = 3f } },
        };

        private static Material MaterialFor(string key)
        {
            if (_materials.TryGetValue(key, out var existing))
            {
                return existing;
            }
            // An unknown key falls back to the Coat look but is still cached and named under its
            // own key.
            var look = Looks.TryGetValue(key, out var found) ? found : Looks["Coat"];
            var material = _shader != null ? new Material(_shader) : new Material(Shader.Find("Standard"));
            material.name = "matPlagueDoctor" + key;
            // Colors are handed to the shader in gamma space.
            material.SetColor("_Color", look.Color.gamma);
            material.SetFloat("_Smoothness", look.Smoothness);
            // Only looks that set EmissionPower glow. For the rest, Emission and EmissionPower
            // keep their zero defaults and are never sent to the shader.
            if (look.EmissionPower > 0)
            {
                material.EnableKeyword("_EMISSION");
                material.SetColor("_EmColor", look.Emission.gamma);
                material.SetFloat("_EmPower", look.EmissionPower);
            }
            _materials[key] = material;
            return material;
        }

        private sealed class Look
        {
            public Color Color;
            public float Smoothness;
            public Color Emission;
            public float EmissionPower;
        }
    }
}
