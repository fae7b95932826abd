using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Base;
using UnityEngine;
using UnityEngine.Rendering;

namespace Melravex.Vegetation
{
    public class VegetationSystem : MonoBehaviour
    {
        public static VegetationSystem Instance { get; private set; }
        private static string _objectToHideCircle = "circle";
        private static string _objectToHideSquare = "square";

        private Dictionary<List<Vector3>, string> objectsToHidePending = new Dictionary<List<Vector3>, string>();
        private Dictionary<List<Vector3>, string> objectsToHide = new Dictionary<List<Vector3>, string>();
        private bool hideObjects = false;

        public static void AssignCamera(Camera cam)
        {
            Instance?.SetRenderCamera(cam);
        }

        private Camera RenderCamera;
        private bool _hasCamera;

        public static Camera GetCurrentCamera()
        {
            if (Instance == null) return null;

            return Instance.RenderCamera;
        }

        public static Camera CurrentCamera
        {
            get
            {
                if (Instance == null) return null;

                return Instance.RenderCamera;
            }
        }
        

        [Header("Source")]
        public VegetationData Data;
        public Terrain[] Terrains;

        public float CrossfadeTime = 0.5f;

        [Header("Editor")]
        public bool UpdateEveryFrame;

        [Header("Collision")]
        public float ColliderDistance;

        private CullingGroup ColliderCulling;
        
        public GameObject[] BakedColliders;

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            Bake();
        }

        private void OnEnable()
        {
            if (Instance == null)
            {
                Instance = this;
            }
            
            OnEnable_Colliders();
            if (RenderTypes.Count > 0)
            {
                foreach (var item in RenderTypes)
                {
                    for (int i = 0; i < item.Value.LodsCount; i++)
                    {
                        item.Value.LodLevels[i].Clear();
                        item.Value.LodLevels[i].RefreshCounts();
                    }
                    item.Value.RemoveCrossfades.Clear();
                    item.Value.BakeInstances();
                    if (CurrentCamera != null) item.Value.AssignCamera(CurrentCamera);
                }
                StartThread();
            }
            RTSCamera.RegisterMainCameraAssigned(AssignCamera);
        }

        private void OnDisable()
        {
            if (Instance == this)
            {
                Instance = null;
            }
            
            foreach (var item in RenderTypes)
            {
                item.Value.Clear();
            }

            StopThread();
            OnDisable_Colliders();
            RTSCamera.UnregisterMainCameraAssigned(AssignCamera);
        }

        private void Update()
        {
            if (!hideObjects && objectsToHidePending.Count > 0)
            {
                HideObjects();
            }
        }

        private Dictionary<GameObject, RenderType> RenderTypes = new Dictionary<GameObject, RenderType>();

        private void Bake()
        {
            RenderType type = null;
            //Place Terrain trees
            for (int ti = 0; ti < Terrains.Length; ti++)
            {
                Vector3 Pos = Terrains[ti].GetPosition();
                Vector3 size = Terrains[ti].terrainData.size;

                TreeInstance[] Tree = Terrains[ti].terrainData.treeInstances;
                TreePrototype[] Prototype = Terrains[ti].terrainData.treePrototypes;
                for (int i = 0; i < Tree.Length; i++)
                {
                    GameObject prefab = Prototype[Tree[i].prototypeIndex].prefab;
                    if (prefab == null)
                    {
                        Debug.LogWarning("Tree definition in terrain " + Terrains[ti].name + " is empty! ", Terrains[ti]);
                        continue;
                    }

                    if (!RenderTypes.ContainsKey(prefab))
                    {
                        VegetationInstance prefabVeg = prefab.GetComponent<VegetationInstance>();
                        if (prefabVeg == null)
                        {
                            Debug.LogError("Prefab " + prefab.name + " does not contain component VegetationInstance!", prefab);
                            continue;
                        }
                        type = new RenderType { veg = prefabVeg };
                        type.Init();
                        RenderTypes.Add(prefab, type);
                    }
                    else type = RenderTypes[prefab];

                    type.Add(new RenderInstance(Tree[i], Pos, size, type.BountsSize, type.CenterPoint));
                }

                Terrains[ti].drawTreesAndFoliage = false;
            }

            //Place Data instances
            if (Data) for (int i = 0; i < Data.DataTypes.Length; i++)
                {
                    if (Data.DataTypes[i].InstancesCount > 0)
                    {
                        var prefab = Data.DataTypes[i].Prefab;
                        
                        if (prefab == null)
                        {
                            Debug.LogWarning("Prefab with ID " + i + " is empty in Vegetation Data!", Data);
                            continue;
                        }
                        if (!RenderTypes.ContainsKey(prefab))
                        {
                            VegetationInstance prefabVeg = prefab.GetComponent<VegetationInstance>();
                            if (prefabVeg == null)
                            {
                                Debug.LogError("Prefab " + prefab.name + " does not contain component VegetationInstance!", prefab);
                                continue;
                            }
                            type = new RenderType { veg = prefabVeg };
                            type.Init();
                            RenderTypes.Add(prefab, type);
                        }
                        else type = RenderTypes[prefab];
                        for (int x = 0; x < Data.DataTypes[i].InstancesCount; x++)
                        {
                            type.Add(new RenderInstance(Data.DataTypes[i].Instances[x].LocalToWorldMatrix, type.BountsSize, type.CenterPoint));
                        }
                    }
                }

            //Assign renders to cameras
            foreach (var item in RenderTypes)
            {
                item.Value.BakeInstances();
                if (CurrentCamera != null) item.Value.AssignCamera(CurrentCamera);
            }

            StartThread();
        }

