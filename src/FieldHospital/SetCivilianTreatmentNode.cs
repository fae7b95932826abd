/*
 * Writes the linked active flag into player 0's metadata under treatCivilians, storing 1 for true
 * and 0 for false. It then ends at once.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class SetCivilianTreatmentNode : ActionNode {
	///======================================================================

	///----------------------------------------------------------------------
		public SetCivilianTreatmentNode( NodeData data ) : base( data ) { }
	///----------------------------------------------------------------------
		
	///----------------------------------------------------------------------
		public override void Begin() {
	///----------------------------------------------------------------------
			base.Begin();
			(Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman).Metadata[ "treatCivilians" ] = GetLinkedFlag( "active" ) ? 1 : 0;
			End();
		}

		/// <summary>
		/// A single bool input named active matches the key read in Begin.
		/// </summary>
		static string EditorType => "FSM.ActionNodeEditor";
		static List<KeyValuePair<string, System.Type>> InConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "active", typeof(bool)) );
				return types;
			}
		}
	}
}
