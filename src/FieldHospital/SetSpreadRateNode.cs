/*
 * Stores a spread rate in player 0's metadata as a scaled integer. The linked rate is multiplied
 * by Actor.STAT_RESOLUTION and cast to int before being written under spreadRate, and the node
 * then ends at once.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class SetSpreadRateNode : ActionNode {
	///======================================================================

	///----------------------------------------------------------------------
		public SetSpreadRateNode( NodeData data ) : base( data ) { }
	///----------------------------------------------------------------------
		
	///----------------------------------------------------------------------
		public override void Begin() {
	///----------------------------------------------------------------------
			base.Begin();
			// The int cast truncates toward zero: with a resolution of 100, 0.556 becomes 55.6 and
			// is stored as 55.
			var spreadRate = GetLinkedNumber( "spreadRate" );

			(Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman).Metadata[ "spreadRate" ] = (int)(spreadRate * Actor.STAT_RESOLUTION);
			End();
		}

		static string EditorType => "FSM.ActionNodeEditor";
		static List<KeyValuePair<string, System.Type>> InConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "spreadRate", typeof(float)) );
				return types;
			}
		}
	}
}
