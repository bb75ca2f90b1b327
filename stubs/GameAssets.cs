// Stand-in for the game's Addressables assets: one locator holding the assets src/ loads and an enemy body.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets.ResourceLocators;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;
using Object = UnityEngine.Object;

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
    }
}

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        private readonly T _result;
        internal AsyncOperationHandle(T result) => _result = result;
        /// <summary>
        /// The result is ready at once; in Addressables a load runs asynchronously and
        /// WaitForCompletion blocks until it finishes.
        /// </summary>
        public T WaitForCompletion() => _result;
    }
}

namespace UnityEngine.AddressableAssets.ResourceLocators
{
    public interface IResourceLocator
    {
        IEnumerable<object> Keys { get; }
        bool Locate(object key, Type type, out IList<IResourceLocation> locations);
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>
        /// Only one locator is listed, holding the assets built in Make; Addressables lists the
        /// locators of every loaded catalog.
        /// </summary>
        public static IEnumerable<IResourceLocator> ResourceLocators => new IResourceLocator[] { GameAssetsLocator.Instance };

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(IResourceLocation location) where T : Object =>
            new AsyncOperationHandle<T>(GameAssetsLocator.Load<T>(location.InternalId));
    }
}

namespace RoR2
{
    public sealed class GameAssetsLocator : IResourceLocator
    {
        public const string Bandit2Body = "Assets/RoR2/Base/Characters/Bandit2/Bandit2Body.prefab";
        public const string EnemyBody = "Assets/RoR2/Base/Lemurian/LemurianBody.prefab";

        private sealed class Location : IResourceLocation
        {
            public string InternalId { get; set; }
        }

        internal static readonly GameAssetsLocator Instance = new GameAssetsLocator();
        private static Dictionary<string, Object> _assets;

        private static Dictionary<string, Object> Assets => _assets ?? (_assets = Make());

        public IEnumerable<object> Keys => Assets.Keys;

        public bool Locate(object key, Type type, out IList<IResourceLocation> locations)
        {
            locations = key is string path && Assets.ContainsKey(path)
                ? new List<IResourceLocation> { new Location { InternalId = path } }
                : null;
            return locations != null;
        }

        public static T Load<T>(string path) where T : Object =>
            Assets.TryGetValue(path, out Object asset) ? asset as T : null;

        private static Dictionary<string, Object> Make()
        {
            var holder = new GameObject("GameAssets");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            GameObject Named(string name)
            {
                var go = new GameObject(name);
                go.transform.SetParent(holder.transform, false);
                return go;
            }

            var assets = new Dictionary<string, Object>
            {
                ["Assets/RoR2/Base/Characters/Croco/Skills/CrocoLeapExplosion.prefab"] = Named("CrocoLeapExplosion"),
                ["Assets/RoR2/Base/Characters/Loader/Skills/LoaderGroundSlam.prefab"] = Named("LoaderGroundSlam"),
                ["Assets/RoR2/Base/Characters/Bandit2/Skills/Bandit2SmokeBomb.prefab"] = Named("Bandit2SmokeBomb"),
                ["Assets/RoR2/Base/Common/VFX/Stylized(Omni)/OmniImpactVFXSlash.prefab"] = Named("OmniImpactVFXSlash"),
                ["Assets/RoR2/Base/Interactables/Vehicles/SurvivorPod/SurvivorPod.prefab"] = Named("SurvivorPod"),
                ["Assets/RoR2/Base/Shaders/Deferred/HGStandard.shader"] = new Shader("Hopoo Games/Deferred/Standard"),
                ["Assets/RoR2/Base/Shaders/Optimized/Switch/FX/ParticleSimpleAlpha_switch.shader"] = new Shader("Hopoo Games/FX/Particle Simple Alpha"),
            };

            GameObject acid = Named("CrocoLeapAcid");
            acid.AddComponent<ProjectileController>();
            acid.AddComponent<ProjectileDamage>();
            assets["Assets/RoR2/Base/Characters/Croco/Skills/CrocoLeapAcid.prefab"] = acid;

            GameObject bandit = Named("Bandit2Body");
            Body(bandit, 110f, 12f);
            bandit.AddComponent<CharacterDirection>();
            bandit.AddComponent<InputBankTest>();
            SkillLocator locator = bandit.AddComponent<SkillLocator>();
            GenericSkill[] slots = Enumerable.Range(0, 5).Select(_ => bandit.AddComponent<GenericSkill>()).ToArray();
            locator.primary = slots[0];
            locator.secondary = slots[1];
            locator.utility = slots[2];
            locator.special = slots[3];
            Machine(bandit, "Body", typeof(GenericCharacterMain));
            Machine(bandit, "Weapon", typeof(Idle));
            var modelBase = new GameObject("ModelBase");
            modelBase.transform.SetParent(bandit.transform, false);
            GameObject model = Model("mdlBandit2");
            model.transform.SetParent(modelBase.transform, false);
            var mesh = new GameObject("Bandit2Mesh");
            mesh.transform.SetParent(model.transform, false);
            mesh.AddComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "matBandit2" };
            ModelLocator modelLocator = bandit.AddComponent<ModelLocator>();
            modelLocator.modelBaseTransform = modelBase.transform;
            modelLocator.modelTransform = model.transform;
            assets[Bandit2Body] = bandit;

            GameObject display = Model("Bandit2Display");
            display.transform.SetParent(holder.transform, false);
            assets["Assets/RoR2/Base/Characters/Bandit2/Bandit2Display.prefab"] = display;

            GameObject enemy = Named("LemurianBody");
            Body(enemy, 80f, 11f);
            enemy.GetComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
            assets[EnemyBody] = enemy;
            return assets;
        }

        private static void Body(GameObject go, float health, float damage)
        {
            CharacterBody body = go.AddComponent<CharacterBody>();
            body.baseMaxHealth = health;
            body.baseDamage = damage;
            body.baseAttackSpeed = 1f;
            body.baseMoveSpeed = 7f;
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>().teamIndex = TeamIndex.Player;
            go.AddComponent<CharacterMotor>();
            go.AddComponent<UnityEngine.Networking.NetworkIdentity>();
        }

        private static void Machine(GameObject go, string name, Type main)
        {
            EntityStateMachine machine = go.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = machine.mainStateType = new SerializableEntityStateType(main);
        }

        private static GameObject Model(string name)
        {
            var model = new GameObject(name);
            Animator animator = model.AddComponent<Animator>();
            animator.AddLayer("Base Layer", "Empty", "Idle");
            animator.AddLayer("Gesture, Additive", "Empty");
            animator.AddLayer("Gesture, Override", "Empty", "SlashBlade");
            animator.AddLayer("FullBody, Override", "Empty");
            return model;
        }
    }
}
