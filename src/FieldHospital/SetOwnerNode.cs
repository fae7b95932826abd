/*
 * Reassigns a linked actor to the owner given by number, passing false as AssignOwner's second
 * argument, then ends at once.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class SetOwnerNode : ActionNode {
	///======================================================================

	///----------------------------------------------------------------------
		public SetOwnerNode( NodeData data ) : base( data ) { }
	///----------------------------------------------------------------------
		public override void Begin() {
	///----------------------------------------------------------------------
			base.Begin();

			var actor = GetLinkedObject( "actor" ) as Actor;
			// owner arrives as a float and is truncated to an int player index.
			int owner = (int)GetLinkedNumber( "owner" );

			// If the actor link is missing or not an Actor, nothing is reassigned, but End still
			// runs.
			if( actor ) {
				actor.AssignOwner( owner, false );
			}

			End();
		}
		static string EditorType => "FSM.ActionNodeEditor";
		static List<KeyValuePair<string, System.Type>> InConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "actor", typeof( Actor ) ) );
				types.Add( new KeyValuePair<string, System.Type>( "owner", typeof( float ) ) );
				return types;
			}
		}
	}
}
