/*
 * Checks the survivor's look: the loaded model's parts, materials, child names and hurt box, the
 * soft fallback when no model bundle is found, materials picked by part name, the particle effects
 * that skills and the plague buff spawn, and the animator layers the states drive. Effects are
 * found by scanning every live object, and a shared seen set lets a test count only the effects
 * spawned since its last check. Each test starts with Game.NewRun and moves time forward with
 * Game.Wait.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using Example;
using PlagueDoctor.States;
using RoR2;
using UnityEngine;
using Xunit;

namespace PlagueDoctor.Tests
{
    public class LookTests
    {
        /// <summary>
        /// Reads the model through the body's ModelLocator, so every assertion sees the same
        /// transform the game uses.
        /// </summary>
        private static Transform Model(CharacterBody doctor) => doctor.GetComponent<ModelLocator>().modelTransform;

        /// <summary>
        /// The component check relies on Unity's implicit bool conversion, so objects named
        /// PlagueDoctorFx that have no ParticleSystem are ignored.
        /// </summary>
        private static GameObject[] Fx() =>
            GameObject.Live.Where(g => g.name == "PlagueDoctorFx" && g.GetComponent<ParticleSystem>()).ToArray();

        /// <summary>
        /// Two calls in a row return the new effects once and then an empty array, unless more
        /// effects appeared in between.
        /// </summary>
        private static GameObject[] Fresh(HashSet<GameObject> seen)
        {
            GameObject[] fresh = Fx().Where(g => !seen.Contains(g)).ToArray();
            seen.UnionWith(fresh);
            return fresh;
        }

        [Fact]
        public void DoctorWearsHisOwnModel()
        {
            CharacterBody doctor = Game.NewRun();
            Transform model = Model(doctor);
            Assert.Equal("mdlPlagueDoctor", model.name);
            // Only renderers whose names start with PD_ are compared, each one as "renderer
            // material", in baseRendererInfos order.
            Assert.Equal(new[] { "PD_Coat matPlagueDoctorSkin", "PD_Mask matPlagueDoctorMask", "PD_Leather matPlagueDoctorLeather",
                    "PD_Brass matPlagueDoctorBrass", "PD_Lens.L matPlagueDoctorLens", "PD_Wood matPlagueDoctorWood" },
                model.GetComponent<CharacterModel>().baseRendererInfos.Where(r => r.renderer.name.StartsWith("PD_")).Select(r => r.renderer.name + " " + r.defaultMaterial.name));
            // Single throws unless the model has exactly one hurt box, and that box must point
            // back at this body's own health component.
            Assert.Same(doctor.healthComponent, model.GetComponent<HurtBoxGroup>().hurtBoxes.Single().healthComponent);
            ChildLocator locator = model.GetComponent<ChildLocator>();
            // Names are read by index from 0 to Count - 1, so this also fixes their order.
            Assert.Equal(new[] { "Cane", "HandL", "HandR", "Head", "Chest", "Hips" }, Enumerable.Range(0, locator.Count).Select(locator.FindChildName));
            Assert.Equal("cane", locator.FindChild("Cane").name);
            Assert.Single(model.GetComponentsInChildren<TrailRenderer>());
            // The true argument includes inactive renderers of the display prefab.
            Assert.All(Host.Survivor.displayPrefab.GetComponentsInChildren<Renderer>(true), r => Assert.StartsWith("matPlagueDoctor", r.sharedMaterial.name));
            Assert.True(model.GetComponent<LayerFader>());
            Assert.Equal("lobby: PlagueDoctorDisplay plays Base Layer SelectFlask", Host.Lobby());
        }

        [Fact]
        public void WithoutTheBundleLoadFailsSoft()
        {
            Game.NewRun();
            // An empty temporary folder has no bundle, so Load returns false and logs the message
            // instead of throwing.
            Assert.False(DoctorModel.Load(Directory.CreateTempSubdirectory().FullName));
            Assert.Contains("No model bundle next to the mod, keeping Bandit's model.", Game.Output);
        }

        [Fact]
        public void PartsGetMaterialsByName()
        {
            CharacterBody doctor = Game.NewRun();
            string dir = Directory.CreateTempSubdirectory().FullName;
            // One root with an Animator and four renderer parts. Expected: PD_Feather gets its own
            // material, the numbered PD_Coat.001 still maps to the coat material, and both parts
            // flagged Textured end up with one shared skin material.
            File.WriteAllLines(Path.Combine(dir, "plaguedoctor"), new[] { "stand-in asset bundle", "mdlPlagueDoctor Animator",
                "mdlPlagueDoctor/PD_Feather Renderer", "mdlPlagueDoctor/PD_Coat.001 Renderer",
                "mdlPlagueDoctor/PD_Hat Renderer Textured", "mdlPlagueDoctor/PD_Glove Renderer Textured" });
            // The finally block reloads from Plugin.Folder, so later tests get the real model back
            // even when an assertion here fails.
            try
            {
                Assert.True(DoctorModel.Load(dir));
                // The display is built with a null argument and destroyed once its materials are
                // read, so it does not stay among the live objects.
                GameObject display = DoctorModel.MakeDisplay(null);
                Material[] m = display.GetComponentsInChildren<Renderer>().Select(r => r.sharedMaterial).ToArray();
                Object.DestroyImmediate(display);
                Assert.Equal(("matPlagueDoctorFeather", "matPlagueDoctorCoat"), (m[0].name, m[1].name));
                // The feather material takes its colour and smoothness from the coat, so these
                // values compare equal even though the names differ.
                Assert.Equal(m[1].GetColor("_Color"), m[0].GetColor("_Color"));
                Assert.Equal(m[1].GetFloat("_Smoothness"), m[0].GetFloat("_Smoothness"));
                Assert.Equal("matPlagueDoctorSkin", m[2].name);
                Assert.Same(m[2], m[3]);
                // The skin material is the same instance that the live model's first renderer
                // uses, not a copy.
                Assert.Same(Model(doctor).GetComponent<CharacterModel>().baseRendererInfos[0].defaultMaterial, m[2]);
            }
            finally { DoctorModel.Load(Plugin.Folder); }
        }

        [Fact]
        public void EachSkillLeavesParticleEffects()
        {
            Game.NewRun();
            // Effects that were alive before any press count as already seen.
            var seen = new HashSet<GameObject>(Fx());
            // Slots 0 to 3 are primary, secondary, utility and special. Each press is checked
            // after 0.3 s, and then 2 s pass before the next slot.
            for (int slot = 0; slot < 4; slot++)
            {
                Game.Press(slot);
                Game.Wait(0.3f);
                Assert.True(Fresh(seen).Length > 0, "no effect from slot " + slot);
                Game.Wait(2f);
            }
        }

        [Fact]
        public void InfectedEmitterFollowsStacksAndHeavyInfectionBursts()
        {
            Game.NewRun();
            CharacterBody enemy = Game.Enemy("E", 0f, 20f);
            BuffIndex plague = PlagueDoctorContent.PlagueBuff.buffIndex;
            var seen = new HashSet<GameObject>(Fx());
            // Sets the stack count directly and waits 0.25 s for the emitter to update. Single
            // fails if the enemy carries more than one emitter.
            float Rate(int stacks)
            {
                enemy.SetBuffCount(plague, stacks);
                Game.Wait(0.25f);
                return enemy.GetComponentsInChildren<ParticleSystem>().Single().emission.rateOverTime.constant;
            }
            // Flushes pending effects first, so the returned count covers only what removing every
            // stack spawned.
            int Clear()
            {
                Fresh(seen);
                enemy.SetBuffCount(plague, 0);
                Game.Wait(0.25f);
                Assert.Empty(enemy.GetComponentsInChildren<ParticleSystem>());
                return Fresh(seen).Length;
            }
            // Rates go 9, 21 and 27 for 1, 3 and 4 stacks, which is 3 plus 6 per stack. Clearing
            // from 3 stacks spawns no burst; clearing from 4 spawns 2 effects.
            Assert.Equal(21f, Rate(3));
            Assert.Equal(0, Clear());
            Assert.Equal(9f, Rate(1));
            Assert.Equal(27f, Rate(4));
            Assert.Equal(2, Clear());
        }

        [Fact]
        public void SwingPlaysOnTheGestureLayerThenFadesOut()
        {
            Animator animator = Model(Game.NewRun()).GetComponent<Animator>();
            int layer = animator.GetLayerIndex("Gesture, Override");
            Game.Press(0);
            Game.Wait(0.05f);
            // 0.05 s after the press, the gesture layer plays Swing1 at full weight.
            Assert.Equal(("Swing1", 1f), (animator.GetCurrentStateName(layer), animator.GetLayerWeight(layer)));
            // 8 / 30 = 0.2667, and 0.2667 / 0.175 ≈ 1.524, compared to 3 decimals.
            Assert.Equal(8f / 30f / 0.175f, animator.GetFloat(Animator.StringToHash("attackRate")), 3);
            Game.Wait(0.7f);
            Assert.Equal(("Empty", 0f), (animator.GetCurrentStateName(layer), animator.GetLayerWeight(layer)));
        }

        [Fact]
        public void AnimFallsBackAcrossLayersAndStopsToEmpty()
        {
            CharacterBody doctor = Game.NewRun();
            Animator animator = Model(doctor).GetComponent<Animator>();
            EntityState state = EntityStateMachine.FindByCustomName(doctor.gameObject, "Body").state;
            int full = animator.GetLayerIndex("FullBody, Override");
            // Even with an unknown layer and an unknown first state, SmokeDash lands on the
            // FullBody layer at full weight, and the 2f becomes attackRate.
            Anim.Play(state, "No Such Layer", 2f, "NoSuchState", "SmokeDash", "UltLeap");
            Assert.Equal(("SmokeDash", 1f, 2f),
                (animator.GetCurrentStateName(full), animator.GetLayerWeight(full), animator.GetFloat(Animator.StringToHash("attackRate"))));
            // Stop switches to Empty at once but fades the weight: partway at 0.15 s and down to 0
            // by 0.35 s.
            Anim.Stop(state, "FullBody, Override");
            Game.Wait(0.15f);
            Assert.Equal("Empty", animator.GetCurrentStateName(full));
            Assert.InRange(animator.GetLayerWeight(full), 0.1f, 0.9f);
            Game.Wait(0.2f);
            Assert.Equal(0f, animator.GetLayerWeight(full));
        }
    }
}