        public float BoundsScale = 1f;

        public void HideObjects()
        {
            if (!hideObjects)
            {
                foreach (var item in objectsToHidePending)
                {
                    objectsToHide.Add(item.Key, item.Value);
                }

                objectsToHidePending.Clear();
                hideObjects = true;
            }

        }

        public void HideObjects(Vector3 position, float range)
        {
            List<Vector3> vectorList = new List<Vector3>();

            vectorList.Add(new Vector3(position.x, range * range, position.z));
            objectsToHidePending.Add(vectorList, _objectToHideCircle);
            HideObjects();
        }

        public void HideObjects(Collider collider)
        {
            if (collider is BoxCollider)
            {
                Vector3 forwardOffset = (collider as BoxCollider).size * 0.5f;
                Vector3 center = collider.transform.position;

                List<Vector3> vectorList = new List<Vector3>();
                vectorList.Add(new Vector3(center.x - forwardOffset.x, center.y, center.z - forwardOffset.z));
                vectorList.Add(new Vector3(center.x - forwardOffset.x, center.y, center.z + forwardOffset.z));
                vectorList.Add(new Vector3(center.x + forwardOffset.x, center.y, center.z - forwardOffset.z));
                vectorList.Add(new Vector3(center.x + forwardOffset.x, center.y, center.z + forwardOffset.z));

                objectsToHidePending.Add(vectorList, _objectToHideSquare);
            }
            else if (collider is SphereCollider)
            {
                Vector3 center = collider.transform.position;
                float radius = (collider as SphereCollider).radius;

                List<Vector3> vectorList = new List<Vector3>();

                vectorList.Add(new Vector3(center.x, radius * radius, center.z));
                objectsToHidePending.Add(vectorList, _objectToHideCircle);
            }

            HideObjects();
        }

        public void ClearColliders()
        {
            if (BakedColliders != null)
                for (int i = 0; i < BakedColliders.Length; i++)
                    DestroyImmediate(BakedColliders[i]);
        }

        public void BakeCollidersRuntime()
        {
            ClearColliders();
            
            HashSet<GameObject> objects = new HashSet<GameObject>();
            foreach (var item in RenderTypes)
            {
                RenderType type = item.Value;
                if (type.veg.hasCollider || type.veg.hasNavMeshObstacle)
                {
                    GameObject prefab = type.veg.GetCollisionPrefab();
                    Matrix4x4 collisionMatrix = type.veg.GetCollisionMatrix();

                    if (prefab == null)
                    {
                        Debug.LogWarning("Collision prefab is null! " + type.vegName);
                        continue;
                    }
                    Debug.Log(type.vegName);

                    for (int x = 0; x < type.RenderPatches.Length; x++)
                    {
                        if (type.RenderPatches[x] == null) break;
                        for (int i = 0; i < type.RenderPatches[x].Count; i++)
                        {
                            GameObject col = Instantiate(prefab, transform);
                            Matrix4x4 m = type.RenderPatches[x].InstancesArray[i].LocalToWorldMatrix * collisionMatrix;
                            col.transform.position = m.GetColumn(3);
                            col.transform.rotation = m.rotation;
                            col.transform.localScale = m.lossyScale;
                            objects.Add(col);
                        }
                    }
                    Debug.Log("Destroy prefab", prefab);
                    if (Application.isPlaying)
                    {
                        Destroy(prefab);
                    }
                    else
                    {
                        DestroyImmediate(prefab);
                    }
                }
            }
            BakedColliders = new GameObject[objects.Count];
            objects.CopyTo(BakedColliders);
            objects = null;
        }

        #region Colliders
        private void OnEnable_Colliders()
        {
            ColliderCulling = new CullingGroup();
        }

        private void OnDisable_Colliders()
        {
            ColliderCulling.Dispose();
        }


        #endregion

        private static byte CrossfadeDeltaTime = 0;
        const sbyte EmptyByte = 127;

        public bool debug_Data;
        public int debug_Data_Index;

        static readonly Color[] allColors = new Color[] { Color.white, Color.red, Color.yellow, Color.green, Color.cyan, Color.blue, Color.magenta, Color.black };
        private static void EvaluateCrossfade(float deltaTime)
        {
            float f = deltaTime;
            if (Instance.CrossfadeTime > 0) f /= Instance.CrossfadeTime;
            f = Mathf.Clamp(f, 0.008f, 4);

            CrossfadeDeltaTime = (byte)(f * 256);
            if (CrossfadeDeltaTime < 1) CrossfadeDeltaTime = 1;
        }

        public static int _InstancedLodCrossfade = Shader.PropertyToID("_InstancedLodCrossfade");

        static int m = 0;

