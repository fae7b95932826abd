/*
 * Returns the POIs adjacent to a linked source POI. GetObject copies the source's AdjacentPOIs
 * into a list that the constructor allocates once and every call reuses. Each call therefore
 * replaces what earlier callers received.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class GetAllAdjacentPOINode : ValueNodeBase {
	///======================================================================

		List<ActorSideDataPOI> _adjacentPOI;

	///----------------------------------------------------------------------
		public GetAllAdjacentPOINode( NodeData data ) : base( data ) {
	///----------------------------------------------------------------------
			_adjacentPOI = new List<ActorSideDataPOI>( 100 );
		}
	///----------------------------------------------------------------------
		public override object GetObject( string name = "" ) {
	///----------------------------------------------------------------------
			var SourcePOI	= GetLinkedObject( "source" ) as ActorSideDataPOI;
			if( _adjacentPOI.Count > 0 ) _adjacentPOI.Clear();
			// The entries are copied into this node's own list, so clearing or editing the
			// returned list does not change the source POI's collection.
			_adjacentPOI.AddRange( SourcePOI.AdjacentPOIs );
			return _adjacentPOI;
		}
		static string EditorType => "FSM.ValueNodeEditorBase";
		/// <summary>
		/// The single input is named source to match the key GetObject reads with GetLinkedObject.
		/// </summary>
		static List<KeyValuePair<string, System.Type>> InConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "source", typeof( ActorSideDataPOI ) ) );
				return types;
			}
		}
		static List<KeyValuePair<string, System.Type>> OutConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "adjacentPOI", typeof( List<ActorSideDataPOI> ) ) );
				return types;
			}
		}
		static bool EditorOnly => true;
		static bool SimpleConnectors => true;
	}
}
