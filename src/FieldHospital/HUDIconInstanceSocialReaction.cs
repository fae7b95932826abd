/*
 * Floating social-reaction icon that copies the reaction text, the person's name and the icon
 * sprite from its SocialReactionHandle parent on each Refresh. It is never shown off screen and
 * its icon is not tinted.
 */
using Base;

using TMPro;

using UnityEngine;

namespace FieldHospital
{
    public class HUDIconInstanceSocialReaction : HUDIconInstance
    {
        private SocialReactionHandle SocialReaction => Parent as SocialReactionHandle;
        protected override bool AllowToOffScreen => false;
        protected override bool TintIcon => false;
        [SerializeField]
        private TMP_Text reactionText;
        [SerializeField]
        private TMP_Text personName;

        public override void Refresh()
        {
            base.Refresh();
            // Moved last on every refresh so the newest reaction draws above its siblings.
            transform.SetAsLastSibling();
            reactionText.text = SocialReaction.ReactionText;
            personName.text = SocialReaction.PersonName;
            icon.sprite = SocialReaction.IconSprite;
        }
    }
}
