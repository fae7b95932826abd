/*
 * Closes the generic ObjectsMatcher over Collider and ISelectable, with itself as the last type
 * argument.
 */
using Base;
using UnityEngine;

namespace FieldHospital
{
	public class SelectableColliderMatcher : ObjectsMatcher<Collider, ISelectable, SelectableColliderMatcher>
	{
	}
}
