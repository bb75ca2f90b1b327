/*
 * Checks each skill's numbers and behaviour by pressing slots on a new run and counting damage
 * lines: the three-step cane combo, echo hits from bonus attack speed, the flask's blast and acid
 * pool, charges and cooldowns, the cloaking dash, and the three-stage special. The last test sends
 * a CaneSwing step through a NetworkWriter and a NetworkReader and checks the step survives. Count
 * and Stacks are shared with PlagueTests through a static import.
 */
using System.Linq;
using System.Text.RegularExpressions;
using PlagueDoctor.States;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace PlagueDoctor.Tests
{
    public class SkillTests
    {
        /// <summary>
        /// Escaping makes dots and parentheses match literally, and Matches counts every
        /// non-overlapping occurrence in the whole of Game.Output.
        /// </summary>
        internal static int Count(string text) => Regex.Matches(Game.Output, Regex.Escape(text)).Count;
        internal static int Stacks(CharacterBody body) => body.GetBuffCount(PlagueDoctorContent.PlagueBuff);

        [Fact]
        public void CaneComboHits48Then48Then90AndTheLastKnocksUp()
        {
            Game.NewRun();
            CharacterBody lem = Game.Enemy("lem", 0, 2);
            Game.Press(0); Game.Wait(0.5f);
            Game.Press(0); Game.Wait(0.5f);
            Assert.Equal(2, Count("-> lem 48 (Primary)"));
            // The first two steps leave lem on the ground; the third step's 90 hit lifts it above
            // 2.
            Assert.Equal(0f, lem.transform.position.y);
            Game.Press(0); Game.Wait(0.6f);
            Assert.Equal(1, Count("-> lem 90 (Primary)"));
            Assert.Equal(3, Stacks(lem));
            Assert.True(lem.transform.position.y > 2f);
        }

        [Fact]
        public void EchoesHitAtHalfPerFullBonusAttackSpeedUpToThree()
        {
            CharacterBody doctor = Game.NewRun();
            Game.Enemy("lem", 0, 2);
            // At 2.5 the bonus is 1.5, which gives one echo at 24, half of 48. At 10 echoes stop
            // at three, so the second swing adds three more: 4 echoes in all.
            doctor.attackSpeed = 2.5f;
            Game.Press(0); Game.Wait(0.3f);
            Assert.Equal(1, Count("-> lem 24 (Primary)"));
            doctor.attackSpeed = 10f;
            Game.Press(0); Game.Wait(0.3f);
            Assert.Equal(2, Count("-> lem 48 (Primary)"));
            Assert.Equal(4, Count("-> lem 24 (Primary)"));
        }

        [Fact]
        public void FlaskBlastsLeavesAcidPoolAndLaunches()
        {
            CharacterBody doctor = Game.NewRun();
            CharacterBody lem = Game.Enemy("lem", 0, 3);
            // One engine step after the press, the launch velocity is already set and the blast
            // has already landed.
            Game.Press(1); Engine.Step();
            Assert.Equal(new Vector3(0f, 13f, 30f), doctor.characterMotor.velocity);
            Assert.Equal(1, Count("-> lem 60 (Secondary)"));
            Assert.Equal(2, Stacks(lem));
            // Single fails unless exactly one pool owned by the doctor exists. Its damage of 7.5
            // is half the doctor's damage of 15.
            GameObject pool = GameObject.Live.Single(g => g.name == "CrocoLeapAcid" && g.GetComponent<ProjectileController>().owner == doctor.gameObject);
            Assert.Equal(7.5f, pool.GetComponent<ProjectileDamage>().damage);
        }

        [Fact]
        public void FlaskHasTwoChargesAndSpecialCooldownStartsWhenItEnds()
        {
            CharacterBody doctor = Game.NewRun();
            SkillLocator skills = doctor.GetComponent<SkillLocator>();
            // The special runs first. Its cooldown counts from when it ends, 1.2 s after the press
            // (10.6 - 9.4).
            Game.Press(3); Game.Wait(1.5f);
            // Three presses start only two flasks, because the skill holds two charges.
            for (int i = 0; i < 3; i++) { Game.Press(1); Game.Wait(0.5f); }
            Assert.Equal(2, Count("state: Body FlyingFlask"));
            // The stock is still empty at 4.8 s after the first flask and back to one by 5.1 s.
            Game.Wait(3.3f); // 4.8 s after the first flask
            Assert.Equal(0, skills.secondary.stock);
            Game.Wait(0.3f);
            Assert.Equal(1, skills.secondary.stock);
            Game.Wait(3.9f); // 10.6 s after the press, 9.4 s after the special ended
            Assert.Equal(0, skills.special.stock);
            Game.Wait(1f);
            Assert.Equal(1, skills.special.stock);
        }

        [Fact]
        public void SmokeDashCloaksDashesAndHits()
        {
            CharacterBody doctor = Game.NewRun();
            CharacterBody lem = Game.Enemy("lem", 0, 2);
            Game.Press(2); Engine.Step();
            Assert.Equal(1, doctor.GetBuffCount(RoR2Content.Buffs.Cloak));
            Assert.Equal(1, doctor.GetBuffCount(RoR2Content.Buffs.CloakSpeed));
            Assert.Equal(1, doctor.GetBuffCount(RoR2Content.Buffs.HiddenInvincibility));
            Game.Wait(0.5f);
            // Within 0.5 s the doctor moves to between 16.7 and 17.6 on z, passing lem at z = 2.
            // It hits lem twice for 22.5, adding two stacks per hit.
            Assert.InRange(doctor.transform.position.z, 16.7f, 17.6f);
            Assert.Equal(2, Count("-> lem 22.5 (Utility)"));
            Assert.Equal(4, Stacks(lem));
            Assert.Contains("sound: Play_bandit2_shift_enter", Game.Output);
            Assert.Contains("sound: Play_bandit2_shift_exit", Game.Output);
            // Dashing in place, an enemy inside the radius is hit at 0, 0.08, 0.16, 0.24 and 0.32 s.
            Game.Wait(6f);
            // The 6 s wait lets the dash come off cooldown. Aiming straight up keeps the dash in
            // place, so near stays in the radius for all five hits.
            Game.Enemy("near", doctor.transform.position.x, doctor.transform.position.z + 1f);
            doctor.inputBank.aimDirection = Vector3.up;
            Game.Press(2); Game.Wait(0.5f);
            Assert.Equal(5, Count("-> near 22.5 (Utility)"));
        }

        [Fact]
        public void BlackDeathLeapsHoversAndSlams()
        {
            CharacterBody doctor = Game.NewRun();
            CharacterBody lem = Game.Enemy("lem", 0, 2);
            doctor.inputBank.aimDirection = new Vector3(0, -1, 0.1f).normalized;
            Game.Press(3); Engine.Step();
            // The leap starts with an upward speed of 34.
            Assert.Equal(34f, doctor.characterMotor.velocity.y);
            Game.Wait(1.5f);
            string o = Game.Output;
            int leap = o.IndexOf("state: Body BlackDeathLeap"), hover = o.IndexOf("state: Body BlackDeathHover");
            int slam = o.IndexOf("state: Body BlackDeathSlam"), hit = o.IndexOf("-> lem 180 (Special)");
            // The first log positions prove the order: leap, hover, slam, then the 180 hit.
            Assert.True(0 <= leap && leap < hover && hover < slam && slam < hit);
            Assert.Equal(0, Stacks(lem));
        }

        [Fact]
        public void CaneStepCrossesTheNetwork()
        {
            CharacterBody doctor = Game.NewRun();
            Game.Enemy("lem", 0, 2);
            var sent = new CaneSwing();
            // Step 2 is the third step of the combo, the 90 hit. Only the received copy ever runs.
            sent.SetStep(2);
            var writer = new NetworkWriter();
            sent.OnSerialize(writer);
            var received = new CaneSwing();
            received.OnDeserialize(new NetworkReader(writer.ToArray()));
            // Putting the deserialized state on the Weapon machine plays it, and one 90 hit shows
            // the step came through.
            EntityStateMachine.FindByCustomName(doctor.gameObject, "Weapon").SetNextState(received);
            Game.Wait(0.5f);
            Assert.Equal(1, Count("-> lem 90 (Primary)"));
        }
    }
}
