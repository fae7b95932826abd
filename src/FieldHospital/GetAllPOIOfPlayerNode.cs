/*
 * Lists the POI side data of the buildings a player owns. The owner number selects a
 * PlayerGameAgent, and its buildings matching the "poi" argument are collected into a pooled list.
 * Each building that carries ActorSideDataPOI adds it to a reused output list. The pooled list
 * goes back to the pool before the result is returned.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class GetAllPOIOfPlayerNode : ValueNodeBase {
	///======================================================================

		List<ActorSideDataPOI> _allPOIs;

	///----------------------------------------------------------------------
		public GetAllPOIOfPlayerNode( NodeData data ) : base( data ) {
	///----------------------------------------------------------------------
			_allPOIs = new List<ActorSideDataPOI>( 100 );
		}
	///----------------------------------------------------------------------
		public override object GetObject( string name = "" ) {
	///----------------------------------------------------------------------
			var player	= (int)GetLinkedNumber( "owner" );
			if( _allPOIs.Count > 0 ) _allPOIs.Clear();

			// Borrowed from the shared pool; the same instance is handed back after the loop, and
			// only the POI references are kept.
			var Buildings = Base.ObjectPool.GetFromGenericPool<List<ActorBuilding>>();
			(Base.PlayersManager.GetPlayerAgent(player) as PlayerGameAgent).Actors.GetAllBuildings( ref Buildings, "poi" );
			for( int nA = 0; nA < Buildings.Count; nA++ ) {
				var poi = Buildings[nA].GetSideData<ActorSideDataPOI>();
				// Buildings without POI side data are skipped, so the output can be shorter than
				// the building list.
				if( poi ) {
					_allPOIs.Add( poi );
				}
			}
			Base.ObjectPool.ReturnToGenericPool<List<ActorBuilding>>(Buildings);

			return _allPOIs;
		}
		static string EditorType => "FSM.ValueNodeEditorBase";
		static List<KeyValuePair<string, System.Type>> InConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				// owner arrives as a float and is truncated to an int player index.
				types.Add( new KeyValuePair<string, System.Type>( "owner", typeof( float ) ) );
				return types;
			}
		}
		static List<KeyValuePair<string, System.Type>> OutConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "allPOI", typeof( List<ActorSideDataPOI> ) ) );
				return types;
			}
		}
		static bool EditorOnly => true;
		static bool SimpleConnectors => true;
	}
}
