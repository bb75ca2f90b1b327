/*
 * Holds the Russian and English display strings for the character, each dictionary mapping the
 * same fifteen PLAGUEDOCTOR_ tokens to text. The strings use the game's rich-text markup. Style
 * tags such as cIsDamage, cIsUtility and cIsHealing colour key terms, a color tag tints the tips
 * block, and \n breaks lines. Several figures repeat constants from the skill states as plain text
 * rather than reading them, so a changed coefficient has to be edited in both tables by hand.
 */
using System.Collections.Generic;

namespace PlagueDoctor
{
    /// <summary>
    /// Localisation tables keyed by the same tokens in both languages; a key missing from Ru shows
    /// the English text, and one missing from En shows its raw token in English.
    /// </summary>
    internal static class Texts
    {
        /// <summary>
        /// These figures match the shown states. Primary 320%, 320% and 600% are CaneSwing's 3.2,
        /// 3.2 and 6, and the echoes at 50% up to 3 are EchoDamage 0.5 and MaxEchoes. Secondary
        /// 400% is FlyingFlask's damageStat * 4, utility 150% is SmokeDash's 1.5, and special 1200%
        /// is BlackDeathSlam's 12. The echo rule follows floor(attackSpeed − 1), so 100% bonus
        /// attack speed means attack speed 2 and one echo.
        /// </summary>
        public static readonly Dictionary<string, string> Ru = new Dictionary<string, string>
        {
            ["PLAGUEDOCTOR_NAME"]      = "Чумной доктор",
            ["PLAGUEDOCTOR_SUBTITLE"]  = "Лекарь Чёрной смерти",
            ["PLAGUEDOCTOR_DESCRIPTION"]
                = "Чумной доктор — стремительный боец ближнего боя, который заражает всё вокруг и летает по полю боя на взрывах своих колб." +
                  "<color=#CCD3E0>\n\n< ! > Чем выше скорость атаки, тем больше эхо-ударов наносит трость и тем быстрее тикает чума." +
                  "\n\n< ! > «Летучая колба» — твой главный способ передвижения: целься туда, куда хочешь улететь." +
                  "\n\n< ! > Набери на врагах побольше чумы и обрушься «Чёрной смертью» — она взорвёт все стаки разом.</color>",
            ["PLAGUEDOCTOR_OUTRO"]     = "...и он ушёл, оставив за собой лишь запах трав и тишину.",
            ["PLAGUEDOCTOR_FAIL"]      = "...и стал ещё одной жертвой чумы, которую лечил.",

            ["PLAGUEDOCTOR_PASSIVE_NAME"] = "Чума",
            ["PLAGUEDOCTOR_PASSIVE_DESC"]
                = "Все атаки накладывают <style=cIsHealing>чуму</style>: <style=cIsDamage>35% урона</style> в секунду за стак, тикает быстрее от <style=cIsDamage>скорости атаки</style>." +
                  " На <style=cIsDamage>5 стаках</style> начинается <style=cIsDamage>эпидемия</style>: враг взрывается на <style=cIsDamage>300% урона</style> и заражает всех вокруг." +
                  " Ты <style=cIsHealing>лечишься</style> за каждого заражённого врага рядом.",

            ["PLAGUEDOCTOR_PRIMARY_NAME"] = "Трость лекаря",
            ["PLAGUEDOCTOR_PRIMARY_DESC"]
                = "Комбо тростью: <style=cIsDamage>320%</style>, <style=cIsDamage>320%</style> и выпад с подбросом на <style=cIsDamage>600% урона</style>." +
                  " За каждые <style=cIsDamage>100% скорости атаки</style> сверх базовой удар бьёт ещё раз эхом на <style=cIsDamage>50%</style> (до 3 эхо).",

            ["PLAGUEDOCTOR_SECONDARY_NAME"] = "Летучая колба",
            ["PLAGUEDOCTOR_SECONDARY_DESC"]
                = "Разбей колбу под ногами: <style=cIsDamage>400% урона</style>, <style=cIsHealing>2 стака чумы</style> и ядовитая лужа." +
                  " Взрыв <style=cIsUtility>швыряет тебя туда, куда ты смотришь</style>. <style=cIsUtility>2 заряда</style>.",

            ["PLAGUEDOCTOR_UTILITY_NAME"]  = "Дымовая завеса",
            ["PLAGUEDOCTOR_UTILITY_DESC"]
                = "Разбей дымовую колбу и <style=cIsUtility>рвани сквозь врагов</style>, становясь <style=cIsUtility>невидимым</style>." +
                  " Все, через кого ты прошёл, получают <style=cIsDamage>150% урона</style> и <style=cIsHealing>2 стака чумы</style>.",

            ["PLAGUEDOCTOR_SPECIAL_NAME"]  = "Чёрная смерть",
            ["PLAGUEDOCTOR_SPECIAL_DESC"]
                = "Взлети на колбе, зависни и <style=cIsDamage>обрушься тростью</style> туда, куда смотришь: <style=cIsDamage>1200% урона</style> вокруг." +
                  " Удар <style=cIsDamage>взрывает все стаки чумы</style> на врагах: <style=cIsDamage>150% урона за стак</style>.",
        };

