// Stand-in for UnityEngine.InputSystem (Input System package): action maps and the asset holding them, read from the .inputactions JSON (names, types and bindings).
using System;
using System.Collections.Generic;
using System.Text.Json;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public sealed class InputActionMap
    {
        private readonly List<InputAction> _actions = new List<InputAction>();

        public InputActionMap(string name = null)
        {
            this.name = name;
        }

        public string name { get; }

        public bool enabled => _actions.Exists(a => a.enabled);

        public InputAction AddAction(string name, InputActionType type = InputActionType.Value, string binding = null)
        {
            if (FindAction(name) != null)
            {
                throw new InvalidOperationException("Cannot add action '" + name + "' twice to map '" + this.name + "'");
            }
            InputAction action = new InputAction(name, type, binding);
            _actions.Add(action);
            return action;
        }

        /// <summary>
        /// Names are compared without regard to case; IDs are not matched here, where the package
        /// also finds an action by its ID.
        /// </summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = _actions.Find(a => string.Equals(a.name, actionNameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound)
            {
                throw new ArgumentException("No action '" + actionNameOrId + "' in map '" + name + "'");
            }
            return found;
        }

        public void Enable()
        {
            _actions.ForEach(a => a.Enable());
        }

        public void Disable()
        {
            _actions.ForEach(a => a.Disable());
        }
    }

    public class InputActionAsset : ScriptableObject
    {
        private readonly List<InputActionMap> _maps = new List<InputActionMap>();

        /// <summary>
        /// Only stored: setting a mask here hides no bindings, where the package applies it to the
        /// asset's maps and actions.
        /// </summary>
        public InputBinding? bindingMask { get; set; }

        public InputActionMap AddActionMap(string name)
        {
            InputActionMap map = new InputActionMap(name);
            _maps.Add(map);
            return map;
        }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            InputActionMap found = _maps.Find(m => string.Equals(m.name, nameOrId, StringComparison.OrdinalIgnoreCase));
            if (found == null && throwIfNotFound)
            {
                throw new ArgumentException("No action map '" + nameOrId + "' in asset '" + name + "'");
            }
            return found;
        }

        // "Map/Action" looks in that map; a bare name takes the first map that has the action.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction found = null;
            int slash = actionNameOrId?.IndexOf('/') ?? -1;
            if (slash > 0)
            {
                found = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            }
            else
            {
                foreach (InputActionMap map in _maps)
                {
                    found = map.FindAction(actionNameOrId);
                    if (found != null)
                    {
                        break;
                    }
                }
            }
            if (found == null && throwIfNotFound)
            {
                throw new ArgumentException("No action '" + actionNameOrId + "' in asset '" + name + "'");
            }
            return found;
        }

        public void Enable()
        {
            _maps.ForEach(m => m.Enable());
        }

        public void Disable()
        {
            _maps.ForEach(m => m.Disable());
        }

        /// <summary>
        /// Only names, action types and each binding's name, path and groups are read; IDs, control
        /// schemes, interactions and processors, which the package also loads, are skipped, and a
        /// type that does not parse becomes Value.
        /// </summary>
        public static InputActionAsset FromJson(string json)
        {
            InputActionAsset asset = CreateInstance<InputActionAsset>();
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            asset.name = Text(root, "name");
            if (!root.TryGetProperty("maps", out JsonElement maps))
            {
                return asset;
            }
            foreach (JsonElement mapJson in maps.EnumerateArray())
            {
                InputActionMap map = asset.AddActionMap(Text(mapJson, "name"));
                if (mapJson.TryGetProperty("actions", out JsonElement actions))
                {
                    foreach (JsonElement actionJson in actions.EnumerateArray())
                    {
                        string type = Text(actionJson, "type");
                        map.AddAction(Text(actionJson, "name"), type != null && Enum.TryParse(type, out InputActionType parsed) ? parsed : InputActionType.Value);
                    }
                }
                if (mapJson.TryGetProperty("bindings", out JsonElement bindings))
                {
                    foreach (JsonElement bindingJson in bindings.EnumerateArray())
                    {
                        map.FindAction(Text(bindingJson, "action"))?.AddBinding(new InputBinding
                        {
                            name = Text(bindingJson, "name"),
                            path = Text(bindingJson, "path"),
                            groups = Text(bindingJson, "groups")
                        });
                    }
                }
            }
            return asset;
        }

        private static string Text(JsonElement element, string property)
        {
            return element.TryGetProperty(property, out JsonElement value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        }
    }
}

// The game imports this namespace in one file but uses none of its types.
namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UnityEngine.EventSystems.UIBehaviour
    {
    }
}
