/*
 * Moves an actor either with Unity's NavMeshAgent or along a Bezier spline. Update must be called
 * every frame: UpdateNavmesh returns early while a spline is set, and UpdateSpline returns when
 * none is, so only one mode runs. MoveTo clears the spline and re-enables the agent, while
 * MoveBySpline disables the agent and places the transform on the terrain. SetBaseMovementSpeed
 * sets the agent speed and the look-ahead distance that spline braking and obstacle raycasts use.
 * ToggleMovement pauses either mode.
 */
using UnityEngine;
using UnityEngine.AI;
using Base;

namespace FieldHospital {
	public class NavAgentNative : INavAgent {
		private float _agentSize;
		private float _baseMovementSpeed;
		private float _currentSpeed;
		private readonly Transform transform;

		public float MaxSpeed { get { return _baseMovementSpeed; } }
		public int AreaMask { get { return NavAgent.areaMask; } }
		public float Radius { get { return NavAgent.radius; } }

		public NavMeshAgent NavAgent { get; private set; }

		/// <summary>
		/// Gives Infinity or NaN when the agent speed is zero.
		/// </summary>
		public float SpeedAnimationLerp {
			get { return CurrentSpeed / NavAgent.speed; }
		}
		
		/// <summary>
		/// In spline mode the agent is disabled, so the toggle is read from _splineMovementDisabled
		/// instead.
		/// </summary>
		public bool MovementToggled { 
			get {
				if(!MovingBySpline) {
					return NavAgent.enabled;
				} else {
					return !_splineMovementDisabled;
				}
			} 
		}
		
		
		private BezierSpline _currentSpline;
		private float _splineSpeed;
		private float _splineProgress;
		private float _splineTarget;
		private float _splineDirection;
		
		private float _fullSpeedAccelerationDistance;
		private bool _splineMovementDisabled;

		private int _terrainLayer;
		private int _actorLayer;

		public float SplineProgress { get { return _splineProgress; } }
		/// <summary>
		/// Fraction of the spline covered. With no spline it divides by 1 and returns the raw
		/// progress.
		/// </summary>
		public float SplineLerp { get { return _splineProgress / (_currentSpline == null ? 1f : _currentSpline.GetTotalLength()); } }
		public float CurrentSpeed { get { return MovingBySpline ? Mathf.Abs(_splineSpeed) : _currentSpeed; } }
		public bool MovingBySpline { get { return _currentSpline != null; } }
		public string CurrentSplineName { get { return !MovingBySpline ? "" : _currentSpline.SerializationName; } }
		public float CurrentSplineSpeed { get { return _splineSpeed; } }
		public float CurrentSplineTarget { get { return _splineTarget; } }
		public bool PathPending { get { return NavAgent.pathPending; } }
		public bool MovementPaused { get { return NavAgent.isStopped; } }
		

		private float _lastAngularSpeed;
		private Vector3 _prevPos;
		private float _prevRot;
		private Vector3 _moveDestination;
		private float _stoppingTimer;
		private float offsetX = -1;
		private bool _lastRaycastResult;
		/// <summary>
		/// Lateral position across wide splines, kept within [-1, 1].
		/// </summary>
		public float MovingOffsetX { get { return offsetX; } set { offsetX = Mathf.Clamp(value, -1, 1); } }

		/// <summary>
		/// Falls back to 0.5 without an agent. SetBaseMovementSpeed adds this on top of the radius.
		/// </summary>
		private float PhysicalSize {
			get {
				if(!NavAgent) {
					return 0.5f;
				}
				
				return NavAgent.radius;
			}
		}

		/// <summary>
		/// Layer masks are built by bit shift. An xOffset below -0.5, including the default -1, is
		/// replaced by a random value in [0.5, 1], while 0.2 is kept.
		/// </summary>
		public NavAgentNative(Transform transform, NavMeshAgent navAgent, int WALKABLE_NAV_MESH, float xOffset = -1) {
			this.transform = transform;
			NavAgent = navAgent;
			navAgent.areaMask = WALKABLE_NAV_MESH;
			_agentSize = navAgent.radius;
			_terrainLayer = 1 << LayerMask.NameToLayer("Terrain");
			_actorLayer = 1 << LayerMask.NameToLayer("Actor");
			MovingOffsetX = xOffset < -0.5f ? UnityEngine.Random.Range(0.5f, 1f) : xOffset;
		}

