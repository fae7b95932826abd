/*
 * Builds the shared scene for the hospital tests. Build hosts a level, keeps the human player in
 * the static Player field and sets each listed building to upgrade tier index 0. Building,
 * Wounded, Staff and Operate all act on that stored player, so Build has to run first in each
 * test. Wire and WireFields fill a bare component's serialized fields by reflection with child
 * objects, empty collections and nested parts, in place of what a prefab would hold, and
 * AdmissionTable assembles the admission table from such wired parts and a pooled card prefab.
 * RunUntil advances the player loop in half-second steps, and Performed builds a key-press context
 * by writing its private phase.
 */
using System.Collections.Generic;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.StandIn;

namespace FieldHospital.Tests
{
    // Shared setup of the hospital jobs (J17-J20, J26): the host's level with a graph that spawns nobody (or the given
    // one, null for Chapter_1's own), its buildings handed over built (tier 1), as a construction or the level's script does.
    internal static class J17HospitalLevel
    {
        /// <summary>
        /// Each Build call sets this field, and Building, Wounded, Staff and Operate read it. It
        /// keeps the last built player until the next Build overwrites it.
        /// </summary>
        public static PlayerHuman Player;

        /// <summary>
        /// The default graph has empty node, link and start lists. Passing null hands null on to
        /// J03Level.Host.
        /// </summary>
        public static PlayerHuman Build(string graph = "{\"nodes\":[],\"links\":[],\"start\":[]}")
        {
            J03Level.Host(graph: graph);
            Player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            // Every id in the host program's building list gets tier index 0. The single Frame
            // after the loop runs before the player is returned.
            foreach (string id in FieldHospitalHost.Program.LevelBuildings)
            {
                Player.Actors.FindBuildingRoom(id, true).SetUpgradeTier(0);
            }
            PlayerLoop.Frame();
            return Player;
        }

        public static ActorBuilding Building(string id)
        {
            return Player.Actors.FindBuilding(id);
        }

        // Gives a component the child objects its prefab holds: every empty serialized field of an engine type
        // (GameObject, Transform, text, image, renderer, ...) gets a child object, also inside serializable structs.
        // deep: also the game's own parts it holds (portraits, markers), each with its own children.
        public static T Wire<T>(T component, bool deep = false) where T : Component
        {
            // The start depth sets how far nesting goes: game parts are created only below depth
            // 2, and serializable structs are entered only below depth 3. An unwired call (deep
            // false) starts at 2, so it fills engine fields and one level of struct fields but
            // adds no game parts. A deep call starts at 0, so a part created at depth 1 can still
            // get parts of its own, and those stop at depth 2.
            WireFields(component, component.GetType(), component.transform, deep ? 0 : 2);
            return component;
        }

