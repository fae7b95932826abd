using System;
using Base;
using FieldHospital;
using FieldHospitalHost;
using FSM;
using UnityEngine;
using UnityEngine.StandIn;

namespace FieldHospital.Tests
{
    // Shared setup for J21-J25: the human player as GameManager.InitializeLevel creates it, and buildings
    // built as a level scene holds them (ActorBuilding + ActorHolder + Selection, a child BuildingRoom with its fields and camera focus).
    public sealed class J21to25Level : IDisposable
    {
        public PlayerHuman Human { get; private set; }

        public J21to25Level()
        {
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
            TempData.Clear();
            Scene<Camera>("Main Camera").gameObject.tag = "MainCamera";
            // The game's ActorGenerator asset: a preset per staff nationality, each with a face.
            Program.RegisterActorGenerator();
            Scene<DraftPointQuestsManager>("DraftPointQuestsManager");
            GameObject go = new GameObject("Player");
            Human = go.AddComponent<PlayerHuman>();
            Human.Initialize("Player", 0, Color.white);
            PlayersManager.AddPlayer(Human);
            Human.InitializeControllers();
            // GameManager.InitializeLevel also creates the enemy (1) and the dummy player (2), who owns props such as the station's porters.
            PlayerEnemy enemy = new GameObject("Enemy").AddComponent<PlayerEnemy>();
            enemy.Initialize("Enemy", 1, Color.red);
            PlayersManager.AddPlayer(enemy);
            PlayerDummy dummy = new GameObject("Dummy").AddComponent<PlayerDummy>();
            dummy.Initialize("Dummy", 2, Color.gray);
            PlayersManager.AddPlayer(dummy);
        }

        // Every level holds a pharmacy and an engineering depot, which the workers' manager looks up each tick.
        public void StandardBuildings()
        {
            Building("engineering_depot");
            Building("pharmacy", BehaviourType.ProductionBuilding, false, null, SlotType.Worker, SlotType.Worker);
            Building("staff_lodging", BehaviourType.RestingPlaceLoop);
        }

        // A building of the scene: inactive while its fields are set, then activated so Awake sees them.
        public ActorBuilding Building(string buildingID, BehaviourType loop = BehaviourType.Null, bool requiresConstruction = false, Type sideData = null, params SlotType[] slots)
        {
            GameObject go = new GameObject(buildingID);
            go.SetActive(false);
            go.AddComponent<ActorHolder>();
            go.AddComponent<Selection>();
            if (sideData != null)
            {
                go.AddComponent(sideData);
            }
            ActorBuilding building = go.AddComponent<ActorBuilding>();
            ActorBuilding.BuildingBehaviour behaviour = new ActorBuilding.BuildingBehaviour();
            if (loop != BehaviourType.Null)
            {
                behaviour.type = ActorBuilding.BuildingBehaviour.Type.OwnBehaviour;
                behaviour.behaviourParam = loop;
            }
            PlayerLoop.SetField(building, "behaviour", behaviour);
            PlayerLoop.SetField(building, "autoOwner", 1);
            GameObject roomGo = new GameObject(buildingID + "_room");
            roomGo.transform.SetParent(go.transform);
            BuildingRoom room = roomGo.AddComponent<BuildingRoom>();
            PlayerLoop.SetField(room, "buildingID", buildingID);
            PlayerLoop.SetField(room, "requiresConstruction", requiresConstruction);
            HolderSlot[] holderSlots = new HolderSlot[slots.Length];
            for (int i = 0; i < slots.Length; i++)
            {
                GameObject slotGo = new GameObject(buildingID + "_slot" + i);
                slotGo.transform.SetParent(roomGo.transform);
                holderSlots[i] = slotGo.AddComponent<HolderSlot>();
                PlayerLoop.SetField(holderSlots[i], "type", slots[i]);
            }
            PlayerLoop.SetField(room, "slots", holderSlots);
            GameObject focus = new GameObject(buildingID + "_focus");
            focus.transform.SetParent(roomGo.transform);
            PlayerLoop.SetField(room, "cameraFociOther", new System.Collections.Generic.List<CutsceneCamera> { focus.AddComponent<CutsceneCamera>() });
            // The building's door, a little way off its centre, where actors enter.
            GameObject doorGo = new GameObject(buildingID + "_door");
            doorGo.transform.SetParent(roomGo.transform);
            doorGo.transform.position = new Vector3(3f, 0f, 0f);
            HolderDoor door = doorGo.AddComponent<HolderDoor>();
            PlayerLoop.SetField(door, "entryPoint", doorGo.transform);
            PlayerLoop.SetField(door, "areaSize", new Vector2(2f, 2f));
            PlayerLoop.SetField(building, "mainRoom", room);
            // GameManager.InitializeLevel: enable the building, then InitializeAutoOwner.
            go.SetActive(true);
            building.InitializeAutoOwner();
            PlayerLoop.Frame();
            if (room.UpgradeTier < 0 && !requiresConstruction)
            {
                // built as a chapter's graph builds it (SetBuildingUpgradeNode): its first tier's construction is set
                room.FinishConstruction(System.Linq.Enumerable.First(GameData.Upgrades.Keys, k => GameData.Upgrades[k].related_buildings == buildingID && BuildingRoom.IsTierUpgrade(k, out int tier) && tier == 0), true);
            }
            return building;
        }

