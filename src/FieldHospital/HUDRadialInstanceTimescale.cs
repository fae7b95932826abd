/*
 * A single option in the timescale radial. Its integer context picks the game-speed choice: 2
 * pauses, 3 selects the normal preset, 0 the faster preset, and 1 or any other value the fastest
 * preset. That same context also picks the localisation key, the icon, the highlight tint and the
 * GameSpeedManager action run when the option is picked.
 */
using UnityEngine;
using Base;


namespace FieldHospital {
    public class HUDRadialInstanceTimescale : HUDRadialInstance<int> {

        /// <summary>
        /// Tint applied to the icon when this option matches the current pause or speed state;
        /// white is used otherwise.
        /// </summary>
        private static readonly Color SELECTED_COLOR = new Color(0.9f, 0.8f, 0.3f);

        /// <summary>
        /// The key numbering does not follow the context: 1 gives _3, 2 gives _0, 3 gives _1, and
        /// any other value gives _2. MakeDescription appends "_desc" to the key, so context 2 uses
        /// "HUD_Timescale_0_desc".
        /// </summary>
        private string InfoNameKey 
            => Context switch {
                1 => "HUD_Timescale_3",
                2 => "HUD_Timescale_0",
                3 => "HUD_Timescale_1",
                _ => "HUD_Timescale_2"
            };
        
        public override string InfoName
            => GameData.Lang[InfoNameKey];

        public override bool ShouldBeActive
            => !IsHidden;

        protected override Sprite Icon 
            => Context switch {
                1 => IconContainer.FindIcon("Play_3X"),
                2 => IconContainer.FindIcon("Pause"),
                3 => IconContainer.FindIcon("Play"),
                _ => IconContainer.FindIcon("Play_2X")
            };
        
        /// <summary>
        /// The tint is re-evaluated whenever a lerp value is applied, so the highlight follows the
        /// current game speed while the radial is shown.
        /// </summary>
        public override void SetLerp(float value) {
            base.SetLerp(value);
            RefreshColor();
        }

        private void RefreshColor() {
            var highlighted = false;
            // A manual pause outranks the preset, so only the pause option is highlighted while it
            // is set. Otherwise the pause option never is, and each other option compares its own
            // preset, with context 3 falling to NORMAL.
            if ((GameSpeedManager.PauseMask & (int)GameSpeedManager.PauseType.MANUAL) > 0) {
                highlighted = (Context == 2);
            } else if (Context != 2) {
                var preset = Context switch {
                    0 => GameSpeedManager.Preset.FASTER,
                    1 => GameSpeedManager.Preset.FASTEST,
                    _ => GameSpeedManager.Preset.NORMAL
                };
                highlighted = GameSpeedManager.TimePreset == preset;
            }
            SetIconColor(highlighted ? SELECTED_COLOR : Color.white);
        }

        protected override string MakeDescription()
            => this.InfoNameKey + "_desc";

        /// <summary>
        /// Every speed option clears only the MANUAL pause bit before setting its preset. The pause
        /// option sets that bit and leaves TimePreset unchanged.
        /// </summary>
        public override void Invoke() {
            switch (Context) {
                case 0:
                    GameSpeedManager.Unpause(GameSpeedManager.PauseType.MANUAL);
                    GameSpeedManager.TimePreset = GameSpeedManager.Preset.FASTER;
                    break;
                case 2:
                    GameSpeedManager.Pause(GameSpeedManager.PauseType.MANUAL, false);
                    break;
                case 3:
                    GameSpeedManager.Unpause(GameSpeedManager.PauseType.MANUAL);
                    GameSpeedManager.TimePreset = GameSpeedManager.Preset.NORMAL;
                    break;
                default:
                    GameSpeedManager.Unpause(GameSpeedManager.PauseType.MANUAL);
                    GameSpeedManager.TimePreset = GameSpeedManager.Preset.FASTEST;
                    break;
            }
        }
    }
}