        private static void WireFields(object target, System.Type type, Transform parent, int depth)
        {
            // DeclaredOnly, together with the walk up BaseType, reads each class's own fields
            // once. The walk stops before MonoBehaviour, object and ValueType, so engine base
            // fields are left alone.
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly;
            for (; type != null && type != typeof(MonoBehaviour) && type != typeof(object) && type != typeof(System.ValueType); type = type.BaseType)
            {
                foreach (System.Reflection.FieldInfo field in type.GetFields(flags))
                {
                    // Only fields Unity would serialize are touched: public or marked
                    // [SerializeField], and without [NonSerialized]. Readonly fields are skipped
                    // as well.
                    if (!(field.IsPublic || field.IsDefined(typeof(SerializeField), false)) || field.IsNotSerialized || field.IsInitOnly)
                    {
                        continue;
                    }
                    object value = field.GetValue(target);
                    System.Type fieldType = field.FieldType;
                    // The second test catches a Unity object whose reference is set but which
                    // compares equal to null through Unity's overloaded equality, such as a
                    // destroyed one.
                    bool empty = value == null || (value is Object unityObject && unityObject == null);
                    // Null arrays and lists become empty ones of the field's element type.
                    // Collections that are already set are left as they are, because neither later
                    // branch takes an array or a System list.
                    if (fieldType.IsArray && value == null)
                    {
                        field.SetValue(target, System.Array.CreateInstance(fieldType.GetElementType(), 0));
                    }
                    else if (fieldType.IsGenericType && fieldType.GetGenericTypeDefinition() == typeof(List<>) && value == null)
                    {
                        field.SetValue(target, System.Activator.CreateInstance(fieldType));
                    }
                    else if (typeof(Object).IsAssignableFrom(fieldType))
                    {
                        // A reference that is already set, for example by PlayerLoop.SetField
                        // before Wire runs, is kept. This is why callers set the fields they need
                        // by hand first.
                        if (!empty)
                        {
                            continue;
                        }
                        string ns = fieldType.Namespace ?? "";
                        // Materials get a new material with no shader instead of a child object.
                        if (fieldType == typeof(Material))
                        {
                            field.SetValue(target, new Material((Shader)null));
                            continue;
                        }
                        // A concrete behaviour from the game's own namespaces becomes a child part
                        // with a RectTransform and a MeshRenderer. A selectable one gets
                        // BoxCollider and Selection before its own component is added. The part is
                        // then wired one level deeper under its own transform.
                        if ((ns.StartsWith("FieldHospital") || ns == "Base") && typeof(MonoBehaviour).IsAssignableFrom(fieldType) && !fieldType.IsAbstract && depth < 2)
                        {
                            GameObject part = new GameObject(field.Name, typeof(RectTransform));
                            part.transform.SetParent(parent);
                            part.AddComponent<MeshRenderer>().material = new Material((Shader)null);
                            if (typeof(ISelectable).IsAssignableFrom(fieldType))
                            {
                                part.AddComponent<BoxCollider>();
                                part.AddComponent<Selection>();
                            }
                            Component added = part.AddComponent(fieldType);
                            WireFields(added, fieldType, part.transform, depth + 1);
                            field.SetValue(target, added);
                            continue;
                        }
                        // Anything that is neither a GameObject nor from the UnityEngine or TMPro
                        // namespaces stays empty. That includes abstract game behaviours and game
                        // behaviours reached at depth 2 or more.
                        if (fieldType != typeof(GameObject) && !ns.StartsWith("UnityEngine") && !ns.StartsWith("TMPro"))
                        {
                            continue;
                        }
                        GameObject child = new GameObject(field.Name, typeof(RectTransform));
                        child.transform.SetParent(parent);
                        // The abstract TMP_Text and Renderer types get the concrete
                        // TextMeshProUGUI and MeshRenderer. Transform and its subtypes take the
                        // child's RectTransform. An abstract component type, or a non-component
                        // asset such as a sprite, leaves the field empty while the child object
                        // stays.
                        if (fieldType == typeof(GameObject))
                        {
                            field.SetValue(target, child);
                        }
                        else if (fieldType == typeof(TMPro.TMP_Text))
                        {
                            field.SetValue(target, child.AddComponent<TMPro.TextMeshProUGUI>());
                        }
                        else if (fieldType == typeof(Renderer))
                        {
                            field.SetValue(target, child.AddComponent<MeshRenderer>());
                        }
                        else if (typeof(Transform).IsAssignableFrom(fieldType))
                        {
                            field.SetValue(target, child.transform);
                        }
                        else if (typeof(Component).IsAssignableFrom(fieldType) && !fieldType.IsAbstract)
                        {
                            field.SetValue(target, child.AddComponent(fieldType));
                        }
                        // The field is read back here, so the material goes onto both the
                        // MeshRenderer added for Renderer and any concrete renderer type that
                        // AddComponent added.
                        if (field.GetValue(target) is Renderer renderer)
                        {
                            renderer.material = new Material((Shader)null);
                        }
                    }
                    else if (depth < 3 && fieldType.IsSerializable && !fieldType.IsPrimitive && !fieldType.IsEnum && fieldType != typeof(string)
                        && (fieldType.Namespace ?? "").StartsWith("FieldHospital") && !fieldType.IsArray)
                    {
                        // Plain serializable classes and structs from the FieldHospital namespaces
                        // are filled in place. A null class with no parameterless constructor is
                        // skipped, while a struct can always be created.
                        if (value == null)
                        {
                            if (fieldType.GetConstructor(System.Type.EmptyTypes) == null && !fieldType.IsValueType)
                            {
                                continue;
                            }
                            value = System.Activator.CreateInstance(fieldType);
                        }
                        WireFields(value, fieldType, parent, depth + 1);
                        // The write-back matters for structs: GetValue handed over a boxed copy,
                        // so the filled fields reach the target only through this SetValue. Engine
                        // children of these fields go under the same parent as the owning
                        // component.
                        field.SetValue(target, value);
                    }
                }
            }
        }