        private const int MaxPatchesCount = 32;
        private const int MaxMemoryAllocation = 4096;
        private const int MaxDrawcallSets = 16;
        private const int MaxInstancesAllocation = 1023;
        public class RenderType
        {
            public bool CrossFade;
            public string vegName;
            public VegetationInstance veg;
            public Vector3 CenterPoint;
            public float BountsSize { get; private set; } = 0.01f;
            public float DistanceSettingsMultiplier = 0;
            public Lod[] LodLevels;

            int Count;
            HashSet<RenderInstance> Instances;

            public HashSet<RenderInstance> RemoveCrossfades = new HashSet<RenderInstance>();



            public void ExecuteClearCrossfade()
            {
                if (CrossFade && RemoveCrossfades.Count > 0)
                {
                    bool[] Refresh = new bool[LodsCount];

                    foreach (var current in RemoveCrossfades)
                    {
                        if (current != null)
                        {
                            current.CrossfadeValue = 0;
                            for (int i = 0; i < LodsCount; i++)
                            {
                                if (i == current.LodID)
                                {
                                    if (LodLevels[i].Add(current))
                                        Refresh[i] = true;
                                    continue;
                                }
                                if (LodLevels[i].Remove(current))
                                    Refresh[i] = true;
                            }
                        }
                    }
                    RemoveCrossfades.Clear();

                    for (int i = 0; i < LodsCount; i++)
                    {
                        if (Refresh[i])
                        {
                            LodLevels[i].RefreshCounts();
                        }
                    }
                }
            }

            #region Render Patch
            private int PatchCount;
            public int LodsCount { get; private set; }
            public RenderPatch[] RenderPatches { get; private set; }

            ConcurrentQueue<CrossfadeEvent> CullingEvents = new ConcurrentQueue<CrossfadeEvent>();

            public struct CrossfadeEvent
            {
                public RenderPatch patch;
                public int index;
                public sbyte currentDistance;
                public sbyte previousDistance;
                public bool hasBecomeVisible, hasBecomeInvisible, isVisible;

                public CrossfadeEvent(CullingGroupEvent evt, RenderPatch patch)
                {
                    this.patch = patch;
                    index = evt.index;
                    currentDistance = (sbyte)evt.currentDistance;
                    previousDistance = (sbyte)evt.previousDistance;
                    hasBecomeInvisible = evt.hasBecomeInvisible;
                    hasBecomeVisible = evt.hasBecomeVisible;
                    isVisible = evt.isVisible;
                }
                public CrossfadeEvent(RenderPatch patch, int index)
                {
                    this.patch = patch;
                    this.index = index;
                    currentDistance = previousDistance = 0;
                    hasBecomeInvisible = hasBecomeVisible = false;
                    isVisible = true;
                }
            }

            public void AddEvent(CullingGroupEvent evt, RenderPatch patch)
            {
                CullingEvents.Enqueue(new CrossfadeEvent(evt, patch));
            }

            public void ExecuteHiding(Dictionary<List<Vector3>, string> positions)
            {
                for (int x = 0; x < PatchCount; x++)
                    for (int i = 0; i < RenderPatches[x].Count; i++)
                    {
                        Vector3 worldPos = RenderPatches[x].InstancesArray[i].WorldPos;
                        bool hasToHide = false;

                        foreach (var item in positions)
                        {
                            if (item.Value == _objectToHideCircle)
                            {
                                float deltaX = item.Key[0].x - worldPos.x;
                                float deltaZ = item.Key[0].z - worldPos.z;

                                if ((deltaX * deltaX) + (deltaZ * deltaZ) < item.Key[0].y)
                                {
                                    hasToHide = true;
                                    break;
                                }
                            }
                            else if (item.Value == _objectToHideSquare)
                            {
                                List<Vector3> points01 = new List<Vector3>();
                                points01.Add(item.Key[0]);
                                points01.Add(item.Key[1]);
                                points01.Add(item.Key[2]);

                                List<Vector3> points02 = new List<Vector3>();
                                points02.Add(item.Key[1]);
                                points02.Add(item.Key[2]);
                                points02.Add(item.Key[3]);
                                if (PolygonUtility.IsPointWithinPolygon(points01, worldPos) || PolygonUtility.IsPointWithinPolygon(points02, worldPos))
                                {
                                    hasToHide = true;
                                    break;
                                }
                            }
                        }

                        if (hasToHide)
                        {
                            if (RenderPatches[x].InstancesArray[i].LodID == EmptyByte)
                            {
                                RenderPatches[x].InstancesArray[i].isHidden = true;
                            }
                            else
                            {
                                RenderPatches[x].InstancesArray[i].hiding = true;
                                CullingEvents.Enqueue(new CrossfadeEvent(RenderPatches[x], i));
                            }
                        }
                    }
            }

