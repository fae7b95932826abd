/*
 * Writes whether the disease is uncovered into player 0's metadata under diseaseUncovered, storing
 * 1 for true and 0 for false. It then ends at once.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class SetDiseaseUncoveredNode : ActionNode {
	///======================================================================

	///----------------------------------------------------------------------
		public SetDiseaseUncoveredNode( NodeData data ) : base( data ) { }
	///----------------------------------------------------------------------
		
	///----------------------------------------------------------------------
		public override void Begin() {
	///----------------------------------------------------------------------
			base.Begin();

			// Read as a flag from the isUncovered input, then converted to the 1 or 0 that the
			// metadata entry holds.
			bool isUncovered = GetLinkedFlag("isUncovered");

			(Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman).Metadata[ "diseaseUncovered" ] = isUncovered ? 1 : 0;
			End();
		}

		static string EditorType => "FSM.ActionNodeEditor";
		static List<KeyValuePair<string, System.Type>> InConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "isUncovered", typeof(bool)) );
				return types;
			}
		}
	}
}