        // An actor of the level, from its job's prefab pool as PlayerActorsContainer.CreateRandomActor takes it.
        public ActorHuman Actor(string job, ActorHuman partner = null)
        {
            Prefabs(job);
            return Human.Actors.CreateRandomActor(job, false, "", partner);
        }

        // The actor prefabs of a job's pools, as the scene's pool settings register them.
        public static void Prefabs(string job)
        {
            foreach (string prefabName in GameData.Units[job].prefab_name_cell)
            {
                GameObject prefab = new GameObject(prefabName);
                prefab.SetActive(false);
                prefab.AddComponent<UnityEngine.AI.NavMeshAgent>();
                GameObject model = new GameObject("Model");
                model.transform.SetParent(prefab.transform);
                model.AddComponent<Animator>();
                prefab.AddComponent<ActorHuman>();
                if (job.StartsWith("medic"))
                {
                    prefab.AddComponent<ActorSideDataMedicTeam>();
                }
                else
                {
                    prefab.AddComponent<ActorSideDataWorker>();
                }
                ObjectPool.RegisterPrefab(prefabName, prefab);
            }
        }

        // The level's clock: its light, clouds and reflection probe as the scene holds them.
        public DayTimeController Clock()
        {
            DayTimeController clock = View<DayTimeController>("DayTimeController", null, c =>
            {
                PlayerLoop.SetField(c, "sceneLight", c.gameObject.AddComponent<Light>());
                c.gameObject.AddComponent<UnityEngine.Rendering.HighDefinition.HDAdditionalLightData>();
                foreach (string weather in new[] { "rainRenderer", "snowRenderer" })
                {
                    GameObject renderer = new GameObject(weather);
                    renderer.SetActive(false);
                    renderer.transform.SetParent(c.transform);
                    renderer.AddComponent<MeshFilter>();
                    ProceduralRainRenderer rain = renderer.AddComponent<ProceduralRainRenderer>();
                    rain.mr = renderer.AddComponent<MeshRenderer>();
                    PlayerLoop.SetField(c, weather, rain);
                    renderer.SetActive(true);
                }
                foreach (string curve in new[] { "fogFmodValue", "rainFmodValue", "snowFmodValue" })
                {
                    PlayerLoop.SetField(c, curve, AnimationCurve.Constant(0f, 1f, 0f));
                }
            });
            return clock;
        }

        // A view as its prefab holds it: every serialized GameObject/Component field left empty gets a child object
        // carrying that component (texts, buttons, markers), set before the view wakes.
        public static T View<T>(string name, Transform parent = null, Action<T> fields = null) where T : Component
        {
            GameObject go = new GameObject(name);
            go.SetActive(false);
            go.transform.SetParent(parent);
            T view = go.AddComponent<T>();
            fields?.Invoke(view);
            for (Type type = typeof(T); type != null && type != typeof(HUDView) && type != typeof(HUDControllableElement) && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (System.Reflection.FieldInfo field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.DeclaredOnly))
                {
                    if (!Attribute.IsDefined(field, typeof(SerializeField)) && !field.IsPublic || field.GetValue(view) != null)
                    {
                        continue;
                    }
                    GameObject child = null;
                    Type component = field.FieldType == typeof(TMPro.TMP_Text) ? typeof(TMPro.TextMeshProUGUI) : field.FieldType;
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
                            child.AddComponent<TMPro.TextMeshProUGUI>();
                        }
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
                data.values.Add(new NodeValue { key = key, value = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) });
            }
            return (T)Activator.CreateInstance(typeof(T), data);
        }

        // A scene object with no serialized fields to set.
        public static T Scene<T>(string name) where T : Component
        {
            return new GameObject(name).AddComponent<T>();
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
            PlayersManager.FlushPlayers();
            TempData.Clear();
        }
    }
}