        // The context of a key press as the input system hands it to HUDView.TryInvokeInput.
        public static UnityEngine.InputSystem.InputAction.CallbackContext Performed()
        {
            // The default context is boxed first, so the reflective write of _phase changes the
            // same copy that is unboxed and returned. Writing into an unboxed struct local would
            // only change a throwaway box.
            object context = default(UnityEngine.InputSystem.InputAction.CallbackContext);
            PlayerLoop.SetField(context, "_phase", UnityEngine.InputSystem.InputActionPhase.Performed);
            return (UnityEngine.InputSystem.InputAction.CallbackContext)context;
        }

        /// <summary>
        /// Returns the actor's state ids joined by commas, or an empty string when it has none. The
        /// tests only print it.
        /// </summary>
        public static string States(Actor actor)
        {
            List<string> ids = new List<string>();
            actor.GetStateIDs(ids);
            return string.Join(",", ids);
        }

        public static ActorHuman Wounded(string injury)
        {
            // A wounded is an actor of the stored Player made from the soldier preset, with the
            // given injury id, such as physical_1, added as a state.
            ActorHuman wounded = Player.Actors.CreateActor("soldier", null, null, Face(), "");
            wounded.AddState(injury);
            return wounded;
        }

        public static ActorHuman Staff(string job)
        {
            // The job string is the preset id, such as doctor, nurse or doctor_spec_physical.
            return Player.Actors.CreateActor(job, null, null, Face(), "");
        }

        // The portrait an actor preset gives (the presets are project assets the level does not load here).
        public static Sprite Face()
        {
            // A blank 4 by 4 texture cut into a full-size sprite, with its pivot at the lower-left
            // corner.
            Texture2D texture = new Texture2D(4, 4);
            return Sprite.Create(texture, new Rect(0, 0, 4, 4), Vector2.zero);
        }

        // A doctor operates a patient lying on the ward's bed, as WorkerActorsManager.CarryWoundedToOperation orders it.
        public static AIBehaviourOperate Operate(ActorBuilding hospital, ActorHuman doctor, ActorHuman patient)
        {
            // The doctor is moved to a fixed point before the order. The patient then takes the
            // ward's empty Special slot, and the order names the doctor as its sole worker, the
            // patient as its target and the hospital as its place. The as-cast yields null if the
            // created behaviour is of another type.
            doctor.transform.position = new Vector3(0f, 0f, 12f);
            hospital.Holder.ActorEnter(patient, hospital.Holder.FindEmptySlot(patient, SlotType.Special));
            return Player.Orders.CreateBehaviour(BehaviourType.Operate, new List<Actor> { doctor }, patient, hospital) as AIBehaviourOperate;
        }

        public static void RunUntil(System.Func<bool> done, float maxSeconds = 120f)
        {
            // done is checked before each half-second step, so a condition that is already true
            // runs nothing. The default 120 seconds allow at most 240 steps. On timeout the loop
            // ends quietly, and the caller's asserts then fail.
            for (float t = 0f; t < maxSeconds && !done(); t += 0.5f)
            {
                PlayerLoop.RunSeconds(0.5f);
            }
        }

