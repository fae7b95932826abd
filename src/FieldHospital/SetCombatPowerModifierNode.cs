/*
 * Stores a combat power modifier in player 0's metadata as a scaled integer. The linked modifier
 * is multiplied by Actor.STAT_RESOLUTION and rounded before being written under
 * combatPowerModifier, and the node then ends at once.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class SetCombatPowerModifierNode : ActionNode {
	///======================================================================

	///----------------------------------------------------------------------
		public SetCombatPowerModifierNode( NodeData data ) : base( data ) { }
	///----------------------------------------------------------------------
		
	///----------------------------------------------------------------------
		public override void Begin() {
	///----------------------------------------------------------------------
			base.Begin();
			// Rounded rather than truncated: with a resolution of 100, 0.556 gives 55.6 and is
			// stored as 56, where a plain int cast would store 55.
			var modifier = GetLinkedNumber( "modifier" );

			(Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman).Metadata[ "combatPowerModifier" ] = Mathf.RoundToInt( modifier * Actor.STAT_RESOLUTION );
			End();
		}

		static string EditorType => "FSM.ActionNodeEditor";
		static List<KeyValuePair<string, System.Type>> InConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "modifier", typeof(float)) );
				return types;
			}
		}
	}
}
