/*
 * Schedules train arrivals on up to two tracks and moves pooled trains that deliver resources,
 * personnel and wounded. The static Call* methods and the daily shipment setup turn requests into
 * TrainArrivalEvent entries in one list, sorted by arrival time. On each minute event,
 * OnMinutePassed takes a train from the track's pool once the arrival time minus the train's
 * travel time is reached, and Update moves active trains along their spline. When a train is
 * Ready, every due event is applied and removed, and OnCall reports the next arrival. Per-frame
 * caches, cleared in LateUpdate, put several requests made in one frame on the same train.
 */
using Base;
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace FieldHospital
{
  public class TrainController : MonoSingleton<TrainController>, ICommunicateCallback
  {
    /// <summary>
    /// Minimum gap in minutes between trains on one track. It is also the lead time before the
    /// earliest new train and the width of the window in which a request joins an already scheduled
    /// train.
    /// </summary>
    private const int SAME_TRACKS_TRAINS_DELAY = 120; // 2 hours
    /// <summary>
    /// GetRandomCart draws cart indices from CART_SPAWN_FIRST up to CART_SPAWN_LAST exclusive.
    /// Starting at 1 keeps actors off the locomotive at index 0.
    /// </summary>
    private const int CART_SPAWN_FIRST = 1;
    private const int CART_SPAWN_LAST = 5;
    private const int MIN_TRAIN_TIME = 120;
    private const int MAX_TRAIN_TIME = 120;

    /// <summary>
    /// Item id to amount per day, set by ConfigureDailyShipments and split across
    /// dailyResourceTrainsCount trains.
    /// </summary>
    private Dictionary<string, int> dailyResourceCount = new Dictionary<string, int>();
    /// <summary>
    /// Working copy of the daily amounts, reduced as each train takes its share; the day's last
    /// train receives whatever is left.
    /// </summary>
    private Dictionary<string, int> remainingResourcseThisDay = new Dictionary<string, int>();
    /// <summary>
    /// Scratch map of amounts for the shipment train being scheduled, rebuilt for every train; it
    /// is also written to save data.
    /// </summary>
    private Dictionary<string, int> resourcesToArrive = new Dictionary<string, int>();

    /// <summary>
    /// Track id 0 when valid. Resource deliveries prefer this track and personnel deliveries prefer
    /// tracksFront; each falls back to the other track if its own is invalid.
    /// </summary>
    [SerializeField] private TrainTracks tracksHome;
    [SerializeField] private TrainTracks tracksFront;
    [SerializeField, Header("Scene config")] public ActorHolder woundedHolder;
    [SerializeField] public ActorHolder personelHolder;
    [SerializeField] private ActorBuilding resourcesDeposit;
    [SerializeField, Header("Train")] private string personnelLocomotivePool;
    [SerializeField] private string resourceLocomotivePool;
    [SerializeField] private string resourceWagonPool;
    [SerializeField] private string personnelWagonPool;
    [SerializeField] private string trainArrivalSound;
    [SerializeField] private float trainAcceleration;
    [SerializeField] private float trainDecceleration;
    [SerializeField] private float trainMaxSpeed;

    /// <summary>
    /// Idle pooled trains, five per valid track, created in Awake. They are popped when a train
    /// spawns or loads and pushed back by Update after departure; Pop on an empty stack throws.
    /// </summary>
    private Stack<TrainObject> homeTrainsStack = new Stack<TrainObject>();
    private Stack<TrainObject> frontTrainsStack = new Stack<TrainObject>();
    /// <summary>
    /// Active trains currently spawned on either track.
    /// </summary>
    private List<TrainObject> trainObjects = new List<TrainObject>();

    /// <summary>
    /// Results of the most recent cancel or delay call; each call overwrites them instead of adding
    /// to them.
    /// </summary>
    private int canceledTrains = 0;
    private int canceledWoundeds = 0;
    private int delayedTrains = 0;

    /// <summary>
    /// Shipment trains per day; zero disables daily shipments.
    /// </summary>
    private int dailyResourceTrainsCount = 0;

    /// <summary>
    /// Pending arrivals, re-sorted by ArrivalTime on every AddEventEffect, so the lookups below
    /// treat the first match as the earliest. Created in Awake and replaced on load.
    /// </summary>
    List<TrainArrivalEvent> events;
    /// <summary>
    /// Reused buffer that FindNextTrain returns, so callers see its contents change on the next
    /// call.
    /// </summary>
    List<TrainArrivalEvent> nextTrainEvents = new List<TrainArrivalEvent>();

    /// <summary>
    /// Per-track cache of GetNextArrivalTime for the current frame, indexed by track id; -1 means
    /// empty. LateUpdate clears it.
    /// </summary>
    private int[] _thisFrameTrainTimes; // the first index matters
    /// <summary>
    /// Per-track pair (requested time, adjusted time) from the last custom-time AddEventEffect this
    /// frame. A repeated request for the same time reuses the adjusted time, so the event just
    /// added does not push it back another 120 minutes.
    /// </summary>
    private KeyValuePair<int, int>[] _stackedCustomTimeSchedule; // the first index matters
    private ArrivalsComparer _arrivalsComparer = new ArrivalsComparer();

    [HideInInspector]
    public enum TrackId
    {
      West = 0,
      East = 1
    }

    /// <summary>
    /// Initialize starts in WaitingForArrival, and SetWaiting(false) turns it into Arriving.
    /// Stopping at the rest point gives Ready, and SetWaiting then picks Leaving or
    /// WaitingForLeaving. Reaching the spline end disposes the carts.
    /// </summary>
    public enum TrainState
    {
      Arriving,
      WaitingForArrival,
      Ready,
      WaitingForLeaving,
      Leaving
    }

    /// <summary>
    /// Equality between two tracks compares splines, while comparison with an int compares id,
    /// which is set in Awake. Because this is a struct, TrainObjects built in Awake keep copies
    /// made before id is assigned, so their track is resolved through GetTracksID, which compares
    /// splines.
    /// </summary>
    [Serializable]
    public struct TrainTracks
    {
      public BezierSpline4Point spline;
      public Transform restPoint;
      [NonSerialized] public int id;

      public override bool Equals(object obj)
      {
        return this.Equals((TrainTracks)obj);
      }

      public bool Equals(TrainTracks other)
      {
        return other.spline == spline;
      }

      public static bool operator ==(TrainTracks lhs, int rhs)
      {
        return lhs.id == rhs;
      }

      public static bool operator !=(TrainTracks lhs, int rhs)
      {
        return !(lhs == rhs);
      }

      public static bool operator ==(TrainTracks lhs, TrainTracks rhs)
      {
        return lhs.spline == rhs.spline;
      }

      public static bool operator !=(TrainTracks lhs, TrainTracks rhs)
      {
        return !(lhs == rhs);
      }

      public override int GetHashCode()
      {
        return base.GetHashCode();
      }

      /// <summary>
      /// Invalid tracks get no pooled trains in Awake, and TryGetTracksHome/TryGetTracksFront skip
      /// them.
      /// </summary>
      public bool IsValid
      {
        get { return spline != null && restPoint != null; }
      }
    }

    /// <summary>
    /// One scheduled delivery. time is on the DayTimeController.FullDate minute scale, and delay is
    /// added to it. Cancelled events stay in the list until their spawn minute comes, and
    /// OnMinutePassed removes them then.
    /// </summary>
    [Serializable]
    public struct TrainArrivalEvent
    {
      public int time;
      public int track;
      public Effect effect;

      /// <summary>
      /// Set by MarkEventsCalled once a train is spawned for this arrival time; cancel and delay
      /// requests ignore called events.
      /// </summary>
      public bool called;
      public bool cancelled;
      public int delay;
      /// <summary>
      /// Set by MarkEventsSpawned so OnMinutePassed does not take a second train for the same
      /// arrival.
      /// </summary>
      public bool spawned;

      /// <summary>
      /// Scheduling, sorting and due checks all use this value, not time alone.
      /// </summary>
      public int ArrivalTime { get { return this.time + this.delay; } }

      [Serializable]
      public struct Effect
      {
        public Type type;
        public int intArgs;
        public string strArgs;
        public string addArgs;
        public string arrivalID;
        public int cost; // cost used to spawn trains ASAP - refunded when scheduled train is canceled

        public static Effect ArriveAndTrigger()
        {
          return new Effect()
          {
            type = Type.Generic,
          };
        }

        public override string ToString()
        {
          switch (type)
          {
            case Type.Resources:
              return string.Format("Resource: {0}x {1}", intArgs, strArgs);
            case Type.Personel:
              return string.Format("Personel: {0}x {1}, addtional info {2}", intArgs, strArgs, addArgs);
            case Type.Wounded:
              return string.Format("Wounded: {0}x {1}", intArgs, strArgs);
            case Type.Generic:
              return "Other: " + arrivalID;
          }
          return base.ToString();
        }

        /// <summary>
        /// Without overrideID the arrival id is "resources"; daily shipments pass
        /// "resourceShipment" so ClearResourceShipments can find them.
        /// </summary>
        public static Effect GiveResourcesEffect(int count, string resource, int cost, string overrideID = null)
        {
          return new Effect()
          {
            type = Type.Resources,
            intArgs = count,
            strArgs = resource,
            arrivalID = string.IsNullOrEmpty(overrideID) ? "resources" : overrideID,
            cost = cost,
          };
        }

        public static Effect GiveWoundedEffect(int count, string wound)
        {
          return new Effect()
          {
            type = Type.Wounded,
            intArgs = count,
            strArgs = wound,
            arrivalID = "wounded"
          };
        }

        /// <summary>
        /// additionalArgs reaches GivePersonnel: "dummy_dont_spawn" skips creating actors, and for
        /// scout members a non-empty value becomes their leader name.
        /// </summary>
        public static Effect GivePersonelEffect(int count, string actorType, int cost, string additionalArgs = "")
        {
          return new Effect()
          {
            type = Type.Personel,
            intArgs = count,
            strArgs = actorType,
            addArgs = additionalArgs,
            arrivalID = "personel",
            cost = cost
          };
        }

        public static Effect GenericEvent(string arrivalID)
        {
          return new Effect()
          {
            type = Type.Generic,
            arrivalID = arrivalID
          };
        }
      }

      public enum Type
      {
        Resources,
        Personel,
        Wounded,
        Generic,
      }

      /// <summary>
      /// New events start with zero delay and every flag cleared.
      /// </summary>
      public TrainArrivalEvent(int time, int track, Effect effect)
      {
        this.time = time;
        this.track = track;
        this.effect = effect;

        this.called = false;
        this.cancelled = false;
        this.delay = 0;
        this.spawned = false;
      }
    }

    /// <summary>
    /// A pooled train bound to one track, with the locomotive first in _carts; it moves by a
    /// distance along the spline. Initialize, InitializeOnStation or SetDataFromSave fills the
    /// carts. Departure clears them and sets ReadyToDispose, and the controller then returns the
    /// object to its stack for reuse.
    /// </summary>
    private class TrainObject
    {
      private List<TrainCart> _carts;
      private TrainTracks _tracks;
      /// <summary>
      /// Arrival time this train serves; FindCurrentTrain uses it to pick the earliest train on a
      /// track.
      /// </summary>
      private int _eventTime;
      /// <summary>
      /// Seconds left to hold at the station, reduced by Time.deltaTime in ProcessWaiting.
      /// </summary>
      private float _restTime;

      private TrainState _trainState;

      private float _currentSpeed;
      /// <summary>
      /// Distance of the locomotive along the spline; _restProgress is the distance of the rest
      /// point, computed once in the constructor.
      /// </summary>
      private float _progress;
      private float _restProgress;

      private float _totalLength;

      private float _maxSpeed;
      private float _acceleration;
      private float _decceleration;

      private string _arrivalSound;
      private string _personnelLocomotivePool;
      private string _resourceLocomotivePool;
      private string _personnelWagonPool;
      private string _resourceWagonPool;

      /// <summary>
      /// Type bits written to save data and used on load to rebuild the carts.
      /// </summary>
      private int _trainType;





      /// <summary>
      /// Indexing _carts throws when the train has no carts; Working is false from departure until
      /// the carts are spawned again.
      /// </summary>
      public TrainCart locomotive => _carts[0];
      public bool Working => _carts.Count > 0;
      public TrainState TrainState => _trainState;
      public bool ReadyToDispose { get; private set; }

      public int EventTime => _eventTime;
      public int GetTracksID => MonoSingleton<TrainController>.Instance.GetTracksID(_tracks);

      /// <summary>
      /// The rest point is projected onto the spline once, so moving restPoint later does not
      /// change where the train stops.
      /// </summary>
      public TrainObject(TrainTracks tracks, float maxSpeed, float acceleration, float decceleration, string arrivalSound, string presonnelLocomotivePool, string resourceLocomotivePool, string personnelWagonPool, string resourceWagonPool)
      {
        this._tracks = tracks;
        this._maxSpeed = maxSpeed;
        this._acceleration = acceleration;
        this._decceleration = decceleration;
        _carts = new List<TrainCart>(10);
        this._arrivalSound = arrivalSound;
        tracks.spline.FindClosestPoint(tracks.restPoint.position, out _restProgress);
        _totalLength = tracks.spline.GetTotalLength();
        this._personnelLocomotivePool = presonnelLocomotivePool;
        this._resourceLocomotivePool = resourceLocomotivePool;
        this._personnelWagonPool = personnelWagonPool;
        this._resourceWagonPool = resourceWagonPool;
      }

      public LevelGameSaveContainer.TrainObjectData GetSaveData()
      {
        return new LevelGameSaveContainer.TrainObjectData(){
          tracksID = MonoSingleton<TrainController>.Instance.GetTracksID(_tracks),
          cartsCount = _carts.Count,
          eventTime = _eventTime,
          restTime = _restTime,
          trainState = _trainState,
          speed = _currentSpeed,
          progress = _progress,
          restProgress = _restProgress,
          type = _trainType,
        };
      }

      /// <summary>
      /// Only saved trains with carts are restored. Track id 0 maps to tracksHome and any other id
      /// to tracksFront. Carts are rebuilt from the saved type and count, so the random wagon mix
      /// can differ from the one saved.
      /// </summary>
      public void SetDataFromSave(LevelGameSaveContainer.TrainObjectData data)
      {
        if (data.cartsCount > 0)
        {
          _tracks = data.tracksID == 0 ? MonoSingleton<TrainController>.Instance.tracksHome : MonoSingleton<TrainController>.Instance.tracksFront;
          _eventTime = data.eventTime;
          _restTime = data.restTime;
          _trainState = data.trainState;
          _currentSpeed = data.speed;
          _progress = data.progress;
          _restProgress = data.restProgress;
          _trainType = data.type;
          SpawnCarts(data.type, data.cartsCount);
        }
      }

      /// <summary>
      /// The train enters at the spline start at full speed but stays frozen in WaitingForArrival
      /// until SetWaiting(false) releases it. It then rests 20 seconds once Ready, and the type
      /// bits choose the cart pools.
      /// </summary>
      public void Initialize(int eventTime, TrainArrivalEvent.Type type)
      {
        SpawnCarts((int)type);
        this._eventTime = eventTime;
        this._restTime = 20;
        this._progress = 0;
        this._trainState = TrainState.WaitingForArrival;
        this._currentSpeed = _maxSpeed;
        this.ReadyToDispose = false;
        this.UpdatePosition();
        this.locomotive.StartSounds();
      }

      /// <summary>
      /// Parks a resource-pool train at the rest point in Leaving, with rest time float.MaxValue,
      /// so it stays until ForceDeparture zeroes the rest time. The event time is hour*100+minutes,
      /// so 14:05 gives 1405.
      /// </summary>
      public void InitializeOnStation()
      {
        SpawnCarts(1);
        this._eventTime = DayTimeController.Hour * 100 + DayTimeController.Minutes;
        this._restTime = float.MaxValue;
        this._progress = _restProgress;
        this._trainState = TrainState.Leaving;
        this._currentSpeed = 0;
        this.UpdatePosition();
        this.locomotive.BeginStoppingSounds();
      }

      public void OnLoad()
      {
        this.UpdatePosition();
      }

      /// <summary>
      /// Bit 2 of type picks the personnel locomotive. count includes the locomotive, and a count
      /// of 1 or less uses the locomotive's WagonsCount. Without bit 2, every wagon is a resource
      /// wagon. With bit 2 and bit 1 clear, every wagon is a personnel wagon, and with both bits
      /// set each wagon is personnel on a 50% roll. So Wounded (2) gives an all-personnel train,
      /// Wounded|Personel (3) a mixed one, and Resources or Personel alone (0 or 1) a resource
      /// train.
      /// </summary>
      private void SpawnCarts(int type = 1, int count = 0)
      {
        string poll = ((type & 2) > 0) ? _personnelLocomotivePool : _resourceLocomotivePool;
        _carts.Add(ObjectPool.GetFromPool(poll).GetComponent<TrainCart>());
        TrainCart prevCart = locomotive;

        int cartCount = count - 1;
        if (cartCount <= 0)
          cartCount = prevCart.WagonsCount;

        for (int i = 0; i < cartCount; ++i)
        {
          string wagonPool = _resourceWagonPool;

          if ((type & 2) > 0)
          {
            if ((type & 1) == 0 || UnityEngine.Random.Range(0, 100) >= 50)
            {
              wagonPool = _personnelWagonPool;
            }
          }

          TrainCart wagon = ObjectPool.GetFromPool(wagonPool).GetComponent<TrainCart>();
          _carts.Add(wagon);
          prevCart.Attach(wagon);
          prevCart = wagon;
        }
      }

      /// <summary>
      /// For trains of five or more carts, picks an index from 1 to 4, because Random.Range
      /// excludes its upper int bound. A train with no carts returns null.
      /// </summary>
      public TrainCart GetRandomCart()
      {
        if (_carts.Count < CART_SPAWN_FIRST && _carts.Count > 0)
          return _carts[0];
        else if (_carts.Count != 0)
          return _carts[UnityEngine.Random.Range(CART_SPAWN_FIRST, Mathf.Min(_carts.Count, CART_SPAWN_LAST))];

        return null;
      }

      /// <summary>
      /// With the rest time at zero, ProcessWaiting lets the next frame move the train.
      /// </summary>
      public void ForceDeparture()
      {
        _restTime = 0;
      }

      /// <summary>
      /// Waiting states use up the frame; otherwise the train moves, and an arrival or departure is
      /// finished in the same frame.
      /// </summary>
      public void Update()
      {
        if (this.ProcessWaiting())
          return;

        if (this.ProcessMovement())
          ProcessMovementFinish();
      }

      /// <summary>
      /// Time cruising at full speed up to the braking point, plus the braking time sqrt(2d/dec).
      /// With maxSpeed 10, deceleration 2 and rest point at 125: braking distance 25, cruise 100/10
      /// = 10, braking 5, total 15. GetTrainArrivalDelayInMinutes uses the result directly as
      /// minutes.
      /// </summary>
      public float CalculateArrivalTimeFromSpawnToRest()
      {
        // arrival time will probably be bigger, because TimeScale don`t affect train speed

        float breakingTime = _maxSpeed / _decceleration;
        float breakingDistance = (_maxSpeed * breakingTime) - (_decceleration * breakingTime * breakingTime / 2.0f);
        float breakingStartOffset = (_restProgress - breakingDistance);
        float accelerationTime = breakingStartOffset / _maxSpeed;
        float decelerationTime = Mathf.Sqrt(2 * breakingDistance / _decceleration);

        return accelerationTime + decelerationTime;
      }

      /// <summary>
      /// Adds the braking time maxSpeed/dec, then restTime plus 2 when that braking time is
      /// positive, then sqrt(2*restProgress/acc). With 10, 2, rest time 20, rest point at 125 and
      /// acceleration 2.5, the total is 5 + 22 + 10 = 37.
      /// </summary>
      public float CalculateArrivalTimeToDespawn()
      {
        // arrival time will probably be bigger, because TimeScale don`t affect train speed

        float result = 0;
        float timeToRest = _maxSpeed / _decceleration;
        result += timeToRest;

        if (timeToRest > 0)
        {
          result += _restTime + 2;
        }
        result += Mathf.Sqrt(2 * _restProgress / _acceleration);

        return result;
      }

      /// <summary>
      /// Waiting moves Arriving to WaitingForArrival and Ready to WaitingForLeaving; releasing
      /// reverses these, and Ready goes to Leaving. Leaving returns to Arriving only with force.
      /// </summary>
      public void SetWaiting(bool waiting, bool force = false)
      {
        switch (_trainState)
        {
          case TrainState.Arriving:
            if (waiting)
              _trainState = TrainState.WaitingForArrival;
            break;
          case TrainState.WaitingForArrival:
            if (!waiting)
              _trainState = TrainState.Arriving;
            break;
          case TrainState.Ready:
            if (waiting)
              _trainState = TrainState.WaitingForLeaving;
            else
              _trainState = TrainState.Leaving;
            break;
          case TrainState.WaitingForLeaving:
            if (!waiting)
              _trainState = TrainState.Leaving;
            break;
          case TrainState.Leaving:
            if (force)
              _trainState = TrainState.Arriving;
            break;
          default:
            break;
        }
      }

      /// <summary>
      /// Returns true when movement must be skipped. WaitingForArrival is frozen. WaitingForLeaving
      /// counts down rest time but keeps holding. Ready and Leaving hold until the rest time runs
      /// out. Arriving never waits.
      /// </summary>
      private bool ProcessWaiting()
      {
        if (_trainState == TrainState.WaitingForArrival)
          return true;
        if (_trainState == TrainState.WaitingForLeaving)
        {
          _restTime -= Time.deltaTime;
          return true;
        }

        if (_trainState != TrainState.Arriving && _restTime > 0)
        {
          _restTime -= Time.deltaTime;
          return true;
        }

        return false;
      }

      /// <summary>
      /// Speed changes first, then progress advances by speed*deltaTime. An arriving train that has
      /// passed the rest point is pulled back to it before the step. Ready and waiting trains only
      /// refresh their cart positions.
      /// </summary>
      private bool ProcessMovement()
      {
        bool finishedMovement = _trainState == TrainState.Arriving ? ProcessArriving() : _trainState == TrainState.Leaving ? ProcessLeaving() : false;

        if (_trainState == TrainState.Arriving || _trainState == TrainState.Leaving)
        {
          if (_trainState == TrainState.Arriving && _progress > _restProgress)
            _progress = _restProgress;

          _progress += _currentSpeed * Time.deltaTime;
        }

        UpdatePosition();

        return finishedMovement;
      }

      /// <summary>
      /// Braking distance is maxSpeed²/(2*dec): with 10 and 2 that is 25, so braking starts once
      /// less than 25 units remain. The stopping sound begins on the first braking frame, while
      /// speed still equals maxSpeed. Arrival is done when speed reaches zero or below.
      /// </summary>
      private bool ProcessArriving()
      {
        float distance = _restProgress - _progress;
        float breakingTime = _maxSpeed / _decceleration;
        float breakingDistance = (_maxSpeed * breakingTime) - (_decceleration * breakingTime * breakingTime / 2.0f);
        if (_currentSpeed > 0 && breakingDistance > distance)
        {
          if (Mathf.Approximately(_currentSpeed, _maxSpeed))
            locomotive.BeginStoppingSounds();

          this._currentSpeed -= this._decceleration * Time.deltaTime;
        }

        return _currentSpeed <= 0;
      }

      /// <summary>
      /// Accelerates until maxSpeed, starting the engine sound on the first frame from standstill.
      /// Departure is done within 1 unit of the spline end.
      /// </summary>
      private bool ProcessLeaving()
      {
        float distance = _totalLength - _progress;
        if (Mathf.Approximately(_currentSpeed, 0))
          locomotive.StartSounds();
        if (_currentSpeed < _maxSpeed)
          this._currentSpeed += this._acceleration * Time.deltaTime;

        return distance < 1;
      }

      /// <summary>
      /// Arriving trains become Ready at zero speed. Any other finishing state disposes the
      /// locomotive and clears the carts, making Working false, so Update returns the train to its
      /// stack.
      /// </summary>
      private void ProcessMovementFinish()
      {
        if (_trainState == TrainState.Arriving)
        {
          this._trainState = TrainState.Ready;
          this._currentSpeed = 0;
          this.locomotive.StopSounds();
          SceneAudioManager.Play2DSound(this._arrivalSound);
        }
        else
        {
          this.ReadyToDispose = true;
          locomotive.Dispose();
          _carts.Clear();
        }
      }

      /// <summary>
      /// Each later cart is placed one cart length further back along the spline. Heading comes
      /// from the chord between the cart's back and front points, turned into a yaw with Atan2(x,
      /// z), so carts never tilt. Carts whose position falls before the spline start are chained
      /// behind the previous cart along its forward axis.
      /// </summary>
      private void UpdatePosition()
      {
        float progress = _progress;
        for (int i = 0; i < _carts.Count; ++i)
        {
          if (progress < 0)
          {
            TrainCart prevCart = _carts[i - 1];
            _carts[i].transform.position = prevCart.transform.position - prevCart.transform.forward * prevCart.Length;
            _carts[i].transform.LookAt(prevCart.transform.position);
          }
          else
          {

            Vector3 posA = _tracks.spline.GetPoint(progress - _carts[i].Length);
            Vector3 target = _tracks.spline.GetPoint(progress);

            Vector3 dir = (target - posA).normalized;
            float angle = Mathf.Rad2Deg * Mathf.Atan2(dir.x, dir.z);

            _carts[i].transform.eulerAngles = new Vector3(0, angle, 0);

            _carts[i].transform.position = target;
          }
          progress -= _carts[i].Length;
        }
      }
    }

    public void OnCallback(string marker)
    {
      
    }

    public CallbackParam Param
    {
      get; private set;
    }

    /// <summary>
    /// Returns the live events list, or null when there is no instance.
    /// </summary>
    public static IEnumerable<TrainArrivalEvent> AllEvents => MonoSingleton<TrainController>.Instance != null ? MonoSingleton<TrainController>.Instance.events : null;
    public static int CanceledTrains => MonoSingleton<TrainController>.Instance.canceledTrains;
    public static int CanceledWoundeds => MonoSingleton<TrainController>.Instance.canceledWoundeds;
    public static int DelayedTrains => MonoSingleton<TrainController>.Instance.delayedTrains;
    public static ActorHolder WoundedHolder => MonoSingleton<TrainController>.Instance.woundedHolder;
    public static ActorHolder PersonelHolder => MonoSingleton<TrainController>.Instance.personelHolder;
    public static ActorBuilding ResourcesDeposit => MonoSingleton<TrainController>.Instance.resourcesDeposit;

    /// <summary>
    /// Returns 0 for the tracks whose spline matches tracksHome and 1 for any other tracks, without
    /// reading the id field.
    /// </summary>
    int GetTracksID(TrainTracks tracks) => tracksHome == tracks ? 0 : 1;

    /// <summary>
    /// mod is 1 for buying and -1 for selling. Buying divides by 1.01 with integer truncation, so
    /// 101 gives 100 and 100 gives 99. Selling multiplies by 1.01, so 100 gives 101.
    /// </summary>
    public static int GetModifiedCost(int cost, bool playerSelling = false)
    {
      int mod = 1;

      if (playerSelling)
        mod *= -1;

      if (mod > 0)
      {
        cost = 100 * cost / (100 + mod);
      }
      else if (mod < 0)
      {
        cost = cost * (100 - mod) / 100;
      }
      return cost;
    }

    /// <summary>
    /// Track ids are given in order to valid tracks: with both valid, home is 0 and front is 1, and
    /// if only the front is valid it gets 0. Both per-frame caches start empty for two tracks.
    /// </summary>
    public override void Awake()
    {
      base.Awake();
      events = new List<TrainArrivalEvent>(10);

      Events.Gameplay.Time.OnMinutePass += OnMinutePassed;

      Events.Gameplay.Train.OnTrainsCanceled += this.CancelTrainsInDataRange;
      Events.Gameplay.Train.OnTrainsDelayed += this.DelayTrainsInDataRange;

      Base.Events.Generic.OnLanguageChanged += this.RefreshTrainNames;

      timeBuilder = new StringBuilder("00:00");

      int stackID = 0;
      if (tracksHome.IsValid)
      {
        for (int i = 0; i < 5; ++i)
          homeTrainsStack.Push(new TrainObject(tracksHome, trainMaxSpeed, trainAcceleration, trainDecceleration, trainArrivalSound, personnelLocomotivePool, resourceLocomotivePool, personnelWagonPool, resourceWagonPool));
        tracksHome.id = stackID++;
      }
      if (tracksFront.IsValid)
      {
        for (int i = 0; i < 5; ++i)
          frontTrainsStack.Push(new TrainObject(tracksFront, trainMaxSpeed, trainAcceleration, trainDecceleration, trainArrivalSound, personnelLocomotivePool, resourceLocomotivePool, personnelWagonPool, resourceWagonPool));
        tracksFront.id = stackID++;
      }

      _thisFrameTrainTimes = new int[] { -1, -1 };
      _stackedCustomTimeSchedule = new KeyValuePair<int, int>[] { new KeyValuePair<int, int>(-1, -1), new KeyValuePair<int, int>(-1, -1) };
    }

    private void Start()
    {
      RefreshTrainNames();
    }

    /// <summary>
    /// Removes the same four handlers Awake added, so a destroyed controller no longer receives
    /// time, train or language events.
    /// </summary>
    public override void OnDestroy()
    {
      base.OnDestroy();

      Events.Gameplay.Time.OnMinutePass -= OnMinutePassed;

      Events.Gameplay.Train.OnTrainsCanceled -= this.CancelTrainsInDataRange;
      Events.Gameplay.Train.OnTrainsDelayed -= this.DelayTrainsInDataRange;
      Base.Events.Generic.OnLanguageChanged -= this.RefreshTrainNames;
    }

    string[] _localisedTrainNames;
    string _lastLanguage;
    /// <summary>
    /// Reads "TrainName_1", "TrainName_2" and so on until a key is missing, and does nothing if the
    /// language has not changed since the last load.
    /// </summary>
    private void RefreshTrainNames()
    {
      if (Base.GameData.CurrentLanguage == _lastLanguage)
        return;

      _lastLanguage = Base.GameData.CurrentLanguage;

      List<string> allNames = new List<string>();
      int nameID = 1;
      while (Base.GameData.Lang.TryGetValue("TrainName_" + (nameID++).ToString(), out string item))
        allNames.Add(item);
      _localisedTrainNames = allNames.ToArray();
    }

    /// <summary>
    /// Disposed trains go back to their track's stack, and i-- keeps the next entry from being
    /// skipped. A Ready train applies due events every frame; once no events remain at all, it
    /// moves to WaitingForLeaving.
    /// </summary>
    private void Update()
    {
      if (GameSave.LoadPending)
        return;
      for (int i = 0; i < trainObjects.Count; ++i)
      {
        if (trainObjects[i].ReadyToDispose)
        {
          GetStackForTracks(trainObjects[i].GetTracksID).Push(trainObjects[i]);
          trainObjects.RemoveAt(i--);
        }
        else if (trainObjects[i].Working)
        {
          trainObjects[i].Update();

          if (trainObjects[i].TrainState == TrainState.Ready)
          {
            InvokeTimeEvent();
            if (events.Count == 0)
              trainObjects[i].SetWaiting(true);
          }
        }
      }
    }

    /// <summary>
    /// Clears both per-frame caches so scheduling in the next frame computes new times.
    /// </summary>
    private void LateUpdate()
    {
      if (GameSave.LoadPending)
        return;
      for (int i = 0; i < _thisFrameTrainTimes.Length; ++i)
      {
        _thisFrameTrainTimes[i] = -1;
        _stackedCustomTimeSchedule[i] = new KeyValuePair<int, int>(-1, -1);
      }
    }

    /// <summary>
    /// Zeroes rest time on every active train, including one parked by
    /// CallTrainImmediatelyAtStation.
    /// </summary>
    public void ForceDeparture()
    {
      for (int i = 0; i < trainObjects.Count; ++i)
        trainObjects[i].ForceDeparture();
    }

    /// <summary>
    /// Adds a generic arrival; with time -1, AddEventEffect picks the track's next arrival time.
    /// </summary>
    public void CallForTrain(string trainArrivalID = "", int tracksID = 0, int time = -1)
    {
      TrainTracks tracks = MonoSingleton<TrainController>.Instance.GetTracksByID(tracksID);
      MonoSingleton<TrainController>.Instance.AddEventEffect(tracks, TrainArrivalEvent.Effect.GenericEvent(trainArrivalID), time);
    }

    /// <summary>
    /// Resources prefer the home track. With time -1, the request first tries to join any train
    /// arriving in the window FindNextShipment checks. If that finds none, AddEventEffect receives
    /// -1 and asks the track's GetNextArrivalTime.
    /// </summary>
    public static void CallToGiveResources(int count, int cost, string resource, int time = -1, string overrideID = null)
    {
      TrainTracks tracks = MonoSingleton<TrainController>.Instance.TryGetTracksHome();
      if (time == -1)
      {
        time = MonoSingleton<TrainController>.Instance.FindNextShipment(DayTimeController.FullDate, true);
      }
      MonoSingleton<TrainController>.Instance.AddEventEffect(tracks, TrainArrivalEvent.Effect.GiveResourcesEffect(count, resource, cost, overrideID), time);
    }

    /// <summary>
    /// Same flow as resources, but preferring the front track.
    /// </summary>
    public static void CallToGivePersonel(int count, int cost, string actorType, string additionalArgs = "", int time = -1)
    {
      TrainTracks tracks = MonoSingleton<TrainController>.Instance.TryGetTracksFront();
      if (time == -1)
      {
        time = MonoSingleton<TrainController>.Instance.FindNextShipment(DayTimeController.FullDate, true);
      }
      MonoSingleton<TrainController>.Instance.AddEventEffect(tracks, TrainArrivalEvent.Effect.GivePersonelEffect(count, actorType, cost, additionalArgs), time);
    }

    /// <summary>
    /// No shipment joining here: time -1 goes straight to the track's GetNextArrivalTime.
    /// </summary>
    public static void CallToGiveWounded(int count, int tracksID = 0, string wound = "", int time = -1)
    {
      TrainTracks tracks = MonoSingleton<TrainController>.Instance.GetTracksByID(tracksID);
      MonoSingleton<TrainController>.Instance.AddEventEffect(tracks, TrainArrivalEvent.Effect.GiveWoundedEffect(count, wound), time);
    }

    /// <summary>
    /// Puts a front-pool train at the station with no event attached; the front stack must not be
    /// empty.
    /// </summary>
    public static void CallTrainImmediatelyAtStation()
    {
      TrainObject train = MonoSingleton<TrainController>.Instance.frontTrainsStack.Pop();
      train.InitializeOnStation();
      MonoSingleton<TrainController>.Instance.trainObjects.Add(train);
    }

    /// <summary>
    /// Returns the locomotive of the active train on the track with the smallest event time, or
    /// null when none is active.
    /// </summary>
    public static TrainCart FindCurrentTrain(int track)
    {
      TrainCart findCart = null;
      int maxTime = int.MaxValue;

      foreach (var item in MonoSingleton<TrainController>.Instance.trainObjects)
      {
        if (item.GetTracksID == track && item.EventTime < maxTime)
        {
          findCart = item.locomotive;
          maxTime = item.EventTime;
        }
      }

      return findCart;
    }

    StringBuilder timeBuilder = null;

    /// <summary>
    /// Travel time of a train on the track, truncated to an int; 0 when the track has no train at
    /// all.
    /// </summary>
    public static int GetTrainArrivalDelayInMinutes(int tracksID)
    {
      TrainObject referenceTrain = FindReferenceTrainOnTracks(tracksID);
      if (referenceTrain != null)
      {

        return (int)referenceTrain.CalculateArrivalTimeFromSpawnToRest();
      }
      else
      {
        return 0;
      }
    }

    /// <summary>
    /// Returns 0 without an instance. Otherwise it returns a scheduled arrival in the join window
    /// on any track, else the next free slot of a track. tracksID 0 selects tracksFront and any
    /// other id selects tracksHome.
    /// </summary>
    public static int GetNextArrivalTime(int tracksID, bool includeArrivalDelay)
    {
      if (MonoSingleton<TrainController>.Instance == null)
        return 0;

      int time = MonoSingleton<TrainController>.Instance.FindNextShipment(DayTimeController.FullDate, includeArrivalDelay);
      if (time == -1)
      {
        // GetNextArrivalTime has its own time cache, but fake arrivals and NeedsDepartureByNow requires FindNextShipment anyway
        time = MonoSingleton<TrainController>.Instance.GetNextArrivalTime(tracksID == 0 ? MonoSingleton<TrainController>.Instance.tracksFront : MonoSingleton<TrainController>.Instance.tracksHome, includeArrivalDelay);
      }
      return time;
    }

    /// <summary>
    /// Expects a train on the track, idle or active; it reads the train without checking for null.
    /// </summary>
    public static int GetTrainArrivalDespawnTimeInMinutes(int tracksID)
    {
      TrainObject referenceTrain = FindReferenceTrainOnTracks(tracksID);
      return (int)referenceTrain.CalculateArrivalTimeToDespawn();
    }

    /// <summary>
    /// Disposes the given locomotive; null is ignored.
    /// </summary>
    public static void DespawnTrain(TrainCart locomotive)
    {
      if (locomotive != null)
      {
        locomotive.Dispose();
      }
    }

    /// <summary>
    /// Same train time and level seed always give the same name; the name list must not be empty,
    /// or the modulo divides by zero.
    /// </summary>
    public static string GetRandomTrainName(int trainTime)
    {
      int trainNameIndex = (int)MonoSingleton<TrainController>.Instance.GetSeedFromTrainTime(trainTime) % MonoSingleton<TrainController>.Instance._localisedTrainNames.Length;
      return MonoSingleton<TrainController>.Instance._localisedTrainNames[trainNameIndex];
    }

    /// <summary>
    /// Seeds Unity's random generator with the name index, draws 1 to 9999, then restores the saved
    /// state so other random draws are unaffected. The number depends only on the name index, so a
    /// given name always gets the same number.
    /// </summary>
    public static int GetRandomTrainNumber(int trainTime)
    {

      int trainNameIndex = (int)MonoSingleton<TrainController>.Instance.GetSeedFromTrainTime(trainTime) % MonoSingleton<TrainController>.Instance._localisedTrainNames.Length;

      var cachedRndState = UnityEngine.Random.state;
      UnityEngine.Random.InitState(trainNameIndex);

      int trainNumber = UnityEngine.Random.Range(1, 10000);

      UnityEngine.Random.state = cachedRndState;

      return trainNumber;
    }

    /// <summary>
    /// Replaces the daily amounts for seven items and the trains per day. It then removes every
    /// scheduled shipment event and schedules today's and tomorrow's trains.
    /// </summary>
    public static void ConfigureDailyShipments(int militaryDraftsDaily, int freightDaily, int foodDaily, int alcoholDaily, int physicalMedicineDaily, int chemicalMedicineDaily, int psychologicalMedicineDaily, int trainsDaily)
    {
      if (MonoSingleton<TrainController>.Instance == null)
        return;
      MonoSingleton<TrainController>.Instance.dailyResourceCount.Clear();
      MonoSingleton<TrainController>.Instance.dailyResourceCount.Add(GameData.Items.military_drafts.id, militaryDraftsDaily);
      MonoSingleton<TrainController>.Instance.dailyResourceCount.Add(GameData.Items.freight.id, freightDaily);
      MonoSingleton<TrainController>.Instance.dailyResourceCount.Add(GameData.Items.food.id, foodDaily);
      MonoSingleton<TrainController>.Instance.dailyResourceCount.Add(GameData.Items.alcohol.id, alcoholDaily);
      MonoSingleton<TrainController>.Instance.dailyResourceCount.Add(GameData.Items.physical_medicine.id, physicalMedicineDaily);
      MonoSingleton<TrainController>.Instance.dailyResourceCount.Add(GameData.Items.chemical_medicine.id, chemicalMedicineDaily);
      MonoSingleton<TrainController>.Instance.dailyResourceCount.Add(GameData.Items.psychological_medicine.id, psychologicalMedicineDaily);
      MonoSingleton<TrainController>.Instance.dailyResourceTrainsCount = trainsDaily;

      MonoSingleton<TrainController>.Instance.ClearResourceShipments();
      MonoSingleton<TrainController>.Instance.ConfigureResourceShipments(0);
      MonoSingleton<TrainController>.Instance.ConfigureResourceShipments(1);
    }

    /// <summary>
    /// Adds level seed and train time with uint wraparound and maps 0 to 1. Then one step shifts
    /// right by one and XORs 0x90000 when the low bit was set; for example 3 becomes 1 ^ 0x90000.
    /// </summary>
    private uint GetSeedFromTrainTime(int trainTime)
    {
      uint seed = (uint)((uint)GameFlowManager.GetLevelSeed() + (uint)trainTime);
      if (seed == 0)
        seed = 1;
      seed = (uint)((seed >> 1) ^ (-(long)(seed & 1) & 0x90000L));
      return seed;
    }

    /// <summary>
    /// Prefers the top idle train of the track's stack, else the first active train on that track,
    /// else null. Callers use it to read speed settings and rest distance.
    /// </summary>
    private static TrainObject FindReferenceTrainOnTracks(int tracksID)
    {
      Stack<TrainObject> trainStack = MonoSingleton<TrainController>.Instance.GetStackForTracks(tracksID);
      TrainObject refTrain = trainStack.Count > 0 ? trainStack.Peek() : null;

      if (refTrain == null)
      {
        for (int i = 0; i < MonoSingleton<TrainController>.Instance.trainObjects.Count; ++i)
        {
          if (MonoSingleton<TrainController>.Instance.trainObjects[i].GetTracksID == tracksID)
          {
            refTrain = MonoSingleton<TrainController>.Instance.trainObjects[i];
            break;
          }
        }
      }
      return refTrain;
    }

    /// <summary>
    /// Any id that is not the home track's id maps to the front stack.
    /// </summary>
    private Stack<TrainObject> GetStackForTracks(int id)
    {
      if (MonoSingleton<TrainController>.Instance.tracksHome.id == id)
        return MonoSingleton<TrainController>.Instance.homeTrainsStack;
      else
        return MonoSingleton<TrainController>.Instance.frontTrainsStack;
    }

    /// <summary>
    /// Needs a train on the track. SetWaiting also updates idle trains, so the idle train's state
    /// follows the waiting flag.
    /// </summary>
    public TrainState GetTrainStateByTrack(int tracksID)
    {
      TrainObject trainObject = FindReferenceTrainOnTracks(tracksID);
      return trainObject.TrainState;
    }

    /// <summary>
    /// Records the delay on the deposit's "delayedRailroad" state, creating the state first if
    /// missing. Uncalled events on the track arriving within the range then shift by delay. Events
    /// keep their list position; only their delay changes.
    /// </summary>
    private void DelayTrainsInDataRange(string name, int track, Vector2 dateRange, int delay)
    {
      int startDate = (int)dateRange.x;
      int endDate = (int)dateRange.y;

      int delayedTrains = 0;
      ActorStateRailroad trainRailroadState = ResourcesDeposit.GetState("delayedRailroad") as ActorStateRailroad;
      if (trainRailroadState == null)
      {
        ResourcesDeposit.AddState("delayedRailroad");
        trainRailroadState = ResourcesDeposit.GetState("delayedRailroad") as ActorStateRailroad;
      }
      trainRailroadState.AddDelay(track, delay, startDate, endDate);

      int nearestTrainID = int.MaxValue;

      for (int i = 0; i < events.Count; ++i)
      {
        TrainArrivalEvent ev = events[i];

        if (!ev.called && ev.ArrivalTime >= startDate && ev.ArrivalTime <= endDate && ev.track == track)
        {
          ++delayedTrains;

          // A negative delay pulls arrivals earlier. If the new time is closer than the travel
          // time, it is clamped: now 530, arrival 600, delay -60 and travel 15 give 540, which is
          // too close, so 530+15+2 = 547.
          int futureArrivalDelay = ev.ArrivalTime + delay;

          if (delay < 0)
          {
            int foundArrivalDelay = GetTrainArrivalDelayInMinutes(track);
            if ((foundArrivalDelay > 0) && (futureArrivalDelay - DayTimeController.FullDate < foundArrivalDelay))
            {
              futureArrivalDelay = DayTimeController.FullDate + foundArrivalDelay + 2; // two mins to have an arrival
            }
          }

          // Storing the offset from time keeps ArrivalTime equal to the computed arrival.
          ev.delay = futureArrivalDelay - ev.time;
          events[i] = ev;
        }


        // Scans every event, changed or not, for the earliest arrival to report; -1 when the list
        // is empty.
        if (ev.ArrivalTime < nearestTrainID)
        {
          nearestTrainID = ev.ArrivalTime;
        }

      }

      MonoSingleton<TrainController>.Instance.delayedTrains = delayedTrains;

      if (nearestTrainID == int.MaxValue)
        nearestTrainID = -1;
      Events.Gameplay.Train.OnCall.Invoke(nearestTrainID);

    }

    /// <summary>
    /// Cancels uncalled events on the track arriving within the inclusive range. Their counts
    /// replace the cancel totals, and their costs are refunded. The reported next arrival ignores
    /// the cancelled ones.
    /// </summary>
    private void CancelTrainsInDataRange(string name, int track, int startDate, int endDate)
    {
      PlayerGameAgent playerAgent = Base.PlayersManager.GetPlayerAgent(Base.Player.Human) as PlayerGameAgent;
      int canceledTrains = 0;
      int canceledWoundeds = 0;

      int nearestTrainID = int.MaxValue;

      for (int i = 0; i < events.Count; ++i)
      {
        TrainArrivalEvent ev = events[i];
        if (!ev.called && ev.ArrivalTime >= startDate && ev.ArrivalTime <= endDate && ev.track == track)
        {
          ++canceledTrains;

          if (ev.effect.type == TrainArrivalEvent.Type.Wounded)
          {
            canceledWoundeds += (ev.effect.intArgs);
          }

          if (ev.effect.cost > 0)
          {
            // Personnel costs return to "hiring_pts" and all other costs to "military_drafts".
            string key = ev.effect.type == TrainArrivalEvent.Type.Personel ? "hiring_pts" : "military_drafts";
            playerAgent.Resources[key] = playerAgent.Resources[key] + ev.effect.cost;
          }

          ev.cancelled = true;
          events[i] = ev;
        }

        else if (ev.ArrivalTime < nearestTrainID)
        {
          nearestTrainID = events[i].ArrivalTime;
        }

      }

      MonoSingleton<TrainController>.Instance.canceledTrains = canceledTrains;
      MonoSingleton<TrainController>.Instance.canceledWoundeds = canceledWoundeds;

      if (nearestTrainID == int.MaxValue)
        nearestTrainID = -1;
      Events.Gameplay.Train.OnCall.Invoke(nearestTrainID);
    }

    /// <summary>
    /// Scans from the end so removals keep unvisited indices. Each minute takes at most one train
    /// per track. Other due events that are not yet marked spawned wait for a later minute.
    /// </summary>
    private void OnMinutePassed(int hour, int minute)
    {
      int time = DayTimeController.FullDate;

      TrainObject spawnedHomeTrain = null;
      TrainObject spawnedFrontTrain = null;

      for (int i = events.Count - 1; i >= 0; --i)
      {
        TrainArrivalEvent ev = events[i];
        if (!ev.spawned && ev.ArrivalTime - GetTrainArrivalDelayInMinutes(ev.track) <= time)
        {
          if (ev.cancelled)
          {
            events.RemoveAt(i--);
          }
          else
          {
            // Marks every event sharing this arrival time as called, on either track. The OR of
            // their types picks the cart pools.
            TrainArrivalEvent.Type arriveTypes = this.MarkEventsCalled(events[i].ArrivalTime);

            if (tracksHome.IsValid && tracksHome.id == events[i].track && spawnedHomeTrain == null)
            {
              spawnedHomeTrain = homeTrainsStack.Pop();
              spawnedHomeTrain.Initialize(ev.ArrivalTime, arriveTypes);
              this.trainObjects.Add(spawnedHomeTrain);
              this.MarkEventsSpawned(ev.ArrivalTime, ev.track);
            }
            else if (tracksFront.IsValid && tracksFront.id == events[i].track && spawnedFrontTrain == null)
            {
              spawnedFrontTrain = frontTrainsStack.Pop();
              spawnedFrontTrain.Initialize(ev.ArrivalTime, arriveTypes);
              this.trainObjects.Add(spawnedFrontTrain);
              this.MarkEventsSpawned(ev.ArrivalTime, ev.track);
            }
          }
        }
      }

      // At midnight the next day's shipment trains are scheduled, keeping one day scheduled ahead.
      if (hour == 0 && minute == 0)
      {
        ConfigureResourceShipments(1);
      }
    }

    /// <summary>
    /// Applies every non-cancelled event that is due, on any track, regardless of which train
    /// triggered it. Iterating backwards keeps indices valid while ProcessEvent removes entries.
    /// </summary>
    private void InvokeTimeEvent()
    {
      int time = DayTimeController.FullDate;
      for (int i = events.Count - 1; i >= 0; --i)
      {
        TrainArrivalEvent ev = events[i];
        if (!ev.cancelled && ev.ArrivalTime <= time)
        {
          ProcessEvent(i);
        }
      }
    }


    /// <summary>
    /// Sums counts of all events whose strArgs matches, whatever their type or cancelled state.
    /// </summary>
    public int GetReservedCount(string index)
    {
      int resrevedCount = 0;

      foreach (var item in events)
      {
        TrainArrivalEvent ev = item;
        if (!string.IsNullOrEmpty(ev.effect.strArgs) && ev.effect.strArgs.Equals(index))
        {
          resrevedCount += ev.effect.intArgs;
        }
      }

      return resrevedCount;
    }

    /// <summary>
    /// Applies the effect, removes the event, then reports the next arrival as events[0]. It
    /// reports -1 when nothing remains or only cancelled events remain.
    /// </summary>
    private void ProcessEvent(int index)
    {
      TrainArrivalEvent ev = events[index];

      TrainArrivalEvent.Effect curEffect = ev.effect;

      switch (ev.effect.type)
      {
        case TrainArrivalEvent.Type.Resources:
          GiveResource(curEffect.intArgs, curEffect.strArgs, ev.track, ev.ArrivalTime);
          break;
        case TrainArrivalEvent.Type.Personel:
          GivePersonnel(curEffect.intArgs, curEffect.strArgs, ev.track, ev.ArrivalTime, curEffect.addArgs);
          break;
        case TrainArrivalEvent.Type.Wounded:
          GiveWounded(curEffect.intArgs, curEffect.strArgs, ev.track, ev.ArrivalTime);
          break;
        case TrainArrivalEvent.Type.Generic:
          Events.Gameplay.Train.OnEmptyTrainArrived.Invoke(ev.track);
          break;
      }

      events.RemoveAt(index);

      bool allSheduledEffectsCanceled = true;
      for (int i = 0; i < events.Count; i++)
      {
        if (!events[i].cancelled)
        {
          allSheduledEffectsCanceled = false;
          break;
        }
      }

      if (allSheduledEffectsCanceled)
        Events.Gameplay.Train.OnCall.Invoke(-1);
      else
        Events.Gameplay.Train.OnCall.Invoke(events[0].ArrivalTime);

      Events.Gameplay.Train.OnArrival.Invoke(curEffect.arrivalID);
    }

    /// <summary>
    /// Resources is 0, so starting from it adds no bits; the result is the OR of all matching
    /// types.
    /// </summary>
    private TrainArrivalEvent.Type MarkEventsCalled(int eventArriveTime)
    {
      TrainArrivalEvent.Type result = TrainArrivalEvent.Type.Resources;
      for (int i = 0; i < events.Count; ++i)
      {
        if (events[i].ArrivalTime == eventArriveTime)
        {
          TrainArrivalEvent ev = events[i];
          ev.called = true;
          events[i] = ev;
          result |= events[i].effect.type;
        }
      }

      return result;
    }

    /// <summary>
    /// Unlike MarkEventsCalled, this also matches the track, so events of the other track at the
    /// same time can still spawn their own train.
    /// </summary>
    private void MarkEventsSpawned(int eventArriveTime, int trackID)
    {
      for (int i = 0; i < events.Count; ++i)
      {
        if (events[i].ArrivalTime == eventArriveTime && events[i].track == trackID)
        {
          TrainArrivalEvent ev = events[i];
          ev.spawned = true;
          events[i] = ev;
        }
      }
    }

    /// <summary>
    /// The listener event runs before the amount is added to the human player's resources.
    /// </summary>
    private void GiveResource(int count, string resource, int track, int time)
    {
      Events.Gameplay.Train.OnResourceBought.Invoke(resource, count, track);
      PlayerHuman player = PlayersManager.GetPlayerAgent<PlayerHuman>(Player.Human);
      player.Resources.ChangeAmount(resource, count);
    }

    /// <summary>
    /// Creates count actors of the type, unless additionalArgs is "dummy_dont_spawn". Medics bring
    /// their partner. Workers get assigned: doctors to no building, others to the default staff
    /// building type. A scout_t1 leader brings base_scout_count members. Every created actor boards
    /// a cart, and OnActorBought reports the requested count even when nothing was spawned.
    /// </summary>
    private void GivePersonnel(int count, string actorType, int track, int time, string additionalArgs = "")
    {
      PlayerHuman player = PlayersManager.GetPlayerAgent<PlayerHuman>(Player.Human);
      ActorBuilding hospital = player.Actors.FindDefaultStaffBuilding();

      List<ActorHuman> actors = ObjectPool.GetFromGenericPool<List<ActorHuman>>();

      if (additionalArgs != "dummy_dont_spawn")
      {
        for (int i = 0; i < count; ++i)
        {
          ActorHuman actor = player.Actors.CreateRandomActor(actorType);
          actors.Add(actor);

          ActorHuman partner = null;
          if (actor.IsJob("medic"))
          {
            partner = actor.GetSideData<ActorSideDataMedicTeam>().Partner;
            actors.Add(partner);
          }

          if (actorType == GameData.Units.scout_member_t1.id_no_tier && additionalArgs != "")
          {
            actor.SetStringParam("LeaderName", additionalArgs);
          }

          ActorSideDataWorker actorWorkerData = actor.GetSideData<ActorSideDataWorker>();
          if (actorWorkerData)
          {
            if (actor.IsJob("doctor"))
              actorWorkerData.AssignBuilding(null, true);
            else
              actorWorkerData.AssignBuilding(hospital.TypeNoTier, true);
          }

          PutActorInTrainCart(actor, track);
          if (partner != null)
          {
            PutActorInTrainCart(partner, track);
          }

          if (actorType == GameData.Units.scout_t1.id)
          {
            int spawnedScoutCount = GameData.Etc.scouting.base_scout_count_int;

            actor.SetParamModifier("AwaitingCount", spawnedScoutCount);

            for (int j = 0; j < GameData.Etc.scouting.base_scout_count_int; j++)
            {
              ActorHuman scoutMemeber = player.Actors.CreateRandomActor(GameData.Units.scout_member_t1.id_no_tier);
              actors.Add(scoutMemeber);

              scoutMemeber.SetStringParam("LeaderName", actor.ToStringShort());

              PutActorInTrainCart(scoutMemeber, track);
            }
          }
        }


        // Announces each actor collected, including partners and scout members.
        foreach (var item in actors)
        {
          Events.Gameplay.Train.OnPersonelActorBought.Invoke(item, track);
        }
      }

      Events.Gameplay.Train.OnActorBought.Invoke(actorType, count);

      ObjectPool.ReturnToGenericPool(actors);

      Base.Events.Generic.Communicate.OnIssue.Invoke(this);
    }

    /// <summary>
    /// Tries a cart on the given track, then on the other one. With no cart available the actor is
    /// created but boards nothing.
    /// </summary>
    private void PutActorInTrainCart(ActorHuman actor, int track)
    {
      TrainCart trainCart = GetTrainRandomCart(track);
      if (trainCart == null)
      {
        int tryGetOtherCart = track == 0 ? 1 : 0;
        trainCart = GetTrainRandomCart(tryGetOtherCart);
      }
      if (trainCart == null)
      {
        return;
      }

      ActorHolder trainActorHolder = trainCart.Holder;
      HolderSlot freeSlot = trainActorHolder.FindEmptySlot(actor, SlotType.Special);
      trainActorHolder.ActorEnter(actor, freeSlot);
    }

    /// <summary>
    /// Each wounded soldier boards a random cart on the track or, failing that, the other track. If
    /// neither has a cart, the soldier is still created but is not placed or announced.
    /// </summary>
    private void GiveWounded(int count, string wound, int track, int time)
    {
      Events.Gameplay.Train.OnWoundedCome.Invoke(count);

      PlayerHuman player = PlayersManager.GetPlayerAgent<PlayerHuman>(Player.Human);

      for (int i = 0; i < count; ++i)
      {
        ActorHuman actor = player.Actors.CreateRandomActor("soldier", true, wound);

        TrainCart trainCart = GetTrainRandomCart(track);
        if (trainCart == null)
        {
          trainCart = GetTrainRandomCart(track == 1 ? 0 : 1);
          // two for loops every time :-(
          if (trainCart == null)
          {
            Debug.LogError("Found no train cart for some reason!");
            continue;
          }
        }

        ActorHolder trainActorHolder = trainCart.Holder;

        HolderSlot freeSlot = trainActorHolder.FindEmptySlot(actor, SlotType.Special);

        trainActorHolder.ActorEnter(actor, freeSlot);

        Events.Gameplay.Train.OnWoundedActorCome.Invoke(actor, track);
      }

      Base.Events.Generic.Communicate.OnIssue.Invoke(this);
    }

    /// <summary>
    /// With exactly one active train, that train is used whatever its track or state. Otherwise it
    /// picks the first train on the track that is Ready or WaitingForLeaving, or returns null.
    /// </summary>
    public TrainCart GetTrainRandomCart(int track)
    {
      if (trainObjects.Count == 1)
      {
        return trainObjects[0].GetRandomCart();
      }
      else
      {
        foreach (var item in trainObjects)
        {
          if (item.GetTracksID == track)
          {
            if (item.TrainState == TrainState.Ready || item.TrainState == TrainState.WaitingForLeaving)
            {
              return item.GetRandomCart();
            }
          }
        }
      }

      return null;
    }

    /// <summary>
    /// Applies the flag to active trains on the track and to every idle train in that track's
    /// stack, so later spawns keep the same waiting state. Track 0 selects the home stack and any
    /// other id selects the front stack.
    /// </summary>
    public void SetWaiting(int track, bool waiting)
    {
      foreach (var item in trainObjects)
      {
        TrainState state = item.TrainState;

        if (item.GetTracksID == track)
        {
          item.SetWaiting(waiting);
        }
      }

      if (track == 0)
      {
        foreach (var item in MonoSingleton<TrainController>.Instance.homeTrainsStack)
        {
          item.SetWaiting(waiting);
        }
      }
      else
      {
        foreach (var item in MonoSingleton<TrainController>.Instance.frontTrainsStack)
        {
          item.SetWaiting(waiting);
        }
      }
    }

    /// <summary>
    /// Time -1 takes the track's next slot. A custom time moves after a same-track event up to 120
    /// minutes earlier: with an event at 550, 600 becomes 670. A later event within 120 minutes is
    /// delayed instead: with a request at 600, an event at 650 gets 70 more delay and arrives at
    /// 720.
    /// </summary>
    private void AddEventEffect(TrainTracks track, TrainArrivalEvent.Effect effect, int time = -1)
    {
      if (time == -1)
      {
        time = GetNextArrivalTime(track);
      }
      else
      {
        int curTrackID = GetTracksID(track);
        if (this._stackedCustomTimeSchedule[curTrackID].Key == time)
        {
          time = this._stackedCustomTimeSchedule[curTrackID].Value;
        }
        else
        {
          int initialTime = time;
          int alterenativeTime = time;
          for (int i = 0; i < events.Count; ++i)
          {
            TrainArrivalEvent ev = events[i];
            if (ev.track == curTrackID)
            {
              if (ev.ArrivalTime < time && ev.ArrivalTime + SAME_TRACKS_TRAINS_DELAY >= time)
              {
                time = ev.ArrivalTime + SAME_TRACKS_TRAINS_DELAY;
                alterenativeTime = time;
              }
              else if (ev.ArrivalTime > alterenativeTime && ev.ArrivalTime < alterenativeTime + SAME_TRACKS_TRAINS_DELAY)
              {
                int alternativeDelay = ev.delay;
                alternativeDelay += alterenativeTime + SAME_TRACKS_TRAINS_DELAY - ev.ArrivalTime;
                ev.delay = alternativeDelay;
                events[i] = ev;
                alterenativeTime = ev.ArrivalTime;
              }
            }
          }

          // Caches the adjustment so further requests for the same time this frame join the same
          // train.
          this._stackedCustomTimeSchedule[curTrackID] = new KeyValuePair<int, int>(initialTime, time);
        }
      }

      events.Add(new TrainArrivalEvent(time, track.id, effect));

      // Keeps the list ascending, then reports the earliest arrival. List.Sort is unstable, so
      // events with equal times may change order.
      events.Sort(_arrivalsComparer);

      Events.Gameplay.Train.OnCall.Invoke(events[0].ArrivalTime);
    }

    /// <summary>
    /// The result is cached per frame. The track's "delayedRailroad" delay is added only when
    /// travel delay is included and the result is positive.
    /// </summary>
    private int GetNextArrivalTime(TrainTracks tracks, bool includeArrivalDelay = true)
    {
      int trackID = GetTracksID(tracks);
      if (this._thisFrameTrainTimes[trackID] > -1)
        return this._thisFrameTrainTimes[trackID];

      int result = FindBestTrainTimeForTracks(tracks, includeArrivalDelay);

      if (includeArrivalDelay && result > 0)
      {

        ActorStateRailroad trainRailroadState = ResourcesDeposit.GetState("delayedRailroad") as ActorStateRailroad;
        if (trainRailroadState != null)
        {
          result += trainRailroadState.GetDelayForTrack(trackID);
        }
      }

      this._thisFrameTrainTimes[trackID] = result;
      return result;
    }

    /// <summary>
    /// Sums scheduled amounts of one resource arriving at or before the time, cancelled events
    /// included.
    /// </summary>
    public int GetResourceFromArrivalsInTime(string resource, int time)
    {
      int result = 0;
      foreach (var item in events)
      {
        TrainArrivalEvent ev = item;
        if (ev.effect.type == TrainArrivalEvent.Type.Resources && ev.effect.strArgs == resource && ev.ArrivalTime <= time)
        {
          result += ev.effect.intArgs;
        }
      }
      return result;
    }

    /// <summary>
    /// Looks 120 minutes ahead, then returns the first event on any track whose arrival lies in the
    /// next 120-minute window. With the delay included, the window shifts by that event's travel
    /// time. Returns -1 when none is found.
    /// </summary>
    private int FindNextShipment(int time, bool includeArrivalDelay = false)
    {
      time += SAME_TRACKS_TRAINS_DELAY;
      for (int i = 0; i < events.Count; ++i)
      {
        if (includeArrivalDelay)
        {
          int trainDelay = GetTrainArrivalDelayInMinutes(events[i].track);
          if (events[i].ArrivalTime >= time + trainDelay && events[i].ArrivalTime < time + trainDelay + SAME_TRACKS_TRAINS_DELAY)
          {
            return events[i].ArrivalTime;
          }
        }
        else
        {
          if (events[i].ArrivalTime >= time && events[i].ArrivalTime < time + SAME_TRACKS_TRAINS_DELAY)
          {
            return events[i].ArrivalTime;
          }
        }
      }
      return -1;
    }

    /// <summary>
    /// The window starts 120 minutes from now, shifted by travel time when the delay is included.
    /// With now 480 and travel 15, the window is 615 to 735, and an event at 700 is joined. Without
    /// a match, the result is now+240, which is 720, or -1 without the delay.
    /// </summary>
    private int FindBestTrainTimeForTracks(TrainTracks tracks, bool includeArrivalDelay = true)
    {
      int time = DayTimeController.FullDate + SAME_TRACKS_TRAINS_DELAY;

      for (int i = 0; i < events.Count; ++i)
      {
        if (tracks == events[i].track)
        {
          if (includeArrivalDelay)
          {
            int trainDelay = GetTrainArrivalDelayInMinutes(events[i].track);
            if (events[i].ArrivalTime >= time + trainDelay && events[i].ArrivalTime < time + trainDelay + SAME_TRACKS_TRAINS_DELAY)
            {
              return events[i].ArrivalTime;
            }
          }
          else
          {
            if (events[i].ArrivalTime >= time && events[i].ArrivalTime < time + SAME_TRACKS_TRAINS_DELAY)
            {
              return events[i].ArrivalTime;
            }
          }
        }
      }

      if (includeArrivalDelay)
        return time + SAME_TRACKS_TRAINS_DELAY;
      else
        return -1;
    }

    /// <summary>
    /// Finds the first event at least its travel time away, which is still joinable. If none is
    /// found, the time defaults to now. Then it collects every event with that arrival time on both
    /// tracks, or returns null when none matches.
    /// </summary>
    public List<TrainArrivalEvent> FindNextTrain()
    {
      int time = DayTimeController.FullDate;
      nextTrainEvents.Clear();

      int nextDateWhenTrainArrives = time;
      for (int i = 0; i < events.Count; ++i)
      {
        if (events[i].ArrivalTime >= time)
        {
          if (events[i].ArrivalTime - time >= GetTrainArrivalDelayInMinutes(events[i].track))
          {
            nextDateWhenTrainArrives = events[i].ArrivalTime;
            break;
          }
        }
      }

      for (int i = 0; i < events.Count; ++i)
      {
        if (events[i].ArrivalTime == nextDateWhenTrainArrives)
        {
          nextTrainEvents.Add(events[i]);
        }
      }

      if (nextTrainEvents.Count > 0)
      {
        return nextTrainEvents;
      }

      return null;
    }

    /// <summary>
    /// Earliest arrival on the track at or after now, optionally skipping arrivals closer than the
    /// travel time; 0 when none.
    /// </summary>
    public int FindNextTrainTime(int track, bool includeArrivalDelay = true)
    {
      int curTime = DayTimeController.FullDate;
      for (int i = 0; i < events.Count; ++i)
      {
        if (events[i].track == track)
        {
          if (events[i].ArrivalTime >= curTime)
          {
            if (!includeArrivalDelay 
              || (events[i].ArrivalTime - curTime >= GetTrainArrivalDelayInMinutes(track)))
            {

              return events[i].ArrivalTime;
            }
          }
        }
      }

      return 0;
    }

    /// <summary>
    /// Orders events by ArrivalTime ascending; equal times compare as equal.
    /// </summary>
    private class ArrivalsComparer : IComparer<TrainArrivalEvent>
    {
        public int Compare(TrainArrivalEvent x, TrainArrivalEvent y)
        {
            if (x.ArrivalTime > y.ArrivalTime)
            {
                return 1;
            }
            else if (x.ArrivalTime < y.ArrivalTime)
            {
                return -1;
            }
            else
            {
                return 0;
            }
        }
    }

    /// <summary>
    /// Falls back to the front track, which may itself be invalid.
    /// </summary>
    private TrainTracks TryGetTracksHome()
    {
      if (tracksHome.IsValid)
        return tracksHome;

      return tracksFront;
    }

    private TrainTracks TryGetTracksFront()
    {
      if (tracksFront.IsValid)
        return tracksFront;

      return tracksHome;
    }

    /// <summary>
    /// Id 0 selects home and any other id selects front, each with fallback to the other track.
    /// </summary>
    private TrainTracks GetTracksByID(int id)
    {
      if (id == 0)
        return TryGetTracksHome();
      else
        return TryGetTracksFront();
    }

    #region ResourcesPerDay
    /// <summary>
    /// Removes every daily shipment event whatever its state; i-- revisits the index that shifted
    /// down.
    /// </summary>
    private void ClearResourceShipments()
    {
      for (int i = 0; i < events.Count; i++)
      {
        if (events[i].effect.arrivalID == "resourceShipment")
        {
          events.RemoveAt(i--);
        }
      }
    }
    /// <summary>
    /// Schedules one day of shipment trains, offset by dayOffset days from today; no trains per day
    /// means no schedule.
    /// </summary>
    private void ConfigureResourceShipments(int dayOffset)
    {

      if (dailyResourceTrainsCount == 0)
        return;

      // Splits the day into equal slots, each train near its slot's middle: with 3 trains, slots
      // are 480 minutes and trains aim at 240, 720 and 1200. Each gets an offset from -30 to 29.
      int deltaTime = 1440 / dailyResourceTrainsCount;
      remainingResourcseThisDay.Clear();
      foreach (var item in dailyResourceCount)
      {
        remainingResourcseThisDay.Add(item.Key, item.Value);
      }

      int schedule = deltaTime / 2;
      int year = DayTimeController.Year;
      int day = DayTimeController.Month;
      int month = DayTimeController.Day;
      for (int i = 0; i < dailyResourceTrainsCount; ++i)
      {
        int scheduleDelay = UnityEngine.Random.Range(-30, 30);

        int evTim = schedule + (i * deltaTime) + scheduleDelay;

        resourcesToArrive.Clear();


        foreach (var item in dailyResourceCount)
        {
          // Each resource draws its own offset to vary its share.
          scheduleDelay = UnityEngine.Random.Range(-30, 30);

          int resoureCount;
          // The last train gets the remainder, so the shares add up to the daily amount.
          if (i == dailyResourceTrainsCount - 1)
            resoureCount = remainingResourcseThisDay[item.Key];
          else
          {
            resoureCount = dailyResourceCount[item.Key] / dailyResourceTrainsCount;
            // Each other train gets an equal share plus a jitter term: a daily 90 with offset 16
            // gives 30 + 90*16/1440 = 31.
            resoureCount += (int)(dailyResourceCount[item.Key] * scheduleDelay / 1440f);
          }
          remainingResourcseThisDay[item.Key] = remainingResourcseThisDay[item.Key] - resoureCount;

          resourcesToArrive.Add(item.Key, resoureCount);
        }

        // Builds a date for today from DayTimeController's calendar values, then adds the offset
        // days.
        evTim = Base.RealTimeUtility.CreateDate(year, day, month, evTim / 60, evTim % 60);
        evTim += dayOffset * Base.RealTimeUtility.DayToMinutes;

        // Trains less than 60 minutes ahead are dropped, and their shares are not passed on. Only
        // positive amounts become free events, which AddEventEffect may still move.
        if (evTim > DayTimeController.FullDate + 60)
        {
          foreach (var item in resourcesToArrive)
          {
            if (item.Value > 0)
              CallToGiveResources(item.Value, 0, item.Key, evTim, "resourceShipment");
          }
        }
      }
    }
    #endregion


    /// <summary>
    /// Copies the event list, the state of every active train and the daily shipment configuration.
    /// </summary>
    public static void GetDataForSave(out TrainArrivalEvent[] events, out LevelGameSaveContainer.TrainObjectData[] trainsData, out LevelGameSaveContainer.TrainShipmentData shipmentData)
    {
      events = MonoSingleton<TrainController>.Instance.events.ToArray();

      trainsData = new LevelGameSaveContainer.TrainObjectData[MonoSingleton<TrainController>.Instance.trainObjects.Count];
      for (int i = 0; i < trainsData.Length; ++i)
      {
        trainsData[i] = MonoSingleton<TrainController>.Instance.trainObjects[i].GetSaveData();
      }

      shipmentData = new LevelGameSaveContainer.TrainShipmentData(){
        dly = SpecificPairUtility.FromDictionary(MonoSingleton<TrainController>.Instance.dailyResourceCount),
        rem = SpecificPairUtility.FromDictionary(MonoSingleton<TrainController>.Instance.remainingResourcseThisDay),
        rta = SpecificPairUtility.FromDictionary(MonoSingleton<TrainController>.Instance.resourcesToArrive),
        dTC = MonoSingleton<TrainController>.Instance.dailyResourceTrainsCount
      };
    }

    /// <summary>
    /// Replaces the events and takes a pooled train from the saved track's stack for each saved
    /// train. Track id 0 uses home and any other id uses front. Shipment data is optional; when it
    /// is absent, the current shipment configuration stays.
    /// </summary>
    public static void ApplyDataFromSave(TrainArrivalEvent[] events, LevelGameSaveContainer.TrainObjectData[] trainsData, LevelGameSaveContainer.TrainShipmentData shipmentData)
    {
      MonoSingleton<TrainController>.Instance.events = new List<TrainArrivalEvent>(events);
      if (events.Length > 0)
        Events.Gameplay.Train.OnCall.Invoke(events[0].ArrivalTime);

      for (int i = 0; i < trainsData.Length; ++i)
      {
        TrainObject newTrain = (trainsData[i].tracksID == 0) ? MonoSingleton<TrainController>.Instance.homeTrainsStack.Pop() : MonoSingleton<TrainController>.Instance.frontTrainsStack.Pop();
        newTrain.SetDataFromSave(trainsData[i]);
        MonoSingleton<TrainController>.Instance.trainObjects.Add(newTrain);
        newTrain.OnLoad();
      }

      if (shipmentData == null || shipmentData.dly == null)
        return;
      MonoSingleton<TrainController>.Instance.dailyResourceCount = SpecificPairUtility.ToDictionary(shipmentData.dly);
      MonoSingleton<TrainController>.Instance.remainingResourcseThisDay = SpecificPairUtility.ToDictionary(shipmentData.rem);
      MonoSingleton<TrainController>.Instance.resourcesToArrive = SpecificPairUtility.ToDictionary(shipmentData.rta);
      MonoSingleton<TrainController>.Instance.dailyResourceTrainsCount = shipmentData.dTC;

    }

    /// <summary>
    /// Refunds every cost in the saved events to the human player, using the same resource keys as
    /// cancelling.
    /// </summary>
    public static void ApplyDataCancelFromSave(TrainArrivalEvent[] events, LevelGameSaveContainer.TrainObjectData[] trainsData)
    {
      PlayerGameAgent playerAgent = Base.PlayersManager.GetPlayerAgent(Base.Player.Human) as PlayerGameAgent;
      foreach (var item in events)
      {
        TrainArrivalEvent ev = item;
        if (ev.effect.cost > 0)
        {
          string key = ev.effect.type == TrainArrivalEvent.Type.Personel ? "hiring_pts" : "military_drafts";
          playerAgent.Resources[key] += ev.effect.cost;
        }
      }
    }
  }
}
