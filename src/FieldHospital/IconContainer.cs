/*
 * Holds the game's icon sprites, wound textures and UI colors in one inspector-edited asset and
 * serves them through its single Instance. Static wrappers and properties forward to that
 * instance. Wound lookups read the injury's type and tier from GameData and fall back to the
 * unknown-wound sprite. Generic icons are found by sprite name through a dictionary built on first
 * use, and upgrade icons are matched by name with one character position ignored. The id-keyed
 * tables are searched linearly and return the first match or null.
 */
using System;
using System.Collections.Generic;
using Base;
using UnityEngine;

namespace FieldHospital
{
    [CreateAssetMenu(fileName = "IconContainer", menuName = "Singleton/IconContainer")]
    public class IconContainer : ScriptableSingleton<IconContainer>
    {
        [SerializeField]
        private Sprite[] icons;
        [SerializeField]
        private Sprite[] upgrades;

        [Space]
        [Header("Wounds")]
        [SerializeField]
        private SpritePair[] woundsBlood;
        [SerializeField]
        private SpritePair[] woundsChemical;
        [SerializeField]
        private SpritePair[] woundsMental;
        [SerializeField]
        private SpritePair[] woundsDisease;
        /// <summary>
        /// Used instead of the tiered tables when the wound name is civilianWound, which skips the
        /// injury data lookup.
        /// </summary>
        [SerializeField]
        private SpritePair woundCivilian;
        [SerializeField]
        private Sprite woundUnknown;
        /// <summary>
        /// FindHealthStateIcon scans this in array order, so entries must be sorted by ascending
        /// threshold for the lowest fitting one to win.
        /// </summary>
        [SerializeField]
        private IntSpritePair[] healthSprites;

        [Space]
        [Header("Skills")]
        [SerializeField]
        private Sprite[] skillsPhysical;
        [SerializeField]
        private Sprite[] skillsChemical;
        [SerializeField]
        private Sprite[] skillsMental;

        [Space]
        [Header("Notifications")]
        [SerializeField]
        private Sprite notificationInfo;
        [SerializeField]
        private Sprite notificationWarning;
        [SerializeField]
        private Sprite notificationAesculapius;

        [Space]
        [Header("Traits")]
        [SerializeField]
        private StringSpritePair[] traitIcons;

        [Header("Personel")]
        [SerializeField]
        private StringSpritePair[] personelIcons;
        [SerializeField]
        private StringSpriteTrio[] unitIcons;

        [Header("Buildings")]
        [SerializeField]
        private StringSpritePair[] buildingIcons;

        [Header("Resources")]
        [SerializeField]
        private StringSpritePair[] resourceIcons;

        /// <summary>
        /// Built lazily by FindIconInner from the icons array; once built, later changes to icons
        /// are not reflected.
        /// </summary>
        private Dictionary<string, Sprite> _iconNames;
        /// <summary>
        /// Maps each upgrade sprite to its name; it is filled on the first FindUpgrade call.
        /// </summary>
        private Dictionary<Sprite, string> _upgradeNames;

        [Space]
        [Header("Communicates")]
        [SerializeField]
        private Color negativeColor = new Color32(255, 49, 18, 255);
        [SerializeField]
        private Color positiveColor = new Color32(64, 234, 239, 255);
        [SerializeField]
        private Color neutralColor = Color.white;

        public static Sprite UnknownWound => Instance.woundUnknown;

        public static Sprite NotificationInfo => Instance.notificationInfo;

        public static Sprite NotificationWarning => Instance.notificationWarning;

        public static Sprite NotificationAesculapius => Instance.notificationAesculapius;

        public static Color NegativeColor => Instance.negativeColor;

        public static Color PositiveColor => Instance.positiveColor;

        public static Color NeutralColor => Instance.neutralColor;

        /// <summary>
        /// Static entry points forward to the instance, so callers need no reference to the asset.
        /// </summary>
        public static Sprite FindIcon(string name)
        {
            return Instance.FindIconInner(name);
        }

        public static Sprite FindUpgrade(string name)
        {
            return Instance.FindUpgradeInner(name);
        }

