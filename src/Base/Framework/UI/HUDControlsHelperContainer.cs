/*
 * Looks up controller icon sprites by name, ignoring case, through a static accessor on the
 * scriptable singleton. It builds a name-to-sprite dictionary from the serialized array on the
 * first lookup and reuses it afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Base
{
    // The controller button icons shown as control helpers, found by the control path of a binding ("buttonSouth", "dpad", ...).
    public class HUDControlsHelperContainer : ScriptableSingleton<HUDControlsHelperContainer>
    {
        [SerializeField]
        private Sprite[] sprites;

        /// <summary>
        /// Built once and not refreshed if the sprites array changes later.
        /// </summary>
        private Dictionary<string, Sprite> _spritesByName;

        public static Sprite FindSprite(string name)
        {
            return Instance.FindSpriteInner(name);
        }

        private Sprite FindSpriteInner(string name)
        {
            // Returns null for a null or empty name without building the dictionary.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (_spritesByName == null)
            {
                // Names are matched ignoring case, and when two sprites share a name, the later
                // one in the array wins.
                _spritesByName = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
                if (sprites != null)
                {
                    foreach (Sprite sprite in sprites)
                    {
                        if (sprite != null)
                        {
                            _spritesByName[sprite.name] = sprite;
                        }
                    }
                }
            }
            _spritesByName.TryGetValue(name, out Sprite found);
            return found;
        }
    }
}
