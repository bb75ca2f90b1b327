/*
 * Checks the plague buff: hits add stacks, ticks deal damage per stack without adding stacks, tick
 * timing follows attack speed, five stacks set off an epidemic blast, the special detonates
 * stacks, the heal counts infected enemies, and a run's end clears the plague. Results come from
 * counting log fragments shaped like "-> target damage (source)" in Game.Output through
 * SkillTests.Count.
 */
using Example;
using RoR2;
using UnityEngine;
using Xunit;
using static PlagueDoctor.Tests.SkillTests;

namespace PlagueDoctor.Tests
{
    public class PlagueTests
    {
        [Fact]
        public void HitInfectsAndPlagueTicksWithoutAddingStacks()
        {
            Game.NewRun();
            CharacterBody lem = Game.Enemy("lem", 0, 2);
            Game.Press(0); Game.Wait(0.25f); // the hit lands at 0.2 s
            Assert.Equal(1, Stacks(lem));
            Game.Wait(0.4f);
            // The first tick comes 0.5 s after the hit: none has come by 0.65 s, one by 0.75 s,
            // and a second one 1 s later, while the stack count stays at 1.
            Assert.Equal(0, Count("(DoT)"));
            Game.Wait(0.1f);
            Assert.Equal(1, Count("-> lem 5.25 (DoT)"));
            Game.Wait(1f);
            Assert.Equal(2, Count("-> lem 5.25 (DoT)"));
            Assert.Equal(1, Stacks(lem));
        }

        [Fact]
        public void TicksDealPerStackAndComeFasterWithAttackSpeed()
        {
            CharacterBody doctor = Game.NewRun();
            Game.Enemy("lem", 0, 3);
            doctor.attackSpeed = 2.5f;
            Game.Press(1); Game.Wait(2f); // ticks at 0.5, 0.9, 1.3, 1.7 s (at speed 1: 0.5, 1.5 s)
            // Each tick is 10.5, twice the one-stack 5.25, because the flask adds 2 stacks.
            Assert.Equal(4, Count("-> lem 10.5 (DoT)"));
        }

        [Fact]
        public void EpidemicAtFiveStacksBlastsOncePerStepAndStartsOver()
        {
            CharacterBody doctor = Game.NewRun();
            // near is 8 units from lem and inside the blast; far is 10 units from lem and left
            // untouched at full health.
            CharacterBody lem = Game.Enemy("lem", 0, 2), near = Game.Enemy("near", 8, 2), far = Game.Enemy("far", 0, 12);
            doctor.attackSpeed = 10f;
            Game.Press(0); Game.Wait(0.2f); // 4 hits a swing
            Assert.Equal(4, Stacks(lem));
            Game.Press(0); Game.Wait(0.2f); // 5 to 8 stacks in one step
            // Each target takes a single 45 blast, not one blast per stack over five, and lem and
            // near are both left at 1 stack.
            Assert.Equal(1, Count("-> lem 45 (NoneSpecified)"));
            Assert.Equal(1, Count("-> near 45 (NoneSpecified)"));
            Assert.Equal(1000f, far.healthComponent.health);
            Assert.Equal(1, Stacks(lem));
            Assert.Equal(1, Stacks(near));
            Game.Press(0); Game.Wait(0.2f); // 1 + 4 = 5 again
            Assert.Equal(2, Count("-> lem 45 (NoneSpecified)"));
        }

        [Fact]
        public void SpecialHitDetonates22Point5PerStack()
        {
            CharacterBody doctor = Game.NewRun();
            CharacterBody lem = Game.Enemy("lem", 0, 2);
            doctor.attackSpeed = 3f;
            Game.Press(0); Game.Wait(0.3f);
            Assert.Equal(3, Stacks(lem));
            // Aiming steeply down makes the leap come down close to where it started, on top of
            // lem.
            doctor.inputBank.aimDirection = new Vector3(0, -1, 0.1f).normalized;
            Game.Press(3); Game.Wait(1.5f);
            // 3 stacks × 22.5 = 67.5, dealt as one hit, and the stacks are cleared.
            Assert.Equal(1, Count("-> lem 67.5 (DoT)"));
            Assert.Equal(0, Stacks(lem));
        }

        [Fact]
        public void HealCountsAtMostTenInfectedEnemies()
        {
            CharacterBody doctor = Game.NewRun();
            // Eleven enemies stand at x from -5 to 5 on one row.
            for (int i = 0; i < 11; i++) Game.Enemy("e" + i, i - 5, 1);
            doctor.healthComponent.health = 50f;
            doctor.inputBank.aimDirection = Vector3.down;
            Game.Press(1); Game.Wait(1.1f);
            Assert.Equal(11, Count("(Secondary)"));
            // Health goes from 50 to 55.2 of 130 even though all eleven were hit, so only ten of
            // them count toward the heal.
            Assert.Contains("heal: PlagueDoctorBody +5.2 (55.2/130)", Game.Output);
        }

        [Fact]
        public void RunEndClearsThePlague()
        {
            Game.NewRun();
            Game.Enemy("lem", 0, 2);
            Game.Press(0); Game.Wait(0.3f);
            // Destroying the run object ends the run, and a new run starts with the enemy still
            // present. Over the next 2 s the log shows only the original hit and no ticks.
            Object.Destroy(Run.instance.gameObject); // the run ends before the first tick; the enemy lives on
            Host.StartRun();
            Game.Wait(2f);
            Assert.Equal(1, Count("-> lem 48 (Primary)"));
            Assert.Equal(0, Count("(DoT)"));
        }
    }
}
