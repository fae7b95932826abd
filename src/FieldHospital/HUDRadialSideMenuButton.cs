using TMPro;
using UnityEngine;
using Base;


namespace FieldHospital {
    public class HUDRadialSideMenuButton : HUDRadialInstanceCUI {

        [SerializeField] private Transform descriptionParent;
        [SerializeField] private TMP_Text description;

        private float ExpandedWidth
            => this.HiddenWidth + GetDescriptionTextWidth() + 50;
        private float HiddenWidth
            => -GetDescriptionWidth();

        private float descriptionWidth = 0;
        private float descriptionTextWidth = 0;

        private bool forceRefresh;

        #if UNITY_EDITOR
        private void Reset() {
            if (!this.descriptionParent)
                this.descriptionParent = this.transform.Find("Description");
            if (!this.description)
                this.description = this.descriptionParent.Find("Text").GetComponent<TMP_Text>(); ;
        }
        #endif

        protected override void OnEnable() {
            base.OnEnable();
            this.descriptionParent.localPosition = Vector3.right * this.HiddenWidth;
        }

        private void OnDestroy() {
            Base.Events.Generic.OnLanguageChanged -= this.Refresh;
        }

        protected override void OnUpdate() {
            base.OnUpdate();
            this.descriptionParent.localPosition = Vector3.right * Mathf.Lerp(this.descriptionParent.localPosition.x, this.Selected ? this.ExpandedWidth : this.HiddenWidth, 5 * Time.unscaledDeltaTime);
        }

        public override void Initialize(string context) {
            base.Initialize(context);
            this.Refresh();
        }

        public void ChangeAvailability(bool isAvailable) {
            Base.Events.Generic.OnLanguageChanged -= this.Refresh;
            if (isAvailable) {
                Base.Events.Generic.OnLanguageChanged += this.Refresh;
            }
        }

        public void Refresh() {
            var targetText = this.InfoName;
            if (this.description.text == targetText)
                return;
            this.description.SetText(targetText);
            this.forceRefresh = true;
        }

        private float GetDescriptionTextWidth() {
            if (Mathf.Approximately(this.descriptionTextWidth, 0) || forceRefresh) {
                var scale = Screen.width / 1920f;
                this.descriptionTextWidth = (this.description.transform as RectTransform).GetWorldRect().width / scale;
                this.forceRefresh = false;
            }
            return this.descriptionTextWidth;
        }

        private float GetDescriptionWidth() {
            if (Mathf.Approximately(this.descriptionWidth, 0)) {
                var scale = Screen.width / 1920f;
                this.descriptionWidth = (this.descriptionParent as RectTransform).GetWorldRect().width / scale;
            }
            return this.descriptionWidth;
        }
    }
}
