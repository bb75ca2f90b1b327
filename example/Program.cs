// The game's part: loads the plug-in as BepInEx does, loads content, shows the lobby, starts a run
// with the doctor and runs commands typed on standard input.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Holds the survivor found by Start and the doctor body made by StartRun; Start must run
    /// first, Lobby needs Survivor set, and Hold, Status and the doctor commands need Doctor set by
    /// StartRun.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Null until Start finds a survivor whose body prefab is named PlagueDoctorBody; Main
        /// stops at once when it stays null.
        /// </summary>
        public static SurvivorDef Survivor { get; private set; }
        /// <summary>
        /// Set by StartRun; once the body is destroyed, UnityEngine.Object's bool test makes it
        /// read as false, which is how the commands and Status tell that the doctor is dead.
        /// </summary>
        public static CharacterBody Doctor { get; private set; }

        /// <summary>
        /// Gives at most two decimals with a dot in any machine culture, so 2.456f prints as "2.46"
        /// and 3f as "3".
        /// </summary>
        private static string N(float value) => value.ToString("0.##", CultureInfo.InvariantCulture);
        private static string Name(GameObject go) => go ? go.name : "nobody";
        /// <summary>
        /// The game time is right-aligned in six characters, so at 1.5 seconds a line starts "
        /// 1.5s  ".
        /// </summary>
        private static void Say(string text) => Console.WriteLine($"{N(Time.time),6}s  {text}");

        /// <summary>
        /// False before StartRun and after the doctor's body is destroyed, so state changes of
        /// other bodies are never printed.
        /// </summary>
        private static bool IsDoctor(GameObject go) => Doctor && go == Doctor.gameObject;

        /// <summary>Loads the plug-in from its folder, then the game's content; once a process.</summary>
        public static void Start()
        {
            // Survivor doubles as the once-only guard, so a later call returns at once only when
            // the lookup below found the survivor.
            if (Survivor != null) return;
            // These handlers turn each server-side damage, death, heal, state change of the doctor
            // and played sound into a timestamped line, and they stay subscribed for the whole
            // process.
            GlobalEventManager.onServerDamageDealt += r => Say(
                $"damage: {Name(r.attacker)} -> {Name(r.victim.gameObject)} {N(r.damageDealt)} ({r.damageInfo.damageType.damageSource}){(r.damageInfo.crit ? " crit" : "")}");
            GlobalEventManager.onCharacterDeathGlobal += r => Say($"death: {Name(r.victim.gameObject)}");
            HealthComponent.onCharacterHealServer += (h, amount) => Say($"heal: {h.name} +{N(amount)} ({N(h.health)}/{N(h.fullHealth)})");
            EntityStateMachine.onStateChangedGlobal += (m, s) => { if (IsDoctor(m.gameObject)) Say($"state: {m.customName} {s.GetType().Name}"); };
            Util.onSoundPlayed += (sound, go) => Say($"sound: {sound}");

            // The plug-in is expected next to the program and must load before LoadContent, which
            // only collects the content providers subscribed by the time it runs.
            Chainloader.Load(Path.Combine(AppContext.BaseDirectory, "PlagueDoctor.dll"));
            ContentManager.LoadContent();
            // A lookup by prefab name that gives null when no such survivor was registered, which
            // Main reports.
            Survivor = SurvivorCatalog.survivorDefs.FirstOrDefault(s => s.bodyPrefab && s.bodyPrefab.name == "PlagueDoctorBody");
        }

        /// <summary>The character select screen: the survivor's display and what its Animator plays.</summary>
        public static string Lobby()
        {
            // A throwaway copy of the display is made only to read what its Animator plays on
            // layer 0.
            GameObject display = Object.Instantiate(Survivor.displayPrefab);
            // Unity names copies with a "(Clone)" suffix, so the prefab's name is set back for the
            // printout.
            display.name = Survivor.displayPrefab.name;
            Animator animator = display.GetComponent<Animator>();
            // Layer 0's name and current state, or "nothing" when the display has no Animator.
            string plays = animator ? animator.GetLayerName(0) + " " + animator.GetCurrentStateName(0) : "nothing";
            // Destroyed at once instead of at the end of the frame, so no display object is left
            // in the scene.
            Object.DestroyImmediate(display);
            return $"lobby: {display.name} plays {plays}";
        }

        /// <summary>Starts a run as server with the doctor at the origin for the local user.</summary>
        public static CharacterBody StartRun()
        {
            // Set before spawning because SpawnBody gives the new body authority from
            // NetworkServer.active.
            NetworkServer.active = true;
            Doctor = Run.Begin().SpawnBody(Survivor.bodyPrefab, Vector3.zero, TeamIndex.Player);
            // Code that looks up the first local user's body then finds the doctor.
            LocalUserManager.GetFirstLocalUser().cachedBody = Doctor;
            // Steps the engine once so the new body has run before Main prints its position and
            // health.
            Engine.Step();
            return Doctor;
        }

        /// <summary>
        /// Spawns a LemurianBody at (x, 0, z) on the monster team and renames it; it needs a run
        /// from StartRun. A health of 50 makes it 50/50, while 0 or less keeps the prefab's values.
        /// </summary>
        public static CharacterBody Enemy(string name, float x, float z, float health = 0f)
        {
            CharacterBody enemy = Run.instance.SpawnBody(BodyCatalog.FindBodyPrefab("LemurianBody"), new Vector3(x, 0, z), TeamIndex.Monster);
            enemy.name = name;
            if (health > 0f) enemy.maxHealth = enemy.healthComponent.health = health;
            return enemy;
        }

        public static void EndRun()
        {
            // Destroying the run lets Run.OnDestroy clear Run.instance.
            Object.Destroy(Run.instance.gameObject);
            // A copy is walked because disabling a body runs OnDisable, which removes it from
            // readOnlyInstancesList.
            foreach (CharacterBody body in CharacterBody.readOnlyInstancesList.ToList()) Object.Destroy(body.gameObject);
            // The step lets the destroys queued above take effect before Main returns.
            Engine.Step();
        }

        /// <summary>
        /// Holds one skill button for seconds times 60 rounded steps, at least one: 0.5 gives 30
        /// steps, and 0 or 0.004 gives a single step. The release is pushed after the last step, so
        /// it is seen on the next step.
        /// </summary>
        public static void Hold(int slot, float seconds)
        {
            InputBankTest input = Doctor.inputBank;
            for (int steps = Math.Max(1, Mathf.RoundToInt(seconds * 60f)); steps > 0; steps--)
            {
                // Pushing true on every step keeps down set, while justPressed is true only on the
                // first step, because PushState compares with the previous state.
                Push(input, slot, true);
                Engine.Step();
            }
            Push(input, slot, false);
        }

        /// <summary>
        /// Slots 0 to 3 map to skill1 to skill4; any other value changes nothing.
        /// </summary>
        private static void Push(InputBankTest input, int slot, bool down)
        {
            if (slot == 0) input.skill1.PushState(down);
            if (slot == 1) input.skill2.PushState(down);
            if (slot == 2) input.skill3.PushState(down);
            if (slot == 3) input.skill4.PushState(down);
        }

        public static void Status()
        {
            CharacterBody d = Doctor;
            // False once the doctor's body has been destroyed, and then only the enemies and
            // objects are printed.
            if (d)
            {
                Console.WriteLine($"doctor: {d.name} health {N(d.healthComponent.health)}/{N(d.maxHealth)} position {d.transform.position} velocity {d.characterMotor.velocity}");
                Console.WriteLine("  states: " + string.Join(", ", d.GetComponents<EntityStateMachine>().Select(m => $"{m.customName} {m.state?.GetType().Name}")));
                Console.WriteLine("  buffs: " + string.Join(", ", BuffCatalog.buffDefs.Where(b => d.GetBuffCount(b) > 0).Select(b => $"{b.name} {d.GetBuffCount(b)}")));
                SkillLocator skills = d.GetComponent<SkillLocator>();
                // Reads all four slots, so the doctor must have every skill set.
                Console.WriteLine("  skills: " + string.Join(", ", new[] { skills.primary, skills.secondary, skills.utility, skills.special }
                    .Select(s => $"{s.skillDef.skillName} stock {s.stock}/{s.maxStock} cooldown {N(s.cooldownRemaining)} icon {Size(s.skillDef.icon?.texture)}")));
                Console.WriteLine($"  portrait {Size(d.portraitIcon)}, passive icon {Size(skills.passiveSkill.icon?.texture)}");
                Transform model = d.GetComponent<ModelLocator>().modelTransform;
                CharacterModel characterModel = model.GetComponent<CharacterModel>();
                // The renderers the CharacterModel lists, or every Renderer under the model when
                // there is no CharacterModel.
                Renderer[] renderers = characterModel
                    ? characterModel.baseRendererInfos.Select(r => r.renderer).ToArray()
                    : model.GetComponentsInChildren<Renderer>();
                Console.WriteLine($"  model: {model.name}, renderers " + string.Join(", ", renderers.Select(r => $"{r.name} {r.sharedMaterial?.name}")));
                HurtBoxGroup hurtBoxes = model.GetComponent<HurtBoxGroup>();
                ChildLocator locator = model.GetComponent<ChildLocator>();
                Console.WriteLine($"  hurtboxes {(hurtBoxes ? hurtBoxes.hurtBoxes.Length : 0)}, child locator: "
                    + (locator ? string.Join(", ", Enumerable.Range(0, locator.Count).Select(locator.FindChildName)) : "none"));
                Animator animator = model.GetComponent<Animator>();
                if (animator)
                    Console.WriteLine("  animator: " + string.Join("; ", Enumerable.Range(0, animator.layerCount)
                        .Select(i => $"{animator.GetLayerName(i)} {animator.GetCurrentStateName(i)} {N(animator.GetLayerWeight(i))}"))
                        + $"; attackRate {N(animator.GetFloat(Animator.StringToHash("attackRate")))}");
                TrailRenderer trail = model.GetComponentsInChildren<TrailRenderer>().FirstOrDefault();
                if (trail) Console.WriteLine($"  cane trail emitting {trail.emitting}");
            }
            else Console.WriteLine("doctor: dead");
            // Null when no buff has this name, and GetBuffCount(null) then gives 0 for every
            // enemy.
            BuffDef plague = BuffCatalog.buffDefs.FirstOrDefault(b => b.name == "bdPlagueDoctorPlague");
            // Every body other than the doctor is reported as an enemy, whatever its team.
            foreach (CharacterBody e in CharacterBody.readOnlyInstancesList.Where(b => b != Doctor))
            {
                ParticleSystem[] emitters = e.GetComponentsInChildren<ParticleSystem>().Where(p => p.isEmitting).ToArray();
                Console.WriteLine($"enemy {e.name}: health {N(e.healthComponent.health)}/{N(e.maxHealth)} position {e.transform.position} plague {e.GetBuffCount(plague)}"
                    + (emitters.Length > 0 ? $", emitters {emitters.Length} rate {N(emitters[0].emission.rateOverTime.constant)}" : ""));
            }
            // Lists only root objects, grouped by name, so three roots named Lemurian print as
            // "Lemurian x3".
            Console.WriteLine("objects: " + string.Join(", ", GameObject.Live.Where(g => g.transform.parent == null)
                .GroupBy(g => g.name).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key)));
        }

        private static string Size(Texture t) => t ? $"{t.width}x{t.height}" : "none";
    }

    /// <summary>
    /// Reads commands from standard input until it ends or an endrun command, each on its own line.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The order gives the slot numbers that Host.Push maps to skill1 to skill4.
        /// </summary>
        private static readonly string[] Slots = { "primary", "secondary", "utility", "special" };
        /// <summary>
        /// Commands that use the doctor's body, refused once it is dead.
        /// </summary>
        private static readonly string[] DoctorCommands = { "aim", "move", "press", "hold", "attackspeed", "hurt" };

        public static void Main()
        {
            Host.Start();
            if (Host.Survivor == null) { Console.WriteLine("The doctor was not built."); return; }
            Console.WriteLine(Host.Lobby());
            CharacterBody doctor = Host.StartRun();
            Console.WriteLine($"run started: {doctor.name} at {doctor.transform.position}, {doctor.healthComponent.health} health");
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // A '#' starts a comment, so "hold primary 1 # charge" runs as hold, primary, 1.
                int hash = line.IndexOf('#');
                // A null separator list splits on any whitespace, and runs of spaces give no empty
                // words.
                string[] words = (hash >= 0 ? line.Substring(0, hash) : line).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                try
                {
                    // Run returns false only after endrun, which ends the program.
                    if (!Run(words)) return;
                }
                catch (FormatException) { Console.WriteLine("bad number in: " + line.Trim()); }
                catch (IndexOutOfRangeException) { Console.WriteLine("missing argument in: " + line.Trim()); }
            }
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse the same on every machine, and exponents such as 1e2
        /// are accepted.
        /// </summary>
        private static float F(string word) => float.Parse(word, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static int Slot(string word)
        {
            int slot = Array.IndexOf(Slots, word);
            // An unknown slot name is reported by Main as a bad number in the line.
            if (slot < 0) throw new FormatException();
            return slot;
        }

        /// <summary>Runs one command; false once the run has ended.</summary>
        private static bool Run(string[] w)
        {
            CharacterBody doctor = Host.Doctor;
            // Checked before the switch so a doctor command never reads the body of a dead doctor.
            if (!doctor && DoctorCommands.Contains(w[0]))
            {
                Console.WriteLine("the doctor is dead");
                return true;
            }
            switch (w[0])
            {
                case "enemy":
                    // enemy NAME X Z [HEALTH]; without the fifth word the prefab's health is kept.
                    Host.Enemy(w[1], F(w[2]), F(w[3]), w.Length > 4 ? F(w[4]) : 0f);
                    break;
                case "wait":
                    Engine.Run(F(w[1]));
                    break;
                case "status":
                    Host.Status();
                    break;
                case "endrun":
                    Host.EndRun();
                    Console.WriteLine("run ended");
                    return false;
                case "teleporter":
                    // Each use makes a new Teleporter object and starts charging it.
                    new GameObject("Teleporter").AddComponent<TeleporterInteraction>().BeginCharging();
                    break;
                case "lang":
                    if (!Language.SetCurrentLanguage(w[1])) Console.WriteLine("no such language: " + w[1]);
                    break;
                case "text":
                    Console.WriteLine(Language.currentLanguage.GetLocalizedStringByToken(w[1]));
                    break;
                case "aim":
                    // Normalized, so "aim 0 0 2" aims straight ahead; with 0 0 0 Unity gives a
                    // zero vector.
                    doctor.inputBank.aimDirection = new Vector3(F(w[1]), F(w[2]), F(w[3])).normalized;
                    break;
                case "move":
                    // Only X and Z are used, as a flat direction of length 1.
                    doctor.inputBank.moveVector = new Vector3(F(w[1]), 0, F(w[2])).normalized;
                    break;
                case "press":
                    // A hold of 0 seconds, which still lasts one step.
                    Host.Hold(Slot(w[1]), 0f);
                    break;
                case "hold":
                    Host.Hold(Slot(w[1]), F(w[2]));
                    break;
                case "attackspeed":
                    // Set directly, and nothing in these classes recomputes it afterwards.
                    doctor.attackSpeed = F(w[1]);
                    break;
                case "hurt":
                    // Damage with no attacker, at the doctor's core position, one unit above its
                    // feet.
                    doctor.healthComponent.TakeDamage(new DamageInfo { damage = F(w[1]), position = doctor.corePosition });
                    break;
                default:
                    Console.WriteLine("unknown command: " + w[0]);
                    break;
            }
            return true;
        }
    }
}