        public static Sprite FindWoundIcon(string name)
        {
            // Checked before GameData.Injuries, so the civilian wound needs no injury entry.
            if (name == "civilianWound")
            {
                return Instance.woundCivilian.sprite;
            }

            string type = GameData.Injuries[name].type;
            // Injury tiers count from 1, so tier 1 reads index 0 of the matching table.
            int tier = GameData.Injuries[name].tier_int - 1;
            // Example: a chemical injury of tier 2 returns woundsChemical[1]; a tier past the
            // table's end, or a type not listed here, falls through to the unknown-wound sprite.
            switch (type)
            {
                case "physical":
                    if (tier < Instance.woundsBlood.Length)
                    {
                        return Instance.woundsBlood[tier].sprite;
                    }
                    break;
                case "chemical":
                    if (tier < Instance.woundsChemical.Length)
                    {
                        return Instance.woundsChemical[tier].sprite;
                    }
                    break;
                case "psychological":
                    if (tier < Instance.woundsMental.Length)
                    {
                        return Instance.woundsMental[tier].sprite;
                    }
                    break;
                case "disease":
                    if (tier < Instance.woundsDisease.Length)
                    {
                        return Instance.woundsDisease[tier].sprite;
                    }
                    break;
            }

            return UnknownWound;
        }

        /// <summary>
        /// Mirrors FindWoundIcon but returns the texture half of each pair, falling back to the
        /// unknown-wound sprite's texture.
        /// </summary>
        public static Texture FindWoundTexture(string name)
        {
            if (name == "civilianWound")
            {
                return Instance.woundCivilian.texture;
            }

            string type = GameData.Injuries[name].type;
            int tier = GameData.Injuries[name].tier_int - 1;
            switch (type)
            {
                case "physical":
                    if (tier < Instance.woundsBlood.Length)
                    {
                        return Instance.woundsBlood[tier].texture;
                    }
                    break;
                case "chemical":
                    if (tier < Instance.woundsChemical.Length)
                    {
                        return Instance.woundsChemical[tier].texture;
                    }
                    break;
                case "psychological":
                    if (tier < Instance.woundsMental.Length)
                    {
                        return Instance.woundsMental[tier].texture;
                    }
                    break;
                case "disease":
                    if (tier < Instance.woundsDisease.Length)
                    {
                        return Instance.woundsDisease[tier].texture;
                    }
                    break;
            }

            return UnknownWound.texture;
        }

        /// <summary>
        /// Returns the first entry whose threshold is at least value. Example: thresholds 25, 50,
        /// 100 and value 40 give the second sprite; a value above every threshold gives null.
        /// </summary>
        public static Sprite FindHealthStateIcon(int value)
        {
            for (int i = 0; i < Instance.healthSprites.Length; i++)
            {
                if (Instance.healthSprites[i].treshold >= value)
                {
                    return Instance.healthSprites[i].sprite;
                }
            }

            return null;
        }

        /// <summary>
        /// The tier is used directly as the index, with no offset unlike wound tiers; an unknown
        /// skill id or an out-of-range tier gives null.
        /// </summary>
        public static Sprite FindSkillIcon(string skill, int tier)
        {
            switch (skill)
            {
                case "wound_phys":
                    return tier < Instance.skillsPhysical.Length ? Instance.skillsPhysical[tier] : null;
                case "wound_chem":
                    return tier < Instance.skillsChemical.Length ? Instance.skillsChemical[tier] : null;
                case "wound_ment":
                    return tier < Instance.skillsMental.Length ? Instance.skillsMental[tier] : null;
                default:
                    return null;
            }
        }

        private Sprite FindIconInner(string name)
        {
            if (_iconNames == null)
            {
                // If two sprites share a name, the later one in the array wins, since the indexer
                // overwrites.
                _iconNames = new Dictionary<string, Sprite>(icons.Length);
                for (int i = 0; i < icons.Length; i++)
                {
                    _iconNames[icons[i].name] = icons[i];
                }
            }

            // A name that is not found leaves icon null.
            _iconNames.TryGetValue(name, out Sprite icon);
            return icon;
        }