            private void ExecuteAddRemove()
            {
                bool[] Refresh = new bool[LodsCount];
                while (CullingEvents.TryDequeue(out var Event))
                {
                    RenderInstance data = Event.patch.InstancesArray[Event.index];

                    if (Event.isVisible && data.hiding)
                    {
                        data.isHidden = true;
                        data.hiding = false;

                        if (data.CrossfadeValue > 0)
                        {
                            data.CrossfadeValue = 0;
                            data.LodID = EmptyByte;
                            for (int i = 0; i < LodsCount; i++)
                            {
                                if (LodLevels[i].Remove(data))
                                    Refresh[i] = true;
                            }
                        }
                        else
                        {
                            data.LodID = EmptyByte;
                            for (int i = 0; i < LodsCount; i++)
                            {
                                if (LodLevels[i].Remove(data))
                                    Refresh[i] = true;
                            }
                        }
                    }
                    else if (CrossFade && !data.isHidden)
                    {
                        if (Event.hasBecomeVisible)
                        {
                            if (data.CrossfadeValue > 0)
                            {
                                UnityEngine.Debug.LogError("Item has crossfade but was disabled!");
                            }

                            data.CrossfadeValue = 0;
                            data.LodID = Event.currentDistance;
                            LodLevels[data.LodID].Add(data);
                            Refresh[data.LodID] = true;
                        }
                        else if (Event.hasBecomeInvisible)
                        {
                            if (data.CrossfadeValue > 0)
                            {
                                data.CrossfadeValue = 0;
                                data.LodID = EmptyByte;
                                for (int i = 0; i < LodsCount; i++)
                                {
                                    if (LodLevels[i].Remove(data))
                                        Refresh[i] = true;
                                }
                            }
                            else
                            {
                                if (LodLevels[data.LodID].Remove(data))
                                    Refresh[data.LodID] = true;
                                data.LodID = EmptyByte;
                            }
                        }
                        else if (Event.isVisible)
                        {
                            if (data.LodID != Event.currentDistance)
                            {
                                //Remove from all lods
                                if (data.CrossfadeValue > 0)
                                {
                                    for (int i = 0; i < LodsCount; i++)
                                    {
                                        if (i == data.LodID)
                                        {
                                            Refresh[i] = true;
                                            continue;
                                        }
                                        if (LodLevels[i].Remove(data))
                                            Refresh[i] = true;
                                    }
                                }

                                bool CurLodHasCrosshade = data.LodID != EmptyByte && LodLevels[data.LodID].HasCrossfade;
                                bool NextLodHasCrossfade = LodLevels[Event.currentDistance].HasCrossfade;

                                if (NextLodHasCrossfade && CurLodHasCrosshade)
                                {
                                    data.LodID = Event.currentDistance;
                                    data.CrossfadeValue = 255;
                                    if (Event.currentDistance < Event.previousDistance || !CurLodHasCrosshade)
                                        data.CrossfadeAnimLayer = Event.currentDistance;
                                    else
                                        data.CrossfadeAnimLayer = Event.previousDistance;
                                    if (LodLevels[data.LodID].Add(data))
                                        Refresh[data.LodID] = true;
                                    Refresh[Event.previousDistance] = true;
                                }
                                else
                                {
                                    if (data.LodID != EmptyByte)
                                    {
                                        if (LodLevels[data.LodID].Remove(data))
                                            Refresh[data.LodID] = true;
                                    }

                                    data.LodID = Event.currentDistance;
                                    data.CrossfadeValue = 0;
                                    if (LodLevels[data.LodID].Add(data))
                                        Refresh[data.LodID] = true;
                                }
                            }
                        }
                    }
                    else if (!data.isHidden)
                    {
                        if (Event.hasBecomeVisible)
                        {
                            data.LodID = Event.currentDistance;
                            LodLevels[data.LodID].Add(data);
                            Refresh[data.LodID] = true;
                        }
                        else if (Event.hasBecomeInvisible)
                        {
                            if (LodLevels[data.LodID].Remove(data))
                                Refresh[data.LodID] = true;
                            data.LodID = EmptyByte;
                        }
                        else if (Event.isVisible)
                        {
                            if (data.LodID != Event.currentDistance)
                            {
                                if (data.LodID != EmptyByte)
                                {
                                    if (LodLevels[data.LodID].Remove(data))
                                        Refresh[data.LodID] = true;
                                }
                                data.LodID = Event.currentDistance;
                                if (LodLevels[data.LodID].Add(data))
                                    Refresh[data.LodID] = true;
                            }
                        }
                    }
                }
                for (int i = 0; i < LodsCount; i++)
                {
                    if (Refresh[i])
                    {
                        LodLevels[i].RefreshCounts();
                    }
                }
            }

            private float[] RenderDistances;
            public class RenderPatch
            {
                public int Count;
                public RenderInstance[] InstancesArray;
                public BoundingSphere[] SpheresArray;
                public CullingGroup Culling;
                public RenderType Owner;

                public RenderPatch()
                {
                    InstancesArray = new RenderInstance[MaxMemoryAllocation];
                    SpheresArray = new BoundingSphere[MaxMemoryAllocation];
                }

                public void UpdateLods(CullingGroupEvent evt)
                {
                    if (evt.index >= Count) return;

                    Owner.AddEvent(evt, this);
                }
            }

            #endregion

            public void Add(RenderInstance inst)
            {
                Instances.Add(inst);
                Count = Instances.Count;
            }
            public void Remove(RenderInstance inst)
            {
                Instances.Remove(inst);
                Count = Instances.Count;
            }

