/*
 * Gathers the human actors inside buildings, filters them by owner and job, ranks them by a
 * configurable stat mask and returns at most a requested number. If a POI is linked, only that
 * POI's building is searched. Otherwise every building of the named type owned by the given player
 * is scanned. The node is its own comparer, so the sort in GetObject depends on _priority, which
 * the constructor sets. Each call clears and returns the same list instance.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class GetActorsInBuildingNode : ValueNodeBase, IComparer<ActorHuman> {
	///======================================================================

		///======================================================================
		public enum PriorityMask { 
		///======================================================================
			Health = 1 << 0,
			/// <summary>
			/// The values are single bits, so the node data can combine them in one int, such as
			/// Health | PrioritiseLowest.
			/// </summary>
			Energy = 1 << 1,
			Morale = 1 << 2,
			PrioritiseLowest = 1 << 3
		};

		/// <summary>
		/// Read once from the node data as an int; Compare tests each bit to choose which stats to
		/// sum and which way to order them.
		/// </summary>
		PriorityMask		_priority;
		/// <summary>
		/// Allocated once with room for 100 and refilled in place on every GetObject call, so a
		/// caller holding the returned list sees its contents replaced by the next call.
		/// </summary>
		List<ActorHuman>	_actors;

	///----------------------------------------------------------------------
		public GetActorsInBuildingNode( NodeData data ) : base( data ) {
	///----------------------------------------------------------------------
			_actors = new List<ActorHuman>( 100 );
			_priority = (PriorityMask)data.GetInt( "MaskEnumValue" );
		}
	///----------------------------------------------------------------------
		public override object GetObject( string name = "" ) {
	///----------------------------------------------------------------------
			var buildType	= GetLinkedString( "building" );
			var job			= GetLinkedString( "job" );
			var poi			= GetLinkedObject( "poi" ) as ActorSideDataPOI;
			var player		= (int)GetLinkedNumber( "owner" );
			var count		= (int)GetLinkedNumber( "count" );
			if( _actors.Count > 0 ) _actors.Clear();

			// A linked POI takes precedence, and the building-type input is then not used to find
			// buildings.
			if( poi ) {
				// Fetch from POI
				poi.Building.Holder.FetchAllActorsInside( ref _actors );
			} else {

				// Fetch from all buildings of type
				var playerAgent = Base.PlayersManager.GetPlayerAgent( player ) as PlayerGameAgent;
				// The temporary lists are borrowed from the shared generic pool and returned once
				// their contents have been copied into _actors.
				var buildings = Base.ObjectPool.GetFromGenericPool<List<ActorBuilding>>();
				playerAgent.Actors.FindAllBuildings( buildType, ref buildings, "", 0 );
				foreach( var building in buildings ) {
					var actors = Base.ObjectPool.GetFromGenericPool<List<ActorHuman>>();
					building.Holder.FetchAllActorsInside( ref actors );
					_actors.AddRange( actors );
					Base.ObjectPool.ReturnToGenericPool<List<ActorHuman>>( actors );
				}
				Base.ObjectPool.ReturnToGenericPool<List<ActorBuilding>>( buildings );
			}

			for( int nA = _actors.Count - 1; nA >= 0; nA-- ) {
				// && binds tighter than ||. An actor is dropped if the owner filter is on (player
				// is not -1) and its owner differs, or if it does not hold the job. The loop runs
				// backwards so removals do not shift entries that are still to be checked.
				if( player != -1 && _actors[nA].Owner != player || !_actors[nA].IsJob( job ) ){
					_actors.RemoveAt( nA );
				}
			}

			// Order by priority
			_actors.Sort( this );

			// Cap to count
			for( int nA = _actors.Count - 1; nA >= count; nA-- ) {
				// Trims from the end after the sort, so the first count entries in priority order
				// remain; a count of zero or less leaves the list empty.
				_actors.RemoveAt( nA );
			}

			return _actors;
		}

		// IComparer
	///----------------------------------------------------------------------
		public int Compare( ActorHuman x, ActorHuman y ) {
	///----------------------------------------------------------------------

			// Find highest priority...
			int	X = 0, Y = 0;
			if( ( _priority & PriorityMask.Health ) > 0 ) {
				// Each selected stat adds to the actor's score; with both Health and Energy set,
				// an actor at 40 health and 60 energy scores 100.
				X += x.Health;
				Y += y.Health;
			}
			if( ( _priority & PriorityMask.Energy ) > 0 ) {
				X += x.Energy;
				Y += y.Energy;
			}

			// Unless prioritising lowest, reverse sign
			if( ( _priority & PriorityMask.PrioritiseLowest ) == 0 ) {
				// Negating both scores turns the ascending sort into a descending one: health 50
				// against 30 becomes -50 against -30, so the 50 sorts first.
				X *= -1;
				Y *= -1;
			}

			// Return smallest to largest
			return X.CompareTo(Y);
		}

		/// <summary>
		/// The static members below give an editor type name, the named and typed input and output
		/// connectors, and the enum type used for the mask.
		/// </summary>
		static bool EditorOnly => true;
		static string EditorType => "FSM.ValueNodeEditorBase";
		static List<KeyValuePair<string, System.Type>> InConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "building", typeof( string ) ) );
				types.Add( new KeyValuePair<string, System.Type>("job", typeof(string)));
				types.Add( new KeyValuePair<string, System.Type>("poi", typeof(ActorSideDataPOI)));
				// count and owner are declared as floats and truncated to int when GetObject reads
				// them.
				types.Add( new KeyValuePair<string, System.Type>("count", typeof(float)));
				types.Add( new KeyValuePair<string, System.Type>("owner", typeof(float)));
				return types;
			}
		}
		static List<KeyValuePair<string, System.Type>> OutConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "actors", typeof( List<ActorHuman> ) ) );
				return types;
			}
		}
		static System.Type MaskEnumPicker => typeof(PriorityMask);
		static bool SimpleConnectors => true;
	}
}
