/*
 * Checks when voice lines play: the spawn line after a delay, the special's line, the low-health
 * line once per drop, a cooldown that holds back unforced lines, the death line, and silence when
 * there is no voice folder. Each line is told apart by its length in Game.Voice, as listed above
 * Said.
 */
using System.IO;
using System.Linq;
using RoR2;
using Xunit;

namespace PlagueDoctor.Tests
{
    public class VoiceTests
    {
        // Lines by length: spawn 0.50 s, kill 0.30, death 0.70, special 0.40, lowhp 0.20, teleporter 0.60.
        private static int Said(string seconds) => Game.Voice.Count(l => l.Contains($" {seconds} s WAVE"));

        /// <summary>
        /// Only the damage field is set, so the hit comes from no attacker.
        /// </summary>
        private static void Hurt(CharacterBody doctor, float damage) =>
            doctor.healthComponent.TakeDamage(new DamageInfo { damage = damage });

        /// <summary>
        /// Heals 100 at once, enough to lift the doctor out of the low-health range after a 100
        /// hit.
        /// </summary>
        private static void Heal(CharacterBody doctor) => doctor.healthComponent.Heal(100f, default, true);

        [Fact]
        public void DoctorSpeaksAfterSpawnAndOnTheSpecial()
        {
            Game.NewRun();
            // The spawn line has not played at 1.4 s and has played by 1.6 s.
            Game.Wait(1.4f);
            Assert.Empty(Game.Voice);
            Game.Wait(0.2f);
            Assert.Equal(1, Said("0.50"));
            Game.Press(3);
            Game.Wait(0.05f);
            Assert.Equal(1, Said("0.40"));
        }

        [Fact]
        public void LowHealthLineOncePerDropRearmedByHealing()
        {
            CharacterBody doctor = Game.NewRun();
            // The 6 s wait keeps the spawn line's cooldown out of the way.
            Game.Wait(6f);
            Hurt(doctor, 100f);
            Game.Wait(0.1f);
            // A second hit while still low does not repeat the line; only the heal rearms it.
            Hurt(doctor, 5f);
            Game.Wait(5f);
            Assert.Equal(1, Said("0.20"));
            Heal(doctor);
            Game.Wait(0.1f);
            Hurt(doctor, 100f);
            Game.Wait(0.1f);
            Assert.Equal(2, Said("0.20"));
        }

        [Fact]
        public void CooldownHoldsUnforcedLinesAndForcedLinesPass()
        {
            CharacterBody doctor = Game.NewRun();
            Game.Wait(2f);
            // The teleporter line plays at once even though the spawn line came only about 0.5 s
            // earlier, so a forced line passes the cooldown.
            new UnityEngine.GameObject("T").AddComponent<TeleporterInteraction>().BeginCharging();
            Assert.Equal(1, Said("0.60"));
            Game.Wait(3.7f);
            Hurt(doctor, 100f);
            Game.Wait(0.1f);
            // 3.8 s after the teleporter line the low-health line is held back; after a heal
            // rearms it, the line plays at 4.4 s.
            Assert.Equal(0, Said("0.20"));
            Heal(doctor);
            Game.Wait(0.5f);
            Hurt(doctor, 100f);
            Game.Wait(0.1f);
            Assert.Equal(1, Said("0.20"));
        }

        [Fact]
        public void OwnDeathSaysTheDeathLineAndNoKillLine()
        {
            CharacterBody doctor = Game.NewRun();
            Game.Wait(6f);
            // Seeding the random generator fixes which line is picked. A self-kill gives the death
            // line and no kill line.
            UnityEngine.Random.InitState(1);
            doctor.healthComponent.TakeDamage(new DamageInfo { damage = 1000f, attacker = doctor.gameObject });
            Assert.Equal((1, 0), (Said("0.70"), Said("0.30")));
        }

        [Fact]
        public void WithoutVoiceFolderTheDoctorStaysSilent()
        {
            Game.NewRun();
            // Initializing from an empty folder logs the silence message instead of failing.
            Voice.Initialize(Directory.CreateTempSubdirectory().FullName);
            Assert.Contains("No voice folder, the doctor stays silent.", Game.Output);
        }
    }
}
