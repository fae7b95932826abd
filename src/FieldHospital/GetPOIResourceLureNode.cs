/*
 * Outputs a linked POI's resource lure as a number. GetNumber reads the object linked on the poi
 * input, casts it to ActorSideDataPOI and returns its GetResourceLure result. Nothing is cached,
 * so each call reads the current value.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class GetPOIResourceLureNode : ValueNodeBase {
	///======================================================================

	///----------------------------------------------------------------------
		public GetPOIResourceLureNode( NodeData data ) : base( data ) {
	///----------------------------------------------------------------------
		}
	///----------------------------------------------------------------------
		public override float GetNumber( string name = "" ) {
	///----------------------------------------------------------------------
			var SourcePOI	= GetLinkedObject( "poi" ) as ActorSideDataPOI;
			// The value comes straight from the POI; this node applies no scaling or clamping.
			return SourcePOI.GetResourceLure();
		}
		static string EditorType => "FSM.ValueNodeEditorBase";
		static List<KeyValuePair<string, System.Type>> InConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "poi", typeof( ActorSideDataPOI ) ) );
				return types;
			}
		}
		static List<KeyValuePair<string, System.Type>> OutConnectors {
			get {
				List<KeyValuePair<string, System.Type>> types = new List<KeyValuePair<string, System.Type>>();
				types.Add( new KeyValuePair<string, System.Type>( "lure", typeof( float ) ) );
				return types;
			}
		}
		static bool EditorOnly => true;
		static bool SimpleConnectors => true;
	}
}