		private void UpdateNavmesh() {
			if(_currentSpline != null) {
				return;
			}

			// Off the navmesh or stopped, speed reads 0 and the stop check is skipped.
			if(!NavAgent.isOnNavMesh || NavAgent.isStopped) {
				_currentSpeed = 0;
				return;
			}

			_currentSpeed = NavAgent.velocity.magnitude;

			var pos = transform.position;
			// Degrees per second derived from the yaw change since the last frame.
			_lastAngularSpeed = (_prevRot - transform.eulerAngles.y) / Time.deltaTime;
			_prevPos = pos;
			_prevRot = transform.eulerAngles.y;

			ProcessStopping();
		}

		private void UpdateSpline() {
			if(_currentSpline == null)
				return;
			
			float nextSpeed;
			bool endOfPathInstruction;
			BezierSpline4PointWide narrowSpline = _currentSpline as BezierSpline4PointWide;

			// When moving forward on four-point splines, the next part's w (or u) lowers the
			// target speed. With w = 0.3 the target is 0.7 times the agent speed. Moving backward
			// always uses full speed and no end instruction.
			if(_splineDirection>0 && _currentSpline is BezierSpline4Point) {
				var lastPoint = ((BezierSpline4Point)_currentSpline).GetNextPartEnd(_splineProgress, out float bezierDistanceCovered, out endOfPathInstruction);
				nextSpeed = 1f - lastPoint.w;
			} else if(_splineDirection>0 && narrowSpline != null) {
				var lastPoint = narrowSpline.GetNextPartEnd(_splineProgress, out float bezierDistanceCovered, out endOfPathInstruction);
				nextSpeed = 1f - lastPoint.u;
			} else {
				nextSpeed = 1;
				endOfPathInstruction = false;
			}

			nextSpeed *= NavAgent.speed * _splineDirection;

			bool speedChanged = false;
			// Distance needed to brake to zero: at speed 4 and acceleration 8, t = 0.5 and 4·0.5 −
			// 0.25·8/2 = 1.
			float brakingDistance = GetAccelerationDistance(0);
			Vector3 midPosition;
			// Brakes when movement is toggled off, or when the braking distance reaches the target
			// in the direction of travel.
			bool needBreaking = _splineMovementDisabled || (_splineDirection>0 ? (_splineProgress + brakingDistance >= _splineTarget) : (_splineProgress - brakingDistance <= _splineTarget));

			midPosition = narrowSpline != null ? narrowSpline.GetPoint(_splineProgress, offsetX) : _currentSpline.GetPoint(_splineProgress);
			Vector3 avoidanceDirection;
		
			if(narrowSpline != null) {
				// Direction toward the point one look-ahead distance ahead on the spline, or
				// behind it when reversing.
				avoidanceDirection = _splineDirection>0 ? (narrowSpline.GetPoint(SplineProgress+_fullSpeedAccelerationDistance, offsetX) - midPosition).normalized : (narrowSpline.GetPoint(SplineProgress-_fullSpeedAccelerationDistance, offsetX)-midPosition).normalized;
			} else {
				avoidanceDirection = _splineDirection>0 ? (GetCurrentSpline().GetPoint(SplineProgress+_fullSpeedAccelerationDistance)-midPosition).normalized : (GetCurrentSpline().GetPoint(SplineProgress-_fullSpeedAccelerationDistance)-midPosition).normalized;
			}

			if(!needBreaking && _currentSpline.StopOnObstacles) {
				// Checks for an actor within the look-ahead distance from half a unit above the
				// feet.
				needBreaking = Physics.Raycast(transform.position+Vector3.up*0.5f, avoidanceDirection, _fullSpeedAccelerationDistance, _actorLayer);
			}
			
			if(needBreaking) {
				speedChanged = true;
				nextSpeed = 0;
			}
			
			if(!speedChanged) {
				speedChanged = !Mathf.Approximately(nextSpeed, _splineSpeed);
			}

			if(speedChanged) {
				// Speed moves toward its target by at most acceleration·dt each frame, whether
				// speeding up or braking.
				_splineSpeed = Mathf.MoveTowards(_splineSpeed, nextSpeed, NavAgent.acceleration * Time.deltaTime);
			}

			_splineProgress += _splineSpeed * Time.deltaTime;

			// Stored progress may overshoot the target, but the placed position is clamped to it.
			var newProgress = _splineDirection > 0 ? Mathf.Min(_splineProgress, _splineTarget) : Mathf.Max(_splineProgress, _splineTarget);
			Vector3 point = narrowSpline != null ? narrowSpline.GetPoint(newProgress, offsetX) : _currentSpline.GetPoint(newProgress);
			var finalPos = GetTerrainPoint(point);
			// Facing the new point before moving, then zeroing pitch and roll, leaves only yaw.
			transform.LookAt(finalPos);
			var forRot = transform.eulerAngles;
			forRot.x = forRot.z = 0;
			transform.eulerAngles = forRot;
			transform.position = finalPos;

			// Passing the target ends the path. The spline is cleared, but the agent stays
			// disabled until MoveTo or ToggleMovement re-enables it.
			if(!endOfPathInstruction) {
				if(_splineDirection > 0 && _splineProgress >= _splineTarget) {
					endOfPathInstruction = true;
				} else if(_splineDirection < 0 && _splineProgress <= _splineTarget) {
					endOfPathInstruction = true;
				}
			}

			if(endOfPathInstruction) 
				_currentSpline = null;
		}

