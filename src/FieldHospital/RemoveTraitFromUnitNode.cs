/*
 * Removes a named trait from a linked human actor, then ends at once. The trait name comes from
 * the trait input, and the list of trait keys in the game data is exposed as the predefined
 * choices.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class RemoveTraitFromUnitNode : ActionNode {
	///======================================================================

	///----------------------------------------------------------------------
		public RemoveTraitFromUnitNode( NodeData data ) : base( data ) { }
	///----------------------------------------------------------------------
		static string[] PredefinedPopupArray => Base.GameData.Traits.Keys;

	///----------------------------------------------------------------------
		public override void Begin() {
	///----------------------------------------------------------------------
			base.Begin();

			var actor = GetLinkedObject( "actor" ) as ActorHuman;
			string traitType = GetLinkedString( "trait" );

			// If the actor link is missing or not an ActorHuman, removal is skipped but End still
			// runs.
			if( actor ) {
				actor.RemoveTrait( traitType );
			}

			End();
		}
		static string EditorType => "FSM.ActionNodeEditor";
		static List<KeyValuePair<string, System.Type>> InConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "actor", typeof( ActorHuman ) ) );
				types.Add( new KeyValuePair<string, System.Type>( "trait", typeof( string ) ) );
				return types;
			}
		}
		static bool SimpleConnectors => true;
	}
}