        private Sprite FindUpgradeInner(string name)
        {
            if (_upgradeNames == null)
            {
                _upgradeNames = new Dictionary<Sprite, string>(upgrades.Length);
                for (int i = 0; i < upgrades.Length; i++)
                {
                    _upgradeNames[upgrades[i]] = upgrades[i].name;
                }
            }

            // A name matches when it has the same length, the same first three characters and the
            // same characters from index 4 on; index 3 is never compared. Example: abc1xyz matches
            // abc2xyz but not abd1xyz. The first match in array order is returned.
            for (int i = 0; i < upgrades.Length; i++)
            {
                string upgradeName = _upgradeNames[upgrades[i]];
                if (upgradeName.Length != name.Length)
                {
                    continue;
                }

                bool prefixMatches = true;
                for (int c = 0; c < 3; c++)
                {
                    if (upgradeName[c] != name[c])
                    {
                        prefixMatches = false;
                        break;
                    }
                }

                if (!prefixMatches)
                {
                    continue;
                }

                bool suffixMatches = true;
                for (int c = 4; c < name.Length; c++)
                {
                    if (name[c] != upgradeName[c])
                    {
                        suffixMatches = false;
                        break;
                    }
                }

                if (suffixMatches)
                {
                    return upgrades[i];
                }
            }

            return null;
        }

        /// <summary>
        /// Random.Range with int bounds excludes the upper bound, so the index always stays inside
        /// the array.
        /// </summary>
        public static Sprite DEBUG_RandomIcon()
        {
            return Instance.icons[UnityEngine.Random.Range(0, Instance.icons.Length)];
        }

        /// <summary>
        /// This and the id lookups below scan linearly with ordinal string equality and return the
        /// first entry with the id, or null.
        /// </summary>
        public Sprite FindTraitIcon(string id)
        {
            for (int i = 0; i < traitIcons.Length; i++)
            {
                if (traitIcons[i].id == id)
                {
                    return traitIcons[i].sprite;
                }
            }

            return null;
        }

        public Sprite FindResourceIcon(string id)
        {
            for (int i = 0; i < resourceIcons.Length; i++)
            {
                if (resourceIcons[i].id == id)
                {
                    return resourceIcons[i].sprite;
                }
            }

            return null;
        }

        public Sprite FindPersonelIcon(string id)
        {
            for (int i = 0; i < personelIcons.Length; i++)
            {
                if (personelIcons[i].id == id)
                {
                    return personelIcons[i].sprite;
                }
            }

            return null;
        }

        /// <summary>
        /// alt selects the second sprite of the matching entry.
        /// </summary>
        public Sprite FindUnitIcon(string id, bool alt = false)
        {
            for (int i = 0; i < unitIcons.Length; i++)
            {
                if (unitIcons[i].id == id)
                {
                    return alt ? unitIcons[i].altSprite : unitIcons[i].sprite;
                }
            }

            return null;
        }

        public Sprite FindBuildingIcon(string id)
        {
            for (int i = 0; i < buildingIcons.Length; i++)
            {
                if (buildingIcons[i].id == id)
                {
                    return buildingIcons[i].sprite;
                }
            }

            return null;
        }

        /// <summary>
        /// Serializable so the inspector can edit the arrays of these private structs.
        /// </summary>
        [Serializable]
        private struct IntSpritePair
        {
            /// <summary>
            /// Compared with &gt;= against the requested value, so the bound is inclusive.
            /// </summary>
            public int treshold;
            public Sprite sprite;
        }

        [Serializable]
        private struct SpritePair
        {
            public Sprite sprite;
            /// <summary>
            /// Texture form of the same wound, returned by FindWoundTexture.
            /// </summary>
            public Texture texture;
        }

        [Serializable]
        private struct StringSpritePair
        {
            public string id;
            public Sprite sprite;
        }

        [Serializable]
        private struct StringSpriteTrio
        {
            public string id;
            public Sprite sprite;
            public Sprite altSprite;
        }
    }
}
