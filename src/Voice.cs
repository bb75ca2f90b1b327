/*
 * Plays character voice clips from .wav files in a voice folder beside the plugin. Initialize
 * loads and pins every file, grouped by name prefix, then subscribes to body start, client damage
 * notifications, teleporter charging and the per-frame update. Each handler ends in Say, which
 * picks a random clip from one group and passes its bytes to the Windows winmm PlaySound. Say and
 * the spawn handler share a per-body cooldown table.
 */
using BepInEx.Logging;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;

namespace PlagueDoctor
{
    /// <summary>
    /// Всё, что доктор умеет *говорить*.
    /// Звуковые файлы берутся из папки voice рядом с dll и раскладываются по категориям:
    ///   spawn  — появление доктора
    ///   kill   — убил врага
    ///   death  — доктор сам умер
    ///   special — «чёрная смерть»
    ///   lowhp   — осталось мало жизни
    ///   teleporter — телепортер начал заряжаться
    /// Имя файла выбирает категорию: spawn_1.wav, kill_2.wav и т.д. Можно несколько вариантов на строку —
    /// доктор возьмёт случайный.
    /// </summary>
    internal static class Voice
    {
        public const string Spawn    = "spawn";
        public const string Kill     = "kill";
        public const string Special  = "special";
        public const string LowHealth = "lowhp";
        public const string Teleporter = "teleporter";
        public const string Death    = "death";

        /// <summary>
        /// Maps a group name to pinned clip buffers; one group holds every variant file of a line.
        /// </summary>
        private static readonly Dictionary<string, List<GCHandle>> _lines = new Dictionary<string, List<GCHandle>>();
        private static readonly Dictionary<CharacterBody, float>   _nextLine = new Dictionary<CharacterBody, float>();
        private static readonly HashSet<CharacterBody> _lowHealth = new HashSet<CharacterBody>();

        // у одного тела пауза между репликами: иначе убийство с AoE-уроном вызывает очередь звуков
        private const float Cooldown = 4f;
        private const float KillChance = 0.35f;
        private const float HearingDistance = 45f;

        public static void Initialize(string pluginFolder)
        {
            string dir = Path.Combine(pluginFolder, "voice");
            if (!Directory.Exists(dir))
            {
                Plugin.Log.LogInfo("No voice folder, the doctor stays silent.");
                return;
            }

            foreach (string file in Directory.GetFiles(dir, "*.wav"))
            {
                string name = Path.GetFileNameWithoutExtension(file).ToLowerInvariant();
                int sep = name.LastIndexOf('_');
                // The key is the name before its last underscore: kill_2.wav gives kill and
                // spawn.wav gives spawn. low_hp_1.wav gives low_hp, which does not match the lowhp
                // constant. A leading underscore (sep 0) keeps the whole name.
                string key = sep > 0 ? name.Substring(0, sep) : name;

                if (!_lines.TryGetValue(key, out var list))
                    _lines[key] = list = new List<GCHandle>();
                // байты держим под постоянным handle'ом: SND_MEMORY требует адрес, живущий долго
                list.Add(GCHandle.Alloc(File.ReadAllBytes(file), GCHandleType.Pinned));
            }
            Plugin.Log.LogInfo("Voice lines: " + string.Join(", ", _lines.Select(l => $"{l.Key} ×{l.Value.Count}")));

            CharacterBody.onBodyStartGlobal += body =>
            {
                if (IsDoctor(body))
                {
                    // Setting the cooldown 1.5 s ahead blocks unforced lines until the forced
                    // spawn line fires.
                    _nextLine[body] = Time.time + 1.5f; // даём загрузиться перед первой репликой
                    Delayed(body, Spawn, 1.5f);
                }
            };

            GlobalEventManager.onClientDamageNotified += OnDamage;

            TeleporterInteraction.onTeleporterBeginChargingGlobal += _ =>
            {
                CharacterBody doctor = CharacterBody.readOnlyInstancesList.FirstOrDefault(IsDoctor);
                if (doctor != null) Say(doctor, Teleporter, force: true);
            };

            RoR2Application.onUpdate += CheckHealth;
        }

        private static bool IsDoctor(CharacterBody body) =>
            body != null && PlagueDoctorContent.BodyIndex != BodyIndex.None && body.bodyIndex == PlagueDoctorContent.BodyIndex;

        public static void Say(CharacterBody body, string line, bool force = false)
        {
            if (!_lines.TryGetValue(line, out var list) || list.Count == 0 || body == null) return;

            // force skips only the cooldown. The hearing check still applies, and a forced line
            // still restarts the 4 s cooldown.
            if (!force && _nextLine.TryGetValue(body, out float next) && Time.time < next) return;

            CharacterBody local = LocalBody();
            // Distance is compared squared, against 45² = 2025. With no local body, or when the
            // speaker is the local body, the line plays.
            if (local != null && local != body && (local.corePosition - body.corePosition).sqrMagnitude
                > HearingDistance * HearingDistance)
                return;

            _nextLine[body] = Time.time + Cooldown;
            var data = list[UnityEngine.Random.Range(0, list.Count)];
            // SND_MEMORY makes the pointer a whole in-memory WAV image, and SND_ASYNC returns at
            // once. A new PlaySound call stops any clip still playing from an earlier call.
            PlaySound(data.AddrOfPinnedObject(), IntPtr.Zero, SND_ASYNC | SND_NODEFAULT | SND_MEMORY);
        }

        private static void Delayed(CharacterBody body, string line, float delay)
        {
            float at = Time.time + delay;
            // The local function removes itself from onUpdate once the delay has passed, so it
            // fires once.
            void tick()
            {
                if (Time.time < at) return;
                RoR2Application.onUpdate -= tick;
                Say(body, line, force: true);
            }
            RoR2Application.onUpdate += tick;
        }

        private static CharacterBody LocalBody() =>
            LocalUserManager.GetFirstLocalUser()?.cachedBody;

        private static void OnDamage(DamageDealtMessage message)
        {
            if (message?.victim == null) return;
            var victim = message.victim.GetComponent<HealthComponent>();
            // Only messages whose victim is already dead count. The doctor's own death is forced
            // and ends the handler, and a kill by the doctor speaks 35% of the time, subject to
            // the cooldown.
            if (victim == null || victim.alive) return;

            CharacterBody attacker = message.attacker != null ? message.attacker.GetComponent<CharacterBody>() : null;

            if (IsDoctor(victim.body)) { Say(victim.body, Death, force: true); return; }
            if (IsDoctor(attacker) && UnityEngine.Random.value < KillChance) Say(attacker, Kill);
        }

        private static void CheckHealth()
        {
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList)
            {
                if (!IsDoctor(body) || body.healthComponent == null) continue;
                bool low = body.healthComponent.alive
                    && body.healthComponent.combinedHealthFraction < 0.25f;

                // HashSet.Add is true only on entry into the set, so the line plays once per drop
                // below 25%. If the cooldown blocks it, it is not retried until health rises back
                // to 25% or the doctor dies.
                if (low && _lowHealth.Add(body)) Say(body, LowHealth);
                else if (!low) _lowHealth.Remove(body);
            }
            // Destroyed bodies compare equal to null under Unity's rules and are pruned here.
            _lowHealth.RemoveWhere(b => b == null);
        }

        private const uint SND_ASYNC = 0x0001, SND_NODEFAULT = 0x0002, SND_MEMORY = 0x0004;

        [DllImport("winmm.dll", SetLastError = true)]
        private static extern bool PlaySound(IntPtr sound, IntPtr module, uint flags);
    }
}
