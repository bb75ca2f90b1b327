// Stand-in for the game's content loading: providers, content packs, the catalogs and the game's own buffs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using RoR2.ContentManagement;
using RoR2.Skills;
using UnityEngine;

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs
    {
        public float progress { get; private set; }
        public void ReportProgress(float value) => progress = value;
    }

    public sealed class GetContentPackAsyncArgs : LoadStaticContentAsyncArgs
    {
        public ContentPack output = new ContentPack();
    }

    public sealed class FinalizeAsyncArgs : LoadStaticContentAsyncArgs { }

    public sealed class NamedAssetCollection<T> : IEnumerable<T>
    {
        private readonly List<T> _items = new List<T>();
        public void Add(T[] items) => _items.AddRange(items);
        public int Count => _items.Count;
        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ContentPack
    {
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<SkillDef> skillDefs = new NamedAssetCollection<SkillDef>();
        public NamedAssetCollection<SkillFamily> skillFamilies = new NamedAssetCollection<SkillFamily>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.buffDefs.Add(src.buffDefs.ToArray());
            dest.bodyPrefabs.Add(src.bodyPrefabs.ToArray());
            dest.survivorDefs.Add(src.survivorDefs.ToArray());
            dest.skillDefs.Add(src.skillDefs.ToArray());
            dest.skillFamilies.Add(src.skillFamilies.ToArray());
            dest.entityStateTypes.Add(src.entityStateTypes.ToArray());
        }
    }

    public delegate void AddContentPackProviderDelegate(IContentPackProvider provider);

    public delegate void CollectContentPackProvidersDelegate(AddContentPackProviderDelegate addContentPackProvider);

    public static class ContentManager
    {
        public static event CollectContentPackProvidersDelegate collectContentPackProviders;

        /// <summary>Collects the providers, runs their three steps, then fills the catalogs, the game's content first.</summary>
        public static void LoadContent()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = new List<ContentPack> { RoR2Content.Make() };
            foreach (IContentPackProvider provider in providers) Drain(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
            foreach (IContentPackProvider provider in providers)
            {
                var args = new GetContentPackAsyncArgs();
                Drain(provider.GenerateContentPackAsync(args));
                packs.Add(args.output);
            }
            foreach (IContentPackProvider provider in providers) Drain(provider.FinalizeAsync(new FinalizeAsyncArgs()));

            BuffCatalog.buffDefs = packs.SelectMany(p => p.buffDefs).ToArray();
            for (int i = 0; i < BuffCatalog.buffDefs.Length; i++) BuffCatalog.buffDefs[i].buffIndex = (BuffIndex)i;
            BodyCatalog.bodyPrefabs = packs.SelectMany(p => p.bodyPrefabs).ToArray();
            for (int i = 0; i < BodyCatalog.bodyPrefabs.Length; i++) BodyCatalog.bodyPrefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
            SurvivorCatalog.survivorDefs = packs.SelectMany(p => p.survivorDefs).ToArray();
            SkillCatalog.skillDefs = packs.SelectMany(p => p.skillDefs).ToArray();
            SkillCatalog.skillFamilies = packs.SelectMany(p => p.skillFamilies).ToArray();
            EntityStateCatalog.stateTypes = new HashSet<Type>(packs.SelectMany(p => p.entityStateTypes));
            BuffCatalog.availability.MakeAvailable();
            BodyCatalog.availability.MakeAvailable();
        }

        /// <summary>
        /// Runs a provider step to the end in one call and ignores what it yields, while the game's
        /// loader spreads these steps over frames.
        /// </summary>
        private static void Drain(IEnumerator steps)
        {
            while (steps.MoveNext()) { }
        }
    }
}

namespace RoR2
{
    public enum BuffIndex { None = -1 }

    public enum BodyIndex { None = -1 }

    public sealed class ResourceAvailability
    {
        private Action _callbacks;
        public bool available { get; private set; }

        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else _callbacks += callback;
        }

