/*
 * Gives a SlotType value a gizmo color: type 0 is white, and each listed single value adds its own
 * tint, which is then divided by the number of matched cases.
 */
using UnityEngine;

namespace FieldHospital
{
	public static class SlotTypeExtensions
	{
		public static Color GizmoColor(this SlotType type)
		{
            if (type == 0)
            {
                return new Color(1f, 1f, 1f);
            }

            Color result = new Color(0f, 0f, 0f);
            int amount = 0;

            switch (type)
            {
                case SlotType.Worker:
                    amount++;
                    result.b += 0.9f;
                    result.g += 0.2f;
                    break;
                case SlotType.Dead:
                    amount++;
                    result.r += 0.3f;
                    result.g += 0.3f;
                    result.b += 0.3f;
                    break;
                case SlotType.Patient:
                    amount++;
                    result.r += 0.9f;
                    result.g += 0.2f;
                    break;
                case SlotType.Repair:
                    amount++;
                    result.g += 0.9f;
                    result.b += 0.2f;
                    break;
                case SlotType.Idle:
                    amount++;
                    result.r += 0.8f;
                    result.g += 0.8f;
                    break;
                // CombatCover assigns its red outright instead of adding to it.
                case SlotType.CombatCover:
                    amount++;
                    result.r = 1f;
                    result.g = 0.1f;
                    result.b = 0.1f;
                    break;
            }

            // Each matched case adds one to amount, so a single value divides by 1; Worker stays
            // (0, 0.2, 0.9).
            result.r /= amount;
            result.g /= amount;
            result.b /= amount;
            return result;
        }
	}
}