            public void Init()
            {
                vegName = veg.name;
                CenterPoint = veg.CenterPoint;
                DistanceSettingsMultiplier = veg.DistanceSettingsMultiplier;
                CrossFade = veg.Crossfade;
                LodsCount = veg.LodLevels.Length;
                LodLevels = new Lod[LodsCount];
                for (int i = 0; i < LodsCount; i++)
                {
                    LodLevels[i] = new Lod(veg.LodLevels[i], veg.MaxAllocations)
                    {
                        HasCrossfade = CrossFade && !veg.LodLevels[i].DisableCrossfade
                    };
                    LodLevels[i].Owner = this;
                    LodLevels[i].LodID = (byte)i;
                }

                RenderDistances = new float[LodsCount];
                for (int i = 0; i < LodsCount; i++)
                {
                    LodLevels[i].Clear();
                    RenderDistances[i] = LodLevels[i].Distance * RenderDistanceMultiplier;
                }

                if (LodsCount > 0)
                {
                    Bounds b = LodLevels[0].GetBounds();
                    BountsSize = Mathf.Max(b.size.x, b.size.y, b.size.z);
                }

                RenderPatches = new RenderPatch[MaxPatchesCount];
                Instances = new HashSet<RenderInstance>();
                Count = 0;
            }

            private float RenderDistanceMultiplier
            {
                get
                {
#if UNITY_EDITOR
                    var t = MinRenderDistance;

#else
                    var t = 1;
#endif
                    return Mathf.LerpUnclamped(1, t, DistanceSettingsMultiplier);
                }
            }

            private void UpdateDistances()
            {
                for (int i = 0; i < LodsCount; i++) RenderDistances[i] = LodLevels[i].Distance * RenderDistanceMultiplier;

                for (int i = 0; i < PatchCount; i++) RenderPatches[i].Culling.SetBoundingDistances(RenderDistances);
            }

            public void BakeInstances()
            {
                var e = Instances.GetEnumerator();
                PatchCount = Count / MaxMemoryAllocation + 1;

                if (PatchCount > MaxPatchesCount)
                {
                    Debug.LogWarning("<color=green>Instances count is too big! " + Instances.Count + " when max is " + MaxPatchesCount * MaxMemoryAllocation + "\nThat require " + PatchCount + " patches</color>");
                    var Old = RenderPatches;
                    RenderPatches = new RenderPatch[PatchCount];
                    for (int i = 0; i < PatchCount; i++)
                    {
                        if (i < Old.Length)
                        {
                            RenderPatches[i] = Old[i];
                        }
                    }
                }

                for (int x = 0; x < PatchCount; x++)
                {
                    if (RenderPatches[x] == null)
                    {
                        RenderPatches[x] = new RenderPatch();
                        RenderPatches[x].Owner = this;
                    }

                    if (RenderPatches[x].Culling == null)
                    {
                        RenderPatches[x].Culling = new CullingGroup();
                        RenderPatches[x].Culling.SetBoundingDistances(RenderDistances);
                        RenderPatches[x].Culling.onStateChanged = RenderPatches[x].UpdateLods;
                        RenderPatches[x].Culling.targetCamera = CurrentCamera;
                    }

                    int i = 0;
                    for (; i < MaxMemoryAllocation && e.MoveNext(); i++)
                    {
                        RenderPatches[x].InstancesArray[i] = e.Current;
                        RenderPatches[x].SpheresArray[i] = RenderPatches[x].InstancesArray[i].Sphere;

                    }

                    RenderPatches[x].Count = i;
                    RenderPatches[x].Culling.SetBoundingSpheres(RenderPatches[x].SpheresArray);
                    RenderPatches[x].Culling.SetBoundingSphereCount(RenderPatches[x].Count);
                }

                e.Dispose();
            }

            public void Clear()
            {
                for (int i = 0; i < RenderPatches.Length; i++)
                {
                    if (RenderPatches[i] != null)
                    {
                        if (RenderPatches[i].Culling != null)
                        {
                            RenderPatches[i].Culling.Dispose();
                            RenderPatches[i].Culling = null;
                        }
                    }
                }
            }

            public void AssignCamera(Camera current)
            {
                for (int i = 0; i < PatchCount; i++)
                {
                    RenderPatches[i].Culling.targetCamera = current;
                    RenderPatches[i].Culling.SetDistanceReferencePoint(current.transform);
                }
            }

            public void Update()
            {
                for (int i = 0; i < LodsCount; i++)
                {
                    LodLevels[i].DrawCurrentMatrixes();
                }
            }

            public void Refresh()
            {
                ExecuteAddRemove();

                for (int i = 0; i < LodsCount; i++)
                {
                    LodLevels[i].FillMatrix((sbyte)i);
                }
                ExecuteClearCrossfade();
            }

            public void DrawGizmos()
            {
                Bounds b = LodLevels[0].Mesh.bounds;
                Vector3 c = b.center;
                Vector3 s = b.size;

                for (int x = 0; x < PatchCount; x++)
                {
                    if (RenderPatches[x] != null)
                        for (int i = 0; i < RenderPatches[x].InstancesArray.Length; i++)
                        {
                            if (RenderPatches[x].InstancesArray[i] != null)
                            {
                                Gizmos.matrix = RenderPatches[x].InstancesArray[i].LocalToWorldMatrix;
                                Gizmos.DrawWireCube(c, s);
                            }
                        }
                }
            }