        internal void MakeAvailable()
        {
            available = true;
            Action callbacks = _callbacks;
            _callbacks = null;
            callbacks?.Invoke();
        }
    }

    public class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex = BuffIndex.None;
        public bool canStack;
        public bool isDebuff;
        public Color buffColor;
        public Sprite iconSprite;
    }

    public class SurvivorDef : ScriptableObject
    {
        public GameObject bodyPrefab;
        public GameObject displayPrefab;
        public string displayNameToken;
        public string descriptionToken;
        public string outroFlavorToken;
        public string mainEndingEscapeFailureFlavorToken;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    public static class BuffCatalog
    {
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        public static BuffDef[] buffDefs = new BuffDef[0];
        public static int buffCount => buffDefs.Length;
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < buffDefs.Length ? buffDefs[(int)index] : null;
    }

    public static class BodyCatalog
    {
        public static readonly ResourceAvailability availability = new ResourceAvailability();
        public static GameObject[] bodyPrefabs = new GameObject[0];

        public static BodyIndex FindBodyIndex(GameObject bodyPrefab)
        {
            CharacterBody body = bodyPrefab ? bodyPrefab.GetComponent<CharacterBody>() : null;
            return body ? body.bodyIndex : BodyIndex.None;
        }

        public static GameObject FindBodyPrefab(string name) => bodyPrefabs.FirstOrDefault(b => b.name == name);
    }

    public static class SurvivorCatalog
    {
        public static SurvivorDef[] survivorDefs = new SurvivorDef[0];
    }

    public static class SkillCatalog
    {
        public static SkillDef[] skillDefs = new SkillDef[0];
        public static SkillFamily[] skillFamilies = new SkillFamily[0];
    }

    public static class EntityStateCatalog
    {
        internal static HashSet<Type> stateTypes = new HashSet<Type>();

        public static EntityStates.EntityState InstantiateState(Type stateType)
        {
            if (stateType == null || !stateTypes.Contains(stateType))
                throw new InvalidOperationException("Entity state type is not registered: " + stateType);
            return (EntityStates.EntityState)Activator.CreateInstance(stateType);
        }
    }

    public static class ViewablesCatalog
    {
        public class Node
        {
            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
            }

            public string name { get; }
            public bool isFolder { get; }
            public Node parent { get; }
        }
    }

    /// <summary>The game's own content that the plug-in borrows.</summary>
    public static class RoR2Content
    {
        public static class Buffs
        {
            public static BuffDef Cloak, CloakSpeed, HiddenInvincibility, Poisoned;
        }

        /// <summary>
        /// Only these four buffs and two state types are made, and the enemy body only when
        /// GameAssetsLocator finds it, while the game's own content holds far more.
        /// </summary>
        internal static ContentPack Make()
        {
            BuffDef Buff(string name, bool canStack)
            {
                BuffDef def = ScriptableObject.CreateInstance<BuffDef>();
                def.name = name;
                def.canStack = canStack;
                return def;
            }
            Buffs.Cloak = Buff("bdCloak", false);
            Buffs.CloakSpeed = Buff("bdCloakSpeed", false);
            Buffs.HiddenInvincibility = Buff("bdHiddenInvincibility", false);
            Buffs.Poisoned = Buff("bdPoisoned", false);
            var icon = new Texture2D(64, 64, TextureFormat.RGBA32, false) { name = "texBuffPoisonedIcon" };
            Buffs.Poisoned.iconSprite = Sprite.Create(icon, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            var pack = new ContentPack();
            pack.buffDefs.Add(new[] { Buffs.Cloak, Buffs.CloakSpeed, Buffs.HiddenInvincibility, Buffs.Poisoned });
            pack.entityStateTypes.Add(new[] { typeof(EntityStates.GenericCharacterMain), typeof(EntityStates.Idle) });
            GameObject enemy = GameAssetsLocator.Load<GameObject>(GameAssetsLocator.EnemyBody);
            if (enemy) pack.bodyPrefabs.Add(new[] { enemy });
            return pack;
        }
    }
}
