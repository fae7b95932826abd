using System;
using Base;
using FieldHospital;
using FieldHospitalHost;
using FSM;
using UnityEngine;
using UnityEngine.StandIn;

namespace FieldHospital.Tests
{
    // Shared setup for J21-J25: the host's level with a graph that spawns nobody, its buildings built as a chapter's
    // graph builds them (SetBuildingUpgradeNode: their first tier's construction is set), but those it leaves unbuilt.
    public sealed class J21to25Level : IDisposable
    {
        public PlayerHuman Human { get; private set; }

        /// <summary>
        /// Building IDs listed in unbuilt are skipped by exact match. With none given, every level
        /// building is built.
        /// </summary>
        public J21to25Level(params string[] unbuilt)
        {
            // TempData is cleared before hosting so counters such as sum_deaths start from zero in
            // each test.
            TempData.Clear();
            // The graph is empty, with no nodes, links or start nodes, so the chapter spawns
            // nobody.
            J03Level.Host(graph: "{\"nodes\":[],\"links\":[],\"start\":[]}");
            Human = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
            foreach (string id in Program.LevelBuildings)
            {
                if (Array.IndexOf(unbuilt, id) >= 0)
                {
                    continue;
                }
                BuildingRoom room = Human.Actors.FindBuildingRoom(id, true);
                // This finds the tier-0 upgrade whose related_buildings names this building. It is
                // null when there is none, and the first in key order when there are several.
                string first = System.Linq.Enumerable.FirstOrDefault(GameData.Upgrades.Keys, k => GameData.Upgrades[k].related_buildings == id && BuildingRoom.IsTierUpgrade(k, out int tier) && tier == 0);
                if (first != null)
                {
                    room.FinishConstruction(first, true);
                }
                else
                {
                    // A building without a tier-0 upgrade only has its tier set.
                    room.SetUpgradeTier(0);
                }
            }
            PlayerLoop.Frame();
        }

        // A building of the level.
        public ActorBuilding Building(string buildingID)
        {
            return Human.Actors.FindBuilding(buildingID);
        }

        // An actor of the level, from its job's prefab pool as PlayerActorsContainer.CreateRandomActor takes it.
        public ActorHuman Actor(string job, ActorHuman partner = null)
        {
            return Human.Actors.CreateRandomActor(job, false, "", partner);
        }

        // A view as its prefab holds it: every serialized GameObject/Component field left empty gets a child object
        // carrying that component (texts, buttons, markers), set before the view wakes.
        public static T View<T>(string name, Transform parent = null, Action<T> fields = null) where T : Component
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.transform.SetParent(parent);
            T view = go.AddComponent<T>();
            // The caller's fields are set first. The fill below skips fields that are already
            // non-null, so the caller's values are kept.
            fields?.Invoke(view);
            // The loop walks T and its bases up to, but not into, HUDView, HUDControllableElement
            // or MonoBehaviour. DeclaredOnly makes each field come up once.
            for (Type type = typeof(T); type != null && type != typeof(HUDView) && type != typeof(HUDControllableElement) && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (System.Reflection.FieldInfo field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    // This skips private fields without SerializeField, and fields that are
                    // already set; && binds before ||.
                    if (!Attribute.IsDefined(field, typeof(SerializeField)) && !field.IsPublic || field.GetValue(view) != null)
                    {
                        continue;
                    }
                    GameObject child = null;
                    // TMP_Text is abstract, so a field of that type gets a TextMeshProUGUI.
                    Type component = field.FieldType == typeof(TMPro.TMP_Text) ? typeof(TMPro.TextMeshProUGUI) : field.FieldType;
                    // Fields of an abstract type or a non-Component type get no child and keep
                    // their default.
                    if (field.FieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(component) && !component.IsAbstract)
                    {
                        child = new GameObject(field.Name);
                        child.transform.SetParent(go.transform);
                    }
                    if (field.FieldType == typeof(GameObject))
                    {
                        field.SetValue(view, child);
                    }
                    else if (child != null)
                    {
                        if (component == typeof(TextFormattable))
                        {
                            // A TextFormattable child gets a TextMeshProUGUI before the
                            // TextFormattable itself is added.
                            child.AddComponent<TMPro.TextMeshProUGUI>();
                        }
                        // A Transform field takes the child's own transform. A component already
                        // on the child is reused rather than added twice.
                        field.SetValue(view, component == typeof(Transform) ? child.transform : child.GetComponent(component) ?? child.AddComponent(component));
                    }
                }
            }
            go.SetActive(true);
            return view;
        }

        // An FSM node as a level graph authors it: its class and its input values.
        public static T Node<T>(params (string key, object value)[] values) where T : Node
        {
            NodeData data = new NodeData { type = typeof(T).Name, name = typeof(T).Name };
            foreach ((string key, object value) in values)
            {
                // Invariant culture keeps values locale-independent: 0.5 stays "0.5" and true
                // becomes "True".
                data.values.Add(new NodeValue { key = key, value = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) });
            }
            // T needs a constructor taking NodeData, or Activator throws.
            return (T)Activator.CreateInstance(typeof(T), data);
        }

        public void Dispose()
        {
            // This resets the loop, the players and TempData so the next test's level starts
            // clean.
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
            TempData.Clear();
        }
    }
}
