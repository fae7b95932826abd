/*
 * Extension methods map building damage and effect states to visual states. Damaged, Working and
 * Repairing each get their own visual, and any other value becomes DMG_None or EFF_None.
 */
namespace FieldHospital {
	static class VisualStateHelper {
		public static BuildingVisualState DamageToVisual(this BuildingDamageState state) {
			switch(state) {
				case BuildingDamageState.Damaged:
					return BuildingVisualState.DMG_Damaged;
				default:
					return BuildingVisualState.DMG_None;
			}
		}
	}

	static class EffectStateHelper {
		public static BuildingVisualState EffectToVisual(this BuildingEffectState state) {
			switch(state) {
				case BuildingEffectState.Working:
					return BuildingVisualState.EFF_Working;
				case BuildingEffectState.Repairing:
					return BuildingVisualState.EFF_Repairing;
				default:
					return BuildingVisualState.EFF_None;
			}
		}
	}
}
