/*
 * Checks start-up and registration: the plugin's start log, the survivor's tokens, base stats,
 * four skills and registered buff, the network asset id, the icons, missing-asset handling, and
 * text by language. The first test reads Game.StartOutput without starting a run.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Example;
using PlagueDoctor.States;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace PlagueDoctor.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartLoadsThePlugInAndBuildsTheDoctor()
        {
            // The start log must say the doctor was built and must contain no entry tagged as an
            // error.
            Assert.Contains("Plague Doctor built.", Game.StartOutput);
            Assert.Contains("Voice lines: ", Game.StartOutput);
            Assert.DoesNotContain("[Error", Game.StartOutput);
            Assert.Equal("PlagueDoctorBody", Host.Survivor.bodyPrefab.name);
        }

        [Fact]
        public void SurvivorHasItsTokensStatsSkillsAndBuff()
        {
            CharacterBody doctor = Game.NewRun();
            Assert.Equal(("PLAGUEDOCTOR_NAME", "PLAGUEDOCTOR_SUBTITLE", "PLAGUEDOCTOR_DESCRIPTION"),
                (doctor.baseNameToken, doctor.subtitleNameToken, Host.Survivor.descriptionToken));
            // Base stats are 130 max health, starting at full health, with damage 15 and move
            // speed 7.5.
            Assert.Equal((130f, 130f, 15f, 7.5f), (doctor.maxHealth, doctor.healthComponent.health, doctor.damage, doctor.moveSpeed));
            SkillLocator s = doctor.GetComponent<SkillLocator>();
            // Each slot is compared by the state type its skill starts. Exactly four GenericSkill
            // components means there is no extra skill.
            Assert.Equal(new[] { typeof(CaneSwing), typeof(FlyingFlask), typeof(SmokeDash), typeof(BlackDeathLeap) },
                new[] { s.primary, s.secondary, s.utility, s.special }.Select(g => g.skillDef.activationState.stateType));
            Assert.Equal(4, doctor.GetComponents<GenericSkill>().Length);
            BuffDef plague = PlagueDoctorContent.PlagueBuff;
            // BuffCatalog returns the same def for its index, so the buff is registered. Its icon
            // is the same one Poisoned uses.
            Assert.Same(plague, BuffCatalog.GetBuffDef(plague.buffIndex));
            Assert.Same(RoR2Content.Buffs.Poisoned.iconSprite, plague.iconSprite);
        }

        [Fact]
        public void AssetIdIsTheMd5OfGuidAndName()
        {
            CharacterBody doctor = Game.NewRun();
            string id = doctor.GetComponent<NetworkIdentity>().assetId.ToString();
            // The expected id is the lowercase hex MD5 of the UTF-8 text
            // "local.PlagueDoctorPlagueDoctorBody", so it stays the same every run and differs
            // from Bandit2Body's id.
            Assert.Equal(Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes("local.PlagueDoctorPlagueDoctorBody"))), id);
            Assert.NotEqual(GameAssetsLocator.Load<GameObject>(GameAssetsLocator.Bandit2Body).GetComponent<NetworkIdentity>().assetId.ToString(), id);
        }

        [Fact]
        public void MissingGameAssetIsNullAndLogged()
        {
            Game.NewRun();
            // A path that doesn't exist returns null and logs a warning instead of throwing.
            Assert.Null(GameAssets.Load<GameObject>("Assets/No/Such.prefab"));
            Assert.Contains("[Warning: Plague Doctor] Game asset not found: Assets/No/Such.prefab", Game.Output);
        }

        [Fact]
        public void IconsComeFromThePngs()
        {
            CharacterBody doctor = Game.NewRun();
            SkillLocator s = doctor.GetComponent<SkillLocator>();
            Texture[] icons = { doctor.portraitIcon, s.passiveSkill.icon.texture, s.primary.skillDef.icon.texture,
                s.secondary.skillDef.icon.texture, s.utility.skillDef.icon.texture, s.special.skillDef.icon.texture };
            // The portrait, the passive and all four skill icons are 128 by 128.
            Assert.All(icons, t => Assert.Equal((128, 128), (t.width, t.height)));
        }

        [Fact]
        public void MissingIconIsNull()
        {
            Game.NewRun();
            // An unknown name gives a null texture and a null sprite.
            Assert.Null(Icons.Texture("nosuch"));
            Assert.Null(Icons.Sprite("nosuch"));
        }

        [Fact]
        public void TextsFollowTheLanguageAndOtherTokensFallThrough()
        {
            Game.NewRun();
            string Text(string token) => Language.currentLanguage.GetLocalizedStringByToken(token);
            // The finally block switches back to en, so later tests read English text.
            try
            {
                Assert.Equal("Plague Doctor", Text("PLAGUEDOCTOR_NAME"));
                Language.SetCurrentLanguage("ru");
                Assert.Equal("Чумной доктор", Text("PLAGUEDOCTOR_NAME"));
                // Under ru, tokens the mod does not define come back as the token itself.
                Assert.Equal("BANDIT2_BODY_NAME", Text("BANDIT2_BODY_NAME"));
                Assert.Equal("PLAGUEDOCTOR_NOPE", Text("PLAGUEDOCTOR_NOPE"));
            }
            finally { Language.SetCurrentLanguage("en"); }
        }
    }
}
