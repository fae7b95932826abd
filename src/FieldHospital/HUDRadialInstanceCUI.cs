/*
 * Radial entry that opens a CUI view, or one of its child views when the context has the form
 * "view/child". The part after the slash becomes SubContext and takes over the name, icon and
 * description key. While enabled, the entry shows a tutorial marker when
 * HUDRadialView.TutorialForcedRadial equals its context.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
    public class HUDRadialInstanceCUI : HUDRadialInstance<string>
    {
        #region Inspector fields
        
        [SerializeField] private GameObject tutorialMarker;

        #endregion

        #region Properties

        public string SubContext { get; private set; }

        public override string InfoName =>
            Base.GameData.Lang[string.IsNullOrEmpty(SubContext) ? Context : SubContext];

        public override bool ShouldBeActive => !IsHidden;

        protected override Sprite Icon =>
            IconContainer.FindIcon(string.IsNullOrEmpty(SubContext) ? Context : SubContext);

        #endregion

        public override void Initialize(string context)
        {
            // For example, "a/b" gives Context "a" and SubContext "b"; anything after a second
            // slash is dropped.
            string[] split = context.Split('/');
            if (split.Length == 1)
            {
                base.Initialize(context);
            }
            else
            {
                // SubContext is set before base.Initialize, because MakeDescription and the Icon
                // getter run inside it and both read SubContext.
                SubContext = split[1];
                base.Initialize(split[0]);
            }
        }

        protected override string MakeDescription()
        {
            if (string.IsNullOrEmpty(SubContext))
            {
                return base.MakeDescription();
            }

            return SubContext + "_desc";
        }

        protected override void OnEnable()
        {
            ToggleRadialTutorial();
            // Removing before adding keeps exactly one subscription even if OnEnable runs twice
            // without an OnDisable in between.
            Events.UI.Radials.OnRadialTutorial -= ToggleRadialTutorial;
            Events.UI.Radials.OnRadialTutorial += ToggleRadialTutorial;
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            Events.UI.Radials.OnRadialTutorial -= ToggleRadialTutorial;
        }

        private void ToggleRadialTutorial()
        {
            tutorialMarker.SetActive(Context != null && HUDRadialView.TutorialForcedRadial == Context);
        }
        
        public override void Invoke()
        {
            Events.UI.Radials.OnRadialNavigatePointer.Invoke(InfoName);
            // Without a sub context the whole view opens; otherwise the child view event carries
            // both parts.
            if (string.IsNullOrEmpty(SubContext))
            {
                Events.UI.Other.OnCallCUI.Invoke(Context);
            }
            else
            {
                Events.UI.Other.OnCallCUIChildview.Invoke(Context, SubContext);
            }
        }
    }
}
