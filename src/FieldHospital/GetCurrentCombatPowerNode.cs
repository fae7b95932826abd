/*
 * Outputs one number: the available combat power that player agent 0, cast to PlayerHuman, reports
 * through CountAvailableCombatPower(true). The node takes no inputs and stores nothing, so every
 * GetNumber call queries the current game state again.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class GetCurrentCombatPowerNode : ValueNodeBase {
	///======================================================================

	///----------------------------------------------------------------------
		public GetCurrentCombatPowerNode( NodeData data ) : base( data ) {
	///----------------------------------------------------------------------
		}
	///----------------------------------------------------------------------
		public override float GetNumber( string name = "" ) {
	///----------------------------------------------------------------------
			return ( Base.PlayersManager.GetPlayerAgent( 0 ) as PlayerHuman ).Actors.CountAvailableCombatPower( true );
		}
		static string EditorType => "FSM.ValueNodeEditorBase";
		/// <summary>
		/// No inputs are declared because GetNumber always uses player index 0.
		/// </summary>
		static List<KeyValuePair<string, System.Type>> InConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				return types;
			}
		}
		static List<KeyValuePair<string, System.Type>> OutConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				// The combatPower output receives whatever GetNumber returns; the name argument
				// does not change the result.
				types.Add( new KeyValuePair<string, System.Type>( "combatPower", typeof( float ) ) );
				return types;
			}
		}
		static bool EditorOnly => true;
		static bool SimpleConnectors => true;
	}
}
