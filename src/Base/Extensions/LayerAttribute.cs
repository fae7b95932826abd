/*
 * Marker attribute with no members, built on Unity's PropertyAttribute for serialized fields.
 */
using UnityEngine;

public class LayerAttribute : PropertyAttribute
{

}
