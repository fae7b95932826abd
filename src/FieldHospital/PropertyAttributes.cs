/*
 * Declares three property attributes for serialized members. InputMappingAttribute names an input
 * map and can limit which input action types are accepted. The other two carry no data and only
 * tag a member as a level to load or a player owner.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace FieldHospital
{
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true, Inherited = true)]
	public class InputMappingAttribute : PropertyAttribute
	{
		public readonly string inputMap;

		public readonly List<InputActionType> types;

		public InputMappingAttribute(string inputMap, params InputActionType[] types)
		{
			this.inputMap = inputMap;
			this.types = new List<InputActionType>(types);
		}

		public bool IsValidType(InputActionType type)
		{
			// An empty type list accepts every action type, so giving only a map name places no
			// type restriction.
			return types.Count == 0 || types.Contains(type);
		}
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true, Inherited = true)]
	public class LevelToLoadAttribute : PropertyAttribute
	{
		public LevelToLoadAttribute() : base()
		{
		}
	}

	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true, Inherited = true)]
	public class PlayerOwnerAttribute : PropertyAttribute
	{
		public PlayerOwnerAttribute() : base()
		{
		}
	}
}
