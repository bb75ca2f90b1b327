// Stand-in for the game's language, local user, teleporter and sound calls (the voice lines' winmm is in winmm/).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public class Language
    {
        private static readonly Dictionary<string, Language> _languages = new Dictionary<string, Language>
        {
            ["en"] = new Language("en"),
            ["ru"] = new Language("ru"),
        };

        private Language(string name) => this.name = name;

        public string name { get; }

        public static Language currentLanguage { get; private set; } = _languages["en"];

        /// <summary>Switches the language; false for one the game does not have.</summary>
        public static bool SetCurrentLanguage(string languageName)
        {
            if (!_languages.TryGetValue(languageName, out Language language)) return false;
            currentLanguage = language;
            return true;
        }

        public static string GetString(string token) => currentLanguage.GetLocalizedStringByToken(token);

        /// <summary>The game's own lookup; the stand-in holds none of the game's texts, so it returns the token. Not inlined, so a patch holds.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetLocalizedStringByToken(string token) => token;
    }

    public class LocalUser
    {
        public CharacterBody cachedBody;
    }

    public static class LocalUserManager
    {
        private static readonly LocalUser _first = new LocalUser();

        public static LocalUser GetFirstLocalUser() => _first;
    }

    public class TeleporterInteraction : MonoBehaviour
    {
        public static event Action<TeleporterInteraction> onTeleporterBeginChargingGlobal;

        public void BeginCharging() => onTeleporterBeginChargingGlobal?.Invoke(this);
    }

    public static class Util
    {
        /// <summary>Raised for each sound event started; the stand-in plays no audio.</summary>
        public static event Action<string, GameObject> onSoundPlayed;

        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            onSoundPlayed?.Invoke(soundString, gameObject);
            return 1;
        }

        public static uint PlayAttackSpeedSound(string soundString, GameObject gameObject, float attackSpeedStat) =>
            PlaySound(soundString, gameObject);
    }
}