        /// <summary>
        /// Keep the keys in step with Ru: both hold the same fifteen tokens, and a token added to
        /// one table only has no entry in the other. The English lines carry the same percentages
        /// as the Russian ones, so a balance change touches the same entries in both. The toxic
        /// pool in SECONDARY_DESC is the AcidPool projectile that FlyingFlask.FirePool spawns.
        /// SPECIAL_DESC's launch, hover and crash follow the BlackDeathLeap, BlackDeathHover and
        /// BlackDeathSlam chain.
        /// </summary>
        public static readonly Dictionary<string, string> En = new Dictionary<string, string>
        {
            ["PLAGUEDOCTOR_NAME"]      = "Plague Doctor",
            ["PLAGUEDOCTOR_SUBTITLE"]  = "Physician of the Black Death",
            ["PLAGUEDOCTOR_DESCRIPTION"]
                = "The Plague Doctor is a fast melee fighter who infects everything around him and flies across the battlefield on the blasts of his flasks." +
                  "<color=#CCD3E0>\n\n< ! > More attack speed means more echo strikes from the cane and faster plague ticks." +
                  "\n\n< ! > Flying Flask is your main way to move: aim where you want to fly." +
                  "\n\n< ! > Stack plague on enemies, then crash down with Black Death to detonate it all.</color>",
            ["PLAGUEDOCTOR_OUTRO"]     = "...and so he left, leaving only the smell of herbs and silence.",
            ["PLAGUEDOCTOR_FAIL"]      = "...and so he became another victim of the plague he treated.",

            ["PLAGUEDOCTOR_PASSIVE_NAME"] = "Plague",
            ["PLAGUEDOCTOR_PASSIVE_DESC"]
                = "All attacks apply <style=cIsHealing>plague</style>: <style=cIsDamage>35% damage</style> per second per stack, ticking faster with <style=cIsDamage>attack speed</style>." +
                  " At <style=cIsDamage>5 stacks</style> an <style=cIsDamage>epidemic</style> breaks out: the enemy bursts for <style=cIsDamage>300% damage</style> and infects everyone nearby." +
                  " <style=cIsHealing>Heal</style> for every infected enemy near you.",

            ["PLAGUEDOCTOR_PRIMARY_NAME"] = "Physician's Cane",
            ["PLAGUEDOCTOR_PRIMARY_DESC"]
                = "Cane combo: <style=cIsDamage>320%</style>, <style=cIsDamage>320%</style> and a launching lunge for <style=cIsDamage>600% damage</style>." +
                  " Every <style=cIsDamage>100% bonus attack speed</style> adds an echo strike for <style=cIsDamage>50%</style> (up to 3).",

            ["PLAGUEDOCTOR_SECONDARY_NAME"] = "Flying Flask",
            ["PLAGUEDOCTOR_SECONDARY_DESC"]
                = "Smash a flask at your feet: <style=cIsDamage>400% damage</style>, <style=cIsHealing>2 plague stacks</style> and a toxic pool." +
                  " The blast <style=cIsUtility>launches you where you aim</style>. <style=cIsUtility>2 charges</style>.",

            ["PLAGUEDOCTOR_UTILITY_NAME"]  = "Smoke Screen",
            ["PLAGUEDOCTOR_UTILITY_DESC"]
                = "Smash a smoke flask and <style=cIsUtility>dash through enemies</style>, turning <style=cIsUtility>invisible</style>." +
                  " Everyone you pass takes <style=cIsDamage>150% damage</style> and <style=cIsHealing>2 plague stacks</style>.",

            ["PLAGUEDOCTOR_SPECIAL_NAME"]  = "Black Death",
            ["PLAGUEDOCTOR_SPECIAL_DESC"]
                = "Launch on a flask, hover and <style=cIsDamage>crash down</style> where you aim for <style=cIsDamage>1200% damage</style>." +
                  " The impact <style=cIsDamage>detonates all plague</style> on enemies for <style=cIsDamage>150% damage per stack</style>.",
        };
    }
}