		/// <summary>
		/// Casts down from 5 units above for up to 100 units on the terrain layer, and uses
		/// TerrainManager height on a miss.
		/// </summary>
		private Vector3 GetTerrainPoint(Vector3 reference) {
			var ray = new Ray(reference + Vector3.up * 5f, Vector3.down);
			RaycastHit hit;
			if(Physics.Raycast(ray, out hit, 100, _terrainLayer)) {
				reference = hit.point;
			} else {
				reference.y = TerrainManager.GetHeightAtLoc(reference);
			}

			return reference;
		}

		/// <summary>
		/// Distance covered while slowing uniformly from |current| to |target| at the agent's
		/// acceleration.
		/// </summary>
		private float GetAccelerationDistance(float targetSpeed) {
			float currentSpeed = Mathf.Abs(_splineSpeed);
			float ts = Mathf.Abs(targetSpeed);
			var timeToDesiredSpeed = (currentSpeed - ts) / NavAgent.acceleration;
			return (currentSpeed * timeToDesiredSpeed) - (timeToDesiredSpeed * timeToDesiredSpeed * NavAgent.acceleration / 2);
		}

		private void ProcessStopping() {
			if(!NavAgent.enabled) {
				return;
			}

			_stoppingTimer += Time.deltaTime;
			// Runs once per max(1, timeScale) scaled seconds, so at timeScale 3 that is about one
			// real second. The agent stops within √0.3 ≈ 0.55 units of the destination when speed
			// is under 0.3.
			if(_stoppingTimer < Mathf.Max(1f, 1f * Time.timeScale)) {
				return;
			}

			if(Vector3.SqrMagnitude(transform.position - _moveDestination) < 0.3f && CurrentSpeed < 0.3f) {
				NavAgent.isStopped = true;
			}

			_stoppingTimer = 0f;
		}

		public void Warp(Vector3 position) {
			NavAgent.Warp(position);
		}

		public void SetupCost(AreaCost cost) {
			NavAgent.SetAreaCost(NavMesh.GetAreaFromName("Grass"), cost.Grass);
			NavAgent.SetAreaCost(NavMesh.GetAreaFromName("Dirt"), cost.Dirt);
			NavAgent.SetAreaCost(NavMesh.GetAreaFromName("DirtHard"), cost.DirtHard);
			NavAgent.SetAreaCost(NavMesh.GetAreaFromName("DirtRoad"), cost.DirtRoad);
			NavAgent.SetAreaCost(NavMesh.GetAreaFromName("Field"), cost.Field);
		}

		public void LookAt(Vector3 pos) {
			transform.LookAt(pos);
		}

		/// <summary>
		/// Retargets to the current position rather than stopping the agent, and does nothing if it
		/// is already stopped.
		/// </summary>
		public void StopMoving() {
			if(NavAgent.enabled && NavAgent.isOnNavMesh && !NavAgent.isStopped) {
				NavAgent.SetDestination(transform.position);
			}
		}

		public void PauseMoving() {
			NavAgent.isStopped = true;
		}

		public void ResumeMoving() {
			NavAgent.isStopped = false;
		}

		/// <summary>
		/// Leaves spline mode. A disabled, stopped or off-mesh agent is enabled and warped to the
		/// nearest navmesh point within 2 units.
		/// </summary>
		public virtual void MoveTo(Vector3 point, float margin=0) {
			if(_currentSpline != null) {
				_currentSpline = null;
			}
			_splineSpeed = 0;

			if(!NavAgent.enabled || !NavAgent.isOnNavMesh || NavAgent.isStopped) {
				if(!NavAgent.enabled) {
					NavAgent.enabled = true;
				}

				var pos = transform.position;
				SamplePosition(ref pos, 2);
				NavAgent.Warp(pos);
			}
			
			// A non-zero margin snaps the destination onto the navmesh within that margin, and it
			// stays unchanged if sampling fails.
			if(!Mathf.Approximately(margin, 0f)) {
				SamplePosition(ref point, margin);
			}
			
			_moveDestination = point;
			_stoppingTimer = 0f;
			NavAgent.isStopped = false;
			NavAgent.SetDestination(point);
		}
		
