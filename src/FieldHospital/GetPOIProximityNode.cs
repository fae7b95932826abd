/*
 * Reads a proximity value from a linked POI for one proximity type chosen when the node is set up.
 * The constructor reads the type as an int under EnumValue and casts it to POIProximityType once.
 * GetNumber passes it to the POI's GetProximity on every call.
 */
using System.Collections.Generic;
using UnityEngine;
using FSM;

namespace FieldHospital {
	///======================================================================
	public class GetPOIProximityNode : ValueNodeBase {
	///======================================================================
		ActorSideDataPOI.POIProximityType proximityType;

	///----------------------------------------------------------------------
		public GetPOIProximityNode( NodeData data ) : base( data ) {
	///----------------------------------------------------------------------
			proximityType = (ActorSideDataPOI.POIProximityType)data.GetInt("EnumValue");

		}
	///----------------------------------------------------------------------
		public override float GetNumber( string name = "" ) {
	///----------------------------------------------------------------------
			var SourcePOI	= GetLinkedObject( "poi" ) as ActorSideDataPOI;
			// The proximity type is fixed for this node instance, so only the linked POI can
			// change the result between calls.
			return SourcePOI.GetProximity( proximityType );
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
				types.Add( new KeyValuePair<string, System.Type>( "proximity", typeof( float ) ) );
				return types;
			}
		}
		static bool EditorOnly => true;
		/// <summary>
		/// Names the enum type that the constructor casts EnumValue to.
		/// </summary>
		static System.Type EnumPicker => typeof(ActorSideDataPOI.POIProximityType);
		static bool SimpleConnectors => true;
	}
}