            #region LOD
            public class Lod
            {
                public RenderType Owner;

                public float Distance;
                public Mesh Mesh;
                public Material[] Materials;
                public ShadowCastingMode ShadowCasting;
                public LightProbeUsage LightProbesUsage;
                public bool HasLightProbes;
                public int Layer;

                HashSet<RenderInstance> Instances;

                public byte LodID;
                public bool HasCrossfade;

                public Lod(VegetationInstance.LodLevel data, int maxAllocations)
                {
                    Distance = data.Distance;
                    Mesh = data.Mesh;
                    if (Mesh.subMeshCount < data.Materials.Length)
                    {
                        Materials = new Material[Mesh.subMeshCount];
                        for (int i = 0; i < Mesh.subMeshCount; i++)
                            Materials[i] = data.Materials[i];
                    }
                    else Materials = data.Materials;
                    ShadowCasting = data.ShadowCasting;

                    if (data.LightProbes == LightProbeUsage.BlendProbes)
                    {
                        HasLightProbes = true;
                        LightProbesUsage = LightProbeUsage.CustomProvided;
                    }
                    else if (data.LightProbes == LightProbeUsage.UseProxyVolume && Instance.volume == null)
                    {
                        HasLightProbes = true;
                        LightProbesUsage = LightProbeUsage.CustomProvided;
                    }
                    else LightProbesUsage = data.LightProbes;

                    Layer = data.Layer;


                    StoredMatrixesSetsCount = maxAllocations > 1 ? maxAllocations : 1;
                    if (StoredMatrixesSetsCount > MaxDrawcallSets)
                        StoredMatrixesSetsCount = MaxDrawcallSets;

                    StoredMatrixes = new Matrix4x4[StoredMatrixesSetsCount][];
                    StoredLightProbes = new SphericalHarmonicsL2[StoredMatrixesSetsCount][];

                    MPB = new MaterialPropertyBlock[StoredMatrixesSetsCount];
                    for (int i = 0; i < StoredMatrixesSetsCount; i++)
                    {
                        StoredMatrixes[i] = new Matrix4x4[MaxMemoryAllocation];
                        StoredLightProbes[i] = new SphericalHarmonicsL2[MaxMemoryAllocation];
                        MPB[i] = new MaterialPropertyBlock();
                    }
                }

                public void Clear()
                {
                    if (Instances == null) Instances = HashSetExtensions.GetHashSet<RenderInstance>(MaxInstancesAllocation);
                    Instances.Clear();
                }

                public bool Add(RenderInstance Current)
                {
                    return Instances.Add(Current);
                }

                public bool Remove(RenderInstance Current)
                {
                    return Instances.Remove(Current);
                }

                int InstancesCount;
                public void RefreshCounts()
                {
                    InstancesCount = Instances.Count;
                    NeedRefresh = true;

                    if (InstancesCount > MaxInstancesAllocation * StoredMatrixesSetsCount)
                    {
                        Overflow = true;
                    }
                    else
                    {
                        Overflow = false;
                    }
                }

                #region Matrixes
                Matrix4x4[][] StoredMatrixes;
                SphericalHarmonicsL2[][] StoredLightProbes;

                int StoredMatrixesSetsCount = 1;

                int StoredCount;

                float[] StoredCrossfades = new float[MaxDrawcallSets * MaxInstancesAllocation];
                float[] CrossfadeSetBuffer = new float[MaxInstancesAllocation];

                Vector4[] StoredOcclusionProbes = new Vector4[MaxInstancesAllocation];
                MaterialPropertyBlock[] MPB;

                public bool NeedRefresh = true;
                public bool NeedRefreshMPB = true;

                bool Overflow;
                bool RefreshMPB;
                static volatile System.Threading.Semaphore sem = new System.Threading.Semaphore(1, 1);

                public void FillMatrix(sbyte lodId)
                {
                    if (NeedRefresh || Overflow)
                    {
                        NeedRefreshMPB = HasCrossfade;

                        int i = 0;
                        var e = Instances.GetEnumerator();
                        RefreshMPB = false;

                        while (e.MoveNext())
                        {
                            var current = e.Current;
                            if (current != null)
                            {
                                _matrices[i] = current.LocalToWorldMatrix;
                                if (HasLightProbes)
                                {
                                    _LightProbes[i] = current.LightProbe;
                                }
                                if (HasCrossfade)
                                {
                                    RefreshMPB |= current.HasCrossfadeTask;
                                    if (current.EvaluateCrossfade(lodId, ref _crossfades[i]))
                                    {
                                        Owner.RemoveCrossfades.Add(current);
                                    }
                                }
                                i++;
                                if (i == MaxInstancesAllocation * StoredMatrixesSetsCount)
                                    break;
                            }
                        }

                        if (i > 0)
                        {
                            i = 0;
                        }

                        sem.WaitOne();

                        int sets = 1 + InstancesCount / MaxInstancesAllocation;
                        int Val = 0;
                        if (sets > StoredMatrixesSetsCount) sets = StoredMatrixesSetsCount;
                        for (int k = 0; k < sets; k++)
                        {
                            Val = InstancesCount - k * MaxInstancesAllocation;

                            if (Val > MaxInstancesAllocation)
                                Val = MaxInstancesAllocation;
                            int offset = k * MaxInstancesAllocation;

                            Array.Copy(_matrices, offset, StoredMatrixes[k], 0, Val);

                            if (HasLightProbes)
                            {
                                Array.Copy(_LightProbes, offset, StoredLightProbes[k], 0, Val);
                                NeedRefreshMPB = true;
                            }
                        }

                        StoredCount = InstancesCount;
                        NeedRefresh = HasCrossfade && RefreshMPB;

                        if (HasCrossfade)
                        {
                            _crossfades.CopyTo(StoredCrossfades, 0);
                            NeedRefreshMPB = true;
                        }

                        sem.Release();
                        e.Dispose();
                    }
                }
                #endregion