		public virtual void MoveBySpline(BezierSpline spline, float endPoint=0, float startProgress=0, Vector3 startPoint = default, float startSpeed = 0) {
			_splineMovementDisabled = false;
			if(NavAgent.enabled) {
				NavAgent.enabled = false;
			}

			// An endPoint of 0.01 or less means the spline's full length.
			_splineTarget = endPoint > 0.01f ? endPoint : spline.GetTotalLength();
			_splineDirection = _splineTarget > startProgress ? 1 : -1;

			Vector3 startPosition;
			
			// A startPoint within about 0.32 of the origin counts as unset, and the actor starts
			// at the spline start with the given startProgress.
			if(startPoint.sqrMagnitude > 0.1f) {
				var narrowSpline = spline as BezierSpline4PointWide;
				if(narrowSpline != null) {
					startPosition = narrowSpline.FindClosestPoint(startPoint, out startProgress, offsetX);
				} else {
					startPosition = spline.FindClosestPoint(startPoint, out startProgress);
				}
				
			} else {
				startPosition = spline.GetStart();
			}
			
			_currentSpeed = startSpeed;
			_currentSpline = spline;
			_splineProgress = startProgress;
			// Recomputed because startProgress may have come from the closest-point search: with a
			// target of 10 and found progress 12, the direction becomes -1.
			_splineDirection = _splineTarget > startProgress ? 1 : -1;
			_splineSpeed = Mathf.Abs(startSpeed) * _splineDirection;

			transform.position = GetTerrainPoint(startPosition);
			var narrowSplinePP = spline as BezierSpline4PointWide;
			if(narrowSplinePP != null ) {
				// Faces a point one unit further along the direction of travel.
				transform.LookAt(narrowSplinePP.GetPoint(startProgress + _splineDirection, offsetX));
			} else {
				transform.LookAt(spline.GetPoint(startProgress + _splineDirection));
			}
		}
		

		/// <summary>
		/// Sets agent enablement and the spline pause flag together. tryWarp snaps to navmesh
		/// within 10 units.
		/// </summary>
		public virtual void ToggleMovement(bool state, bool tryWarp=false) {
			NavAgent.enabled = state;
			_splineMovementDisabled = !state;
			
			if(tryWarp) {
				NavMeshHit hit;
				if(NavMesh.SamplePosition(transform.position, out hit, 10, NavAgent.areaMask)) {
					Warp(hit.position);
				}
			}
		}

		/// <summary>
		/// Look-ahead equals a/2·(v/a)² + radius + PhysicalSize. With speed 4, acceleration 8 and
		/// radius 0.5, that is 1 + 0.5 + 0.5 = 2.
		/// </summary>
		public void SetBaseMovementSpeed(float speed) {
			_baseMovementSpeed = speed;
			SetMovementSpeed(1f);
			var accelFullSpeedTime = NavAgent.speed / NavAgent.acceleration;
			_fullSpeedAccelerationDistance = NavAgent.acceleration/2 * accelFullSpeedTime * accelFullSpeedTime + NavAgent.radius + PhysicalSize;
		}

		/// <summary>
		/// The absolute value keeps speed positive for negative modifiers. The look-ahead distance
		/// is not recomputed here.
		/// </summary>
		public void SetMovementSpeed(float modifier) {
			NavAgent.speed = Mathf.Abs(modifier * _baseMovementSpeed);
		}

		public void SamplePosition(ref Vector3 pos, float margin) {
			NavMeshHit hit;
			if(NavMesh.SamplePosition(pos, out hit, margin, NavAgent.areaMask)) {
				pos = hit.position;
			}
		}

		/// <summary>
		/// With no agent, only the speed is cleared.
		/// </summary>
		public void KillActor() {
			_currentSpeed = 0f;
			if(NavAgent == null) {
				return;
			}

			if(NavAgent.isOnNavMesh) {
				NavAgent.SetDestination(transform.position);
				NavAgent.isStopped = true;
			}

			NavAgent.enabled = false;
		}

		public void Update() {
			UpdateNavmesh();
			UpdateSpline();
		}

		public BezierSpline GetCurrentSpline() {
			return _currentSpline;
		}
	}
}
