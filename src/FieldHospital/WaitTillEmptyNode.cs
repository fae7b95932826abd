/*
 * Orders an actor to wait until empty and keeps the node running until the actor is idle. Begin
 * creates a WaitUntillEmpty behaviour through the owning player's orders, stores the actor in the
 * current node thread under this node's name and starts ticking. Tick reads the actor back from
 * the thread and, once it is idle, stops ticking and ends the node. Because the actor is kept in
 * the thread rather than in a field, Tick relies on NodeThread.Current holding the value Begin
 * stored.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class WaitTillEmptyNode : ActionNode, ITickableNode {
	///======================================================================

		public WaitTillEmptyNode( NodeData data ) : base( data ) {}

	///----------------------------------------------------------------------
		public override void Begin() {
	///----------------------------------------------------------------------
			base.Begin();

			var actor = GetLinkedObject( "actor" ) as Actor;
			// Only a linked Actor starts the wait; Begin calls End on no path.
			if( actor ) {
				var pa = Base.PlayersManager.GetPlayerAgent( actor.Owner ) as PlayerGameAgent;
				// The behaviour is created through the orders of the actor's own owner, found from
				// actor.Owner.
				pa.Orders.CreateBehaviour( BehaviourType.WaitUntillEmpty, actor, null, null );
				// Tick reads the actor back from this slot, keyed by the node's name.
				NodeThread.Current.SetObject( this.Name, actor );
				NodeThread.Current.StartTicking( this );
			}
		}

	///----------------------------------------------------------------------
		public void Tick() {
	///----------------------------------------------------------------------
			var actor = NodeThread.Current.GetObject(this.Name) as Actor;
			// The node ends on the first tick that finds the actor idle.
			if( actor.IsIdle ) {
				NodeThread.Current.StopTicking( this );
				// Ticking is stopped before End, so the finished node is not ticked again.
				this.End();
			}
		}

	///----------------------------------------------------------------------
		public override object GetObject( string name = "" ) {
	///----------------------------------------------------------------------
			if( name == "outactor" ) {
				// outactor passes through the actor linked on the input, so the next nodes receive
				// the same actor that waited.
				return GetLinkedObject( "actor" );
			} 
			return base.GetObject(name);
		}

		/// <summary>
		/// Both hooks are empty; the node keeps no data of its own to save or restore.
		/// </summary>
		public void OnGameSave(){}
		public void OnGameLoaded(){}

		static string EditorType => "FSM.ActionNodeEditor";
		static List<KeyValuePair<string, System.Type>> InConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "actor", typeof( Actor ) ));
				types.Add( new KeyValuePair<string, System.Type>("emptyReq", typeof(float)));
				return types;
			}
		}

		static List<KeyValuePair<string, System.Type>> OutConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>("outactor", typeof(Actor)));
				return types;
			}
		}

		static bool EditorOnly => true;

	}
}