        private static T Selectable<T>(string name, Transform parent) where T : Component
        {
            // The collider and Selection are added before the component T, so both exist when it
            // is created. T is then wired deep.
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent);
            go.AddComponent<BoxCollider>();
            go.AddComponent<Selection>();
            return Wire(go.AddComponent<T>(), true);
        }

        // The table of the admission tent's interior, as the scene holds it.
        public static AdmissionTableManager AdmissionTable()
        {
            // The card prefab is built inactive and registered under the same pool key that
            // patientCardPool is later set to. The drag component sits on the root and the card
            // face on a child.
            GameObject card = new GameObject("ADM_PatientCard");
            card.SetActive(false);
            card.AddComponent<BoxCollider>();
            card.AddComponent<Selection>();
            card.AddComponent<Rigidbody>();
            Wire(card.AddComponent<AdmissionPatientCardDrag>(), true);
            GameObject cardFace = new GameObject("Card");
            cardFace.transform.SetParent(card.transform);
            Wire(cardFace.AddComponent<AdmissionPatientCard>(), true);
            ObjectPool.RegisterPrefab("ADM_PatientCard", card);

            GameObject go = new GameObject("AdmissionTable");
            // The table object stays inactive while its boxes and fields are set. It is activated
            // only at the end, followed by one frame.
            go.SetActive(false);
            AdmissionTableManager table = go.AddComponent<AdmissionTableManager>();
            AdmissionPatientCardBox denied = Selectable<AdmissionPatientCardBox>("Denied", go.transform);
            PlayerLoop.SetField(denied, "type", AdmissionPatientCardBox.CardBoxType.Denied);
            AdmissionPatientCardBox pending = Selectable<AdmissionPatientCardBox>("Pending", go.transform);
            PlayerLoop.SetField(pending, "type", AdmissionPatientCardBox.CardBoxType.Pending);
            // The single doctor row is typed DoctorBox and shared by the lineup's doctorRows and
            // the table's doctorLines.
            DoctorRow row = Selectable<DoctorRow>("DoctorRow", go.transform);
            PlayerLoop.SetField(row, "type", AdmissionPatientCardBox.CardBoxType.DoctorBox);
            LineupBoard lineup = Selectable<LineupBoard>("Lineup", go.transform);
            PlayerLoop.SetField(lineup, "doctorRows", new[] { row });
            List<AdmissionWardsSelection> wards = new List<AdmissionWardsSelection>();
            foreach (string ward in new[] { "physical", "psychological", "chemical" })
            {
                // Each ward selection is named after its ward id and has that id written into its
                // ward field.
                AdmissionWardsSelection selection = Selectable<AdmissionWardsSelection>(ward, go.transform);
                PlayerLoop.SetField(selection, "ward", ward);
                wards.Add(selection);
            }
            GameObject inspect = new GameObject("Inspect");
            inspect.transform.SetParent(go.transform);
            PlayerLoop.SetField(table, "patientCardPool", "ADM_PatientCard");
            PlayerLoop.SetField(table, "deniedBox", denied);
            PlayerLoop.SetField(table, "pendingBox", pending);
            PlayerLoop.SetField(table, "lineup", lineup);
            PlayerLoop.SetField(table, "doctorLines", new[] { row });
            PlayerLoop.SetField(table, "wards", wards.ToArray());
            // The resource display sits on its own root object, outside the table's hierarchy.
            PlayerLoop.SetField(table, "resourceDisplay", Wire(new GameObject("Resources").AddComponent<AdmissionResourceDisplay>(), true));
            PlayerLoop.SetField(table, "inspect", Wire(inspect.AddComponent<PatientInspectAdmission>(), true));
            go.SetActive(true);
            PlayerLoop.Frame();
            return table;
        }

    }
}