                public Bounds GetBounds()
                {
                    return Mesh.bounds;
                }

                public void DrawCurrentMatrixes()
                {
                    if (StoredCount <= 0 || (LightProbesUsage == LightProbeUsage.UseProxyVolume && Instance.volume == null))
                        return;

                    sem.WaitOne();
                    int Val = 0;
                    for (int matrixSet = 0; matrixSet < StoredMatrixesSetsCount; matrixSet++)
                    {
                        Val = StoredCount - matrixSet * MaxInstancesAllocation;

                        if (Val > MaxInstancesAllocation)
                            Val = MaxInstancesAllocation;

                        if (Val <= 0) break;

                        if (NeedRefreshMPB)
                        {
                            MPB[matrixSet].Clear();

                            if (HasCrossfade)
                            {
                                Array.Copy(StoredCrossfades, matrixSet * MaxInstancesAllocation, CrossfadeSetBuffer, 0, MaxInstancesAllocation);
                                MPB[matrixSet].SetFloatArray(_InstancedLodCrossfade, CrossfadeSetBuffer);
                            }
                            if (HasLightProbes)
                            {
                                MPB[matrixSet].CopySHCoefficientArraysFrom(StoredLightProbes[matrixSet], 0, 0, MaxInstancesAllocation);
                            }
                        }

                        for (m = 0; m < Materials.Length; m++)
                        {
                            Graphics.DrawMeshInstanced(Mesh, m, Materials[m], StoredMatrixes[matrixSet], Val, MPB[matrixSet], ShadowCasting, true, Layer, null, LightProbesUsage, LightProbesUsage == LightProbeUsage.UseProxyVolume ? Instance.volume : null);
                        }
                    }
                    NeedRefreshMPB = false;
                    sem.Release();

                }
                #endregion
            }

        }

        private static Matrix4x4[] _matrices = new Matrix4x4[MaxDrawcallSets * MaxInstancesAllocation];
        private static SphericalHarmonicsL2[] _LightProbes = new SphericalHarmonicsL2[MaxDrawcallSets * MaxInstancesAllocation];
        private static float[] _crossfades = new float[MaxDrawcallSets * MaxInstancesAllocation];
        private static Vector3[] TempPositions = new Vector3[1];
        private static SphericalHarmonicsL2[] TempLightProbes = new SphericalHarmonicsL2[1];
        public LightProbeProxyVolume volume;

        #region Thread
        static Thread _t1;
        public class RenderInstance
        {
            public RenderInstance(Matrix4x4 matrix, float size, Vector3 CenterPoint)
            {
                LocalToWorldMatrix = matrix;
                Vector3 scale = LocalToWorldMatrix.lossyScale;
                Sphere = new BoundingSphere(LocalToWorldMatrix.GetColumn(3), Mathf.Max(scale.x, scale.y, scale.z) * size * 0.5f * Instance.BoundsScale);

                TempPositions[0] = LocalToWorldMatrix.MultiplyPoint3x4(CenterPoint);
                LightProbes.GetInterpolatedProbe(TempPositions[0], null, out LightProbe);
            }
            public RenderInstance(TreeInstance Tree, Vector3 TerrainPos, Vector3 TerrainSize, float size, Vector3 CenterPoint)
            {
                Vector3 Pos = TerrainPos + new Vector3(TerrainSize.x * Tree.position.x, TerrainSize.y * Tree.position.y, TerrainSize.z * Tree.position.z);
                Vector3 s = new Vector3(Tree.widthScale, Tree.heightScale, Tree.widthScale);
                LocalToWorldMatrix = Matrix4x4.TRS(Pos, Quaternion.Euler(new Vector3(0, Tree.rotation * Mathf.Rad2Deg, 0)), s);
                Sphere = new BoundingSphere(Pos, Mathf.Max(s.x, s.y, s.z) * size * 0.5f * Instance.BoundsScale);


                TempPositions[0] = LocalToWorldMatrix.MultiplyPoint3x4(CenterPoint);
                LightProbes.GetInterpolatedProbe(TempPositions[0], null, out LightProbe);
            }
            public byte CrossfadeValue = 0;
            public sbyte CrossfadeAnimLayer = EmptyByte;

            public sbyte LodID = EmptyByte;
            public Matrix4x4 LocalToWorldMatrix;
            public SphericalHarmonicsL2 LightProbe;

