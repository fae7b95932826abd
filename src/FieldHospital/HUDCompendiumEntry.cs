/*
 * Holds one compendium entry's serialized content (a text key, a picture or a video clip, and a
 * list of sub-items) and opens the compendium on itself when the player acts on it. Its overrides
 * of the base element's action, click and selection hooks all call Compendium.ShowCompendium with
 * this entry, except for selection made with the mouse.
 */
using Base;
using System;
using UnityEngine;
using UnityEngine.Video;

namespace FieldHospital
{
    public class HUDCompendiumEntry : HUDCompendiumElement
    {
        [Serializable]
        private struct SubContentElement
        {
            public string key;
            public Sprite image;
        }

        [SerializeField]
        private string entryKey;

        [SerializeField]
        private string mainContent;

        [SerializeField]
        private Sprite contentImage;

        [SerializeField]
        private VideoClip contentGif;

        [SerializeField]
        private SubContentElement[] subcontent;

        [SerializeField]
        private HUDCompendiumEntry otherPlatformVersion;

        /// <summary>
        /// Returns the linked entry for the other platform when one is assigned, and otherwise this
        /// entry itself, so callers never receive null.
        /// </summary>
        public HUDCompendiumEntry OtherPlatform
        {
            get
            {
                if (!(otherPlatformVersion != null))
                {
                    return this;
                }
                return otherPlatformVersion;
            }
        }

        public string Entry => entryKey;

        public string Content => mainContent;

        /// <summary>
        /// A still image takes priority over the video: when contentImage is set, the clip is
        /// reported as null. Otherwise the sprite is null and the clip is the variant that
        /// CompendiumVideosLinker picks for contentGif.
        /// </summary>
        public void GetGFX(out Sprite sprite, out VideoClip gif)
        {
            if ((bool)contentImage)
            {
                sprite = contentImage;
                gif = null;
                return;
            }
            sprite = null;
            gif = CompendiumVideosLinker.FindBestFittingVariant(contentGif);
        }

        public int SubcontentCount => subcontent.Length;

        /// <summary>
        /// The id indexes straight into the serialized array, so valid ids run from 0 to
        /// SubcontentCount minus one.
        /// </summary>
        public void GetSubcontent(int id, out string content, out Sprite image)
        {
            content = subcontent[id].key;
            image = subcontent[id].image;
        }

        public override void OnAction(string id)
        {
            Compendium.ShowCompendium(this, false);
        }

        public override void Deselect()
        {
        }

        public override void OnClick()
        {
            base.OnClick();
            Compendium.ShowCompendium(this, false);
        }

        /// <summary>
        /// Selection by keyboard or gamepad opens the entry at once. A mouse hover only selects it,
        /// and opening then waits for OnClick.
        /// </summary>
        public override void OnSelect(bool withMouse)
        {
            base.OnSelect(withMouse);
            if (!withMouse)
            {
                Compendium.ShowCompendium(this, false);
            }
        }

        protected override string GetHeader()
        {
            return entryKey;
        }

        public bool IsEntry(string entryKey)
        {
            return this.entryKey == entryKey;
        }
    }
}
