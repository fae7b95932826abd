/*
 * Sends a list of human actors to a POI by adding each one as a target of the current behaviour of
 * the POI's actor. Begin does all the work and calls End at once, so the node finishes within that
 * one call.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class OrderActorsMoveToPOINode : ActionNode {
	///======================================================================

	///----------------------------------------------------------------------
		public OrderActorsMoveToPOINode( NodeData data ) : base( data ) { }
	///----------------------------------------------------------------------
		public override void Begin() {
	///----------------------------------------------------------------------
			base.Begin();

			var actors		= GetLinkedObject( "actors" ) as List<ActorHuman>;
			var targetPOI	= GetLinkedObject( "poi" ) as ActorSideDataPOI;

			// If either input is missing or has the wrong type, no actor is touched, but End still
			// runs.
			if( targetPOI != null && actors != null ) {
				// Read once, so every actor in the list is added to the same behaviour instance.
				var behaviour = targetPOI.Actor.CurrentBehaviour;

				for( int nA = 0; nA < actors.Count; nA++ ) {
					// ClearBehaviour is called as many times as needed until the actor reports
					// idle, before the new target is added.
					while( !actors[nA].IsIdle ) {
						actors[nA].ClearBehaviour();
					}

					behaviour.AddTarget( actors[nA] );
				}
			}

			End();
		}
		static string EditorType => "FSM.ActionNodeEditor";
		static List<KeyValuePair<string, System.Type>> InConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "actors", typeof( List<ActorHuman> ) ) );
				types.Add( new KeyValuePair<string, System.Type>( "poi", typeof( ActorSideDataPOI ) ) );
				return types;
			}
		}
		static bool EditorOnly => true;
	}
}
