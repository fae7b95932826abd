/*
 * Collects the POIs that border the given player's POIs and are owned by someone else. It walks
 * the player's POI buildings and checks each one's AdjacentPOIs. It keeps only POIs whose actor's
 * owner differs from the player number, and skips any already collected. The result is a reused
 * list, cleared at the start of each call.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class GetPOIAvailableToAttackNode : ValueNodeBase {
	///======================================================================

		List<ActorSideDataPOI> _attackablePOIs;

	///----------------------------------------------------------------------
		public GetPOIAvailableToAttackNode( NodeData data ) : base( data ) {
	///----------------------------------------------------------------------
			_attackablePOIs =  new List<ActorSideDataPOI>( 100 );
		}
	///----------------------------------------------------------------------
		public override object GetObject( string name = "" ) {
	///----------------------------------------------------------------------
			if( _attackablePOIs.Count > 0 ) _attackablePOIs.Clear();

			// forPlayer arrives as a float and is truncated to an int; it both selects the agent
			// and serves as the owner that adjacent POIs are compared against.
			var playerNo = (int)GetLinkedNumber( "forPlayer" );
			var enemyPlayer = Base.PlayersManager.GetPlayerAgent<PlayerGameAgent>( playerNo );

			var buildings = Base.ObjectPool.GetFromGenericPool<List<ActorBuilding>>();
			enemyPlayer.Actors.GetAllBuildings( ref buildings, "poi" );
			for( int nA = 0; nA < buildings.Count; nA++ ) {
				var poi = buildings[nA].GetSideData<ActorSideDataPOI>();
				if( poi ) {
					foreach( var adjacentPOI in poi.AdjacentPOIs ) {
						// The Contains check keeps each POI once; if two of the player's POIs
						// border the same foreign POI, it is added only on the first encounter.
						if( adjacentPOI.Actor.Owner != playerNo && !_attackablePOIs.Contains( adjacentPOI )) {
							_attackablePOIs.Add( adjacentPOI );
						}
					}
				}
			}
			// Only the pooled building list goes back to the pool; the output list belongs to this
			// node and survives until the next call clears it.
			Base.ObjectPool.ReturnToGenericPool<List<ActorBuilding>>(buildings);

			return _attackablePOIs;
		}
		/// <summary>
		/// Uses FSM.ValueEditor as its editor type and declares no SimpleConnectors flag.
		/// </summary>
		static string EditorType => "FSM.ValueEditor";
		static List<KeyValuePair<string, System.Type>> InConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "forPlayer", typeof( float ) ) );
				return types;
			}
		}
		static List<KeyValuePair<string, System.Type>> OutConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "pois", typeof( List<ActorSideDataPOI> ) ) );
				return types;
			}
		}
		static bool EditorOnly => true;
	}
}