            public Vector4 OcclusionProbe;
            
            public bool isHidden = false;
            public bool hiding = false;

            public bool HasCrossfadeTask => CrossfadeValue > 0;
            public bool EvaluateCrossfade(sbyte i, ref float Value)
            {
                if (CrossfadeValue == 0)
                {
                    if (i != LodID && LodID != EmptyByte)
                        Value = 1;
                    else Value = 0;
                    return false;
                }

                if (i == CrossfadeAnimLayer)
                {
                    if (CrossfadeDeltaTime >= CrossfadeValue)
                    {
                        CrossfadeValue = 0;
                    }
                    else CrossfadeValue -= CrossfadeDeltaTime;

                    if (CrossfadeValue <= 0)
                    {
                        if (i != LodID && LodID != EmptyByte)
                            Value = 1;
                        else Value = 0;
                        return true;
                    }
                }
                if (i == LodID)
                {
                    Value = CrossfadeValue / 255f;
                }
                else
                {
                    Value = 1 - (CrossfadeValue / 255f);
                }
                return false;
            }

            public BoundingSphere Sphere { get; private set; }

            public Vector3 WorldPos => Sphere.position;
        }
        #endregion

        private void InitThread()
        {
            if (_t1 == null)
            {
                _t1 = new Thread(Thread) { Name = "Thread 1" };
            }
        }

        private void StartThread()
        {
            InitThread();

            AllowThread = true;
            if (!_t1.IsAlive && _t1.ThreadState != System.Threading.ThreadState.Running)
            {
                _t1.Start();
            }
        }

        static bool AllowThread = false;

        private void StopThread()
        {
            AllowThread = false;
            if (_t1 != null)
            {
                _t1.Join();
                _t1 = null;
            }
        }

        double ThreadStartTime;
        float t1_LastTime = -1;
        float t1_DeltaTime;
        double TotalSecounds;
        int ExecuteFrame;
        private void Thread()
        {
            var time = TimeSpan.FromTicks(DateTime.Now.Ticks);

            ThreadStartTime = time.TotalSeconds;
            t1_LastTime = -1;

            for (; ; )
            {
                if (!AllowThread) break;
                time = TimeSpan.FromTicks(DateTime.Now.Ticks);
                TotalSecounds = time.TotalSeconds;

                float delta = (float)(time.TotalSeconds - ThreadStartTime);
                if ((delta - t1_LastTime) > 0.03f)
                {
                    if (t1_LastTime < 0) t1_LastTime = delta;

                    t1_DeltaTime = delta - t1_LastTime;

                    t1_LastTime = delta;

                    ExecuteFrame++;

                    if (HasCamera)
                    {
                        try
                        {
                            EvaluateCrossfade(t1_DeltaTime);
                            bool hide = hideObjects;

                            foreach (var item in RenderTypes)
                            {
                                if (hide)
                                {
                                    item.Value.ExecuteHiding(objectsToHide);
                                }
                                item.Value.Refresh();
                            }

                            if (hide)
                            {
                                objectsToHide.Clear();
                                hideObjects = false;
                            }
                        }
                        catch (Exception exc)
                        {
                            ErrorCode += exc.Message + "\n" + exc.StackTrace;
                        }
                    }
                }
            }
        }

        string ErrorCode = "";
        private void LateUpdate()
        {
            if (!HasCamera) return;

            foreach (var item in RenderTypes)
            {
                item.Value.Update();
            }

            string ec = ErrorCode;
            ErrorCode = "";
            if (ec.Length > 0)
            {
                UnityEngine.Debug.LogError("Thread" + ec);
            }
        }

        private void SetRenderCamera(Camera cam)
        {
            RenderCamera = cam;
            foreach (var item in RenderTypes)
            {
                item.Value.AssignCamera(RenderCamera);
            }
            _hasCamera = RenderCamera != null;
        }

        public bool HasCamera => _hasCamera;


#if UNITY_EDITOR
        public static float MinRenderDistance = 1.0f;

#endif

#region Draw

        private void OnDrawGizmos()
        {
            if (debug_Data)
            {
                var e = RenderTypes.GetEnumerator();
                int ci = 0;
                while (e.MoveNext())
                {
                    Gizmos.color = allColors[ci];
                    ci++;
                    if (ci >= allColors.Length) ci = 0;
                    e.Current.Value.DrawGizmos();
                }
                e.Dispose();
            }

            if (debug_Data && Data != null)
            {
                for (int i = 0; i < Data.DataTypes.Length; i++)
                {
                    if (i == debug_Data_Index)
                    {
                        VegetationInstance prefabTemp = Data.DataTypes[i].Prefab.GetComponent<VegetationInstance>();
                        Vector3 c = prefabTemp.LodLevels[0].Mesh.bounds.center;
                        Vector3 s = prefabTemp.LodLevels[0].Mesh.bounds.size;
                        for (int x = 0; x < Data.DataTypes[i].Instances.Length; x++)
                        {
                            Gizmos.matrix = Data.DataTypes[i].Instances[x].LocalToWorldMatrix;
                            Gizmos.DrawWireCube(c, s);
                        }
                    }
                }
            }
        }

#endregion
    }
}
