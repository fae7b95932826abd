/*
 * Queues artillery shell impacts that arrive through the map strike event, counts down each one's
 * delay every frame, and turns each into an explosion, a crater, impact sounds and harm to nearby
 * actors. Awake subscribes to that event, builds a navmesh area mask and parses wound weights from
 * the artillery shell weapon data. Update advances the queue first, then ticks the longer-running
 * ArtilleryAttack objects and raises a finished event once the last of them is removed. The static
 * save methods export and restore struck positions, pending strikes, attack state and gas attack
 * data, and craters are rebuilt from the restored positions.
 */
using System;
using System.Collections.Generic;
using FMODUnity;
using Base;
using Melravex.Vegetation;
using UnityEngine;
using UnityEngine.AI;
using Object = System.Object;
using Random = UnityEngine.Random;
using ObjectPool = Base.ObjectPool;
using Time = UnityEngine.Time;
using Transform = UnityEngine.Transform;
using Vector3 = UnityEngine.Vector3;

namespace FieldHospital {

  public class ArtilleryAttackController : MonoSingleton<ArtilleryAttackController> {
    [Serializable]
    public struct StrikeData {
      public Vector3    pos;
      public Actor      target;
      public float      delay;
      public float      radius;
      public int        soundID;
      public StrikeType type;

      public StrikeData(Vector3 pos, Actor target, float delay, float radius, int soundID, StrikeType type) {
        this.pos      = pos;
        this.target   = target;
        this.delay    = delay;
        this.radius   = radius;
        this.soundID  = soundID;
        this.type     = type;
        // A radius of zero, or close enough that Approximately treats it as zero, becomes 10, so a
        // strike always has an area.
        if (Mathf.Approximately(this.radius, 0)) this.radius = 10.0f;
      }

      /// <summary>
      /// Used by Update to write back a reduced delay. List indexing returns a copy of the struct,
      /// so a field cannot be changed in place through the list.
      /// </summary>
      public StrikeData(StrikeData data, float delay) {
        pos      = data.pos;
        target   = data.target;
        soundID  = data.soundID;
        radius   = data.radius;
        type     = data.type;
        this.delay = delay;
      }
    }
    
    [Serializable]
    private struct SoundData {
      public string             impact; 
      public string             whooshSound;
      public StudioEventEmitter cannon;
    }

    [Serializable] 
    public enum StrikeType {
      strike,
      gasPoint
    }

    /// <summary>
    /// Min (x) and max (y) delay in seconds, indexed by the strike index. OnArtilleryStrike uses 10
    /// to 13 seconds for any index past the end.
    /// </summary>
    [SerializeField] private Vector2[]                    missileDelays;
    /// <summary>
    /// Remaining delay, in seconds, at which the whoosh sound plays once.
    /// </summary>
    [SerializeField] private float                        whooshTriggerMoment = 1;
    [SerializeField] private string                       explosionEffect;
    [SerializeField] private string                       whooshSound;
    [SerializeField] private StudioEventEmitter           impact;
    /// <summary>
    /// Indexed by a strike's soundID, which OnArtilleryStrike sets to the strike index.
    /// </summary>
    [SerializeField] private SoundData[]                  sounds;
    [SerializeField] private ArtilleryArea[]              artilleryAreas;
    private                  int                          _brickNavMeshMask;
    /// <summary>
    /// One weight per cell of the artillery shell wound distribution. A cell that fails to parse is
    /// stored as 0.
    /// </summary>
    private                  int[]                        woundWeights;
    public int[]                        WoundWeights => woundWeights;
    private                  List<ArtilleryAttack>        _attacks     = new List<ArtilleryAttack>();
    private                  List<StrikeData>             _queuedStrikes = new List<StrikeData>();
    /// <summary>
    /// Every resolved impact position. These are saved so craters can be rebuilt after a load.
    /// </summary>
    private                  List<Vector3>                _struckPositions = new List<Vector3>();
    private GasAttackController _gasAttacks;
    public static GasAttackController GasAttacks => Instance != null ? Instance._gasAttacks : null;

    public override void Awake() {
      base.Awake();
      _gasAttacks = GetComponent<GasAttackController>();
      Events.Gameplay.Map.OnArtilleryStrike += OnArtilleryStrike;
      // Shift binds tighter than OR, so this holds one bit for the Cobblestone area and one for
      // the Building area. Strike uses it to choose the surface sound parameter.
      _brickNavMeshMask = 1 << UnityEngine.AI.NavMesh.GetAreaFromName("Cobblestone") | 1 << UnityEngine.AI.NavMesh.GetAreaFromName("Building");
      var weightStrings = GameData.Weapons["artillery_shell"].wound_distribution_cell;
      woundWeights = new int[weightStrings.Length];
      for (int i = 0; i < woundWeights.Length; ++i) {
        int.TryParse(weightStrings[i], out var value);
        woundWeights[i] = value;
      }
    }
    
    public override void OnDestroy() {
      base.OnDestroy();
      Events.Gameplay.Map.OnArtilleryStrike -= OnArtilleryStrike;
    }

    private void Update() {
      // Queued strikes and attacks are frozen while a load is pending, so they do not advance
      // before the saved state replaces them.
      if (GameSave.LoadPending) {
        return;
      }
      for (int i = 0; i < _queuedStrikes.Count; ++i) {
        var      delay                  = _queuedStrikes[i].delay;
        // Taken before the decrement, so the whoosh fires only on the frame the delay crosses the
        // threshold. Example with a threshold of 1: delay 1.02 minus 0.05 gives 0.97 and plays; on
        // the next frame 0.97 is not above 1, so it does not repeat.
        var      whooshTrigger          = delay > whooshTriggerMoment;
        // Strike overwrites this through its out parameter with 2, or with 3 for a brick surface.
        var      impactParameterValue   = 2;
        delay -= Time.deltaTime;
        if (delay <= 0) {
          Strike(_queuedStrikes[i].pos, _queuedStrikes[i].target, _queuedStrikes[i].radius, out impactParameterValue, _queuedStrikes[i].type);
          // The impact sound plays only when soundID is a valid index into sounds. The strike
          // itself happens either way.
          if (sounds.Length > _queuedStrikes[i].soundID) {
            impact.transform.position = _queuedStrikes[i].pos;
            impact.Event              = sounds[_queuedStrikes[i].soundID].impact;
            impact.SetParameter("ExplosionSurface", impactParameterValue);
            impact.Play();
          }

          // The post-decrement steps i back, so the element that shifts into slot i is not
          // skipped.
          _queuedStrikes.RemoveAt(i--);
        } else {
          _queuedStrikes[i] = new StrikeData(_queuedStrikes[i], delay);
          // A strike whose delay drops to zero within a single frame goes to the impact branch and
          // never plays a whoosh.
          if (delay <= whooshTriggerMoment && whooshTrigger && _queuedStrikes[i].soundID < sounds.Length) {
            RuntimeManager.PlayOneShot(sounds[_queuedStrikes[i].soundID].whooshSound, _queuedStrikes[i].pos);
          }
        }
      }

      ArtilleryAttackTick();
    }
    
    /// <summary>
    /// Ticks every attack, then removes finished ones from the back. The finished event fires only
    /// when a removal leaves the list empty.
    /// </summary>
    private void ArtilleryAttackTick() {
      if (_attacks.Count == 0) {
        return;
      }

      foreach (var attack in _attacks) {
        attack.Tick();
      }

      for (int i = _attacks.Count - 1; i >= 0; --i) {
        if (_attacks[i].ShouldBeFinished) {
          _attacks.RemoveAt(i);
          if (_attacks.Count == 0) {
            Events.Gameplay.Map.OnArtilleryFinished.Invoke();
          }
        }
      }
    }
    
    /// <summary>
    /// GetArtilleryAreaByType returns null when no configured area has the requested type. That
    /// null is passed on to the new attack.
    /// </summary>
    public void InitializeAtrilleryAttack(ArtilleryArea.ArtilleryAreaType strikeRegion, int cpToAffect, float duration, int salves, int bgShellsPerSalve, float bgSalvesDelay) {
      var area = GetArtilleryAreaByType(strikeRegion);
      _attacks.Add(new ArtilleryAttack(area, cpToAffect, duration, salves, bgShellsPerSalve, bgSalvesDelay));
    }

    /// <summary>
    /// Returns the first area of the given type, in inspector order, or null.
    /// </summary>
    public ArtilleryArea GetArtilleryAreaByType(ArtilleryArea.ArtilleryAreaType areaType) {
      foreach (var artilleryArea in artilleryAreas) {
        if (artilleryArea.AreaType == areaType) {
          return artilleryArea;
        }
      }

      return null;
    }
    
    /// <summary>
    /// Snaps the position to terrain height and picks a delay range by index. It then queues a
    /// strike with radius 10 and soundID equal to the index, and plays the cannon sound at once, so
    /// the launch is heard seconds before the impact.
    /// </summary>
    private void OnArtilleryStrike(Vector3 pos, Actor target, int index, StrikeType type) {
      pos.y = TerrainManager.GetHeightAtLoc(pos);
      var delay = new Vector2(10, 13);
      if (missileDelays.Length > index) {
        delay = missileDelays[index];
      }
      // The float Random.Range includes both ends. Example: a missileDelays entry of (3, 5) gives
      // a delay between 3 and 5 seconds.
      _queuedStrikes.Add(new StrikeData(pos, target, Random.Range(delay.x, delay.y), 10, index, type));
      if (sounds.Length > index) {
        sounds[index].cannon.Play();
      }
    }
    
    private void Strike(Vector3 pos, Actor target, float radius, out int hitParam, StrikeType type) {
		hitParam = 2;
		// The position is recorded before any effects run, so a save made later includes this
		// crater.
		_struckPositions.Add(pos);
		Events.Gameplay.Map.OnShellImpact.Invoke(pos, type);
		// The visual explosion is pooled only when the game camera is inactive or can see the
		// point. The crater and the damage always apply.
		if (!RTSCamera.GameCamera.isActiveAndEnabled || RTSCamera.IsVisible(pos)) {
			var explosion = ObjectPool.GetFromPool(explosionEffect).Parent.transform;
			explosion.position   = pos;
			explosion.localScale = Vector3.one * 7;
		}
		// Crater size is fixed at 10 whatever the strike radius is. Vegetation is hidden within 12
		// units.
		CreateCraterAtPos(pos, 10.0f);

		var actors = ObjectPool.GetFromGenericPool<List<Actor>>();
		// The loop starts at player 1, so the range query never collects player 0's actors. Only
		// the explicit target can add one of them.
		for (int i = 1; i < PlayersManager.PlayersCount; ++i) {
			if (PlayersManager.GetPlayerAgent(i) is PlayerGameAgent p && p) p.Actors.GetActorsInRange(pos, radius, ref actors);
		}

		// Keeps only ActorHuman soldier dummies. The loop runs backwards so RemoveAt does not skip
		// entries.
		for (int i = actors.Count - 1; i >= 0; --i) {
			if (actors[i] is not ActorHuman humanA) {
				actors.RemoveAt(i);
				continue;
			}

			if (!humanA.IsSoldierDummy) {
				actors.RemoveAt(i);
			}
		}

		// The target is added after filtering, so it is processed whatever its type.
		if (target) actors.Add(target);

		Actor actorWithMos = null;
		float minDist = 1000000;
		
		for (int i = 0; i < actors.Count; ++i) {
          float distance = Vector3.Distance(actors[i].transform.position, pos);
			// Actors not owned by player 0 are killed inside 65% of the radius. Example: with
			// radius 10, any such actor within 6.5 units dies.
			if (actors[i].Owner != 0 && radius * 0.65f >= distance) {
				actors[i].KillActor();
			}

			var human = actors[i] as ActorHuman;
			var artillaryWound = false;
			if (human && human.Health > 0) {
				// For player 0's humans, the first attack whose CheckTargets matches lowers
				// needCombatPower by needCP, with a floor of zero, in place of a random wound.
				// Example: 5 needed and needCP 8 gives 0.
				if (human.Owner == 0) {
					foreach (var area in _attacks) {
						if (area.CheckTargets(human, out int needCP)) {
							var p  = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
							var missingCP = p.Metadata["needCombatPower"] - needCP;
							p.Metadata["needCombatPower"] = missingCP >= 0 ? missingCP : 0;
							artillaryWound = true;
							break;
						}
					}
				}

				if (!artillaryWound) {
					// Wounds are drawn from the parsed artillery shell weights.
					WoundUtility.TryApplyWound(human, woundWeights, -1);
				}
			}

			if (actorWithMos == null || minDist > distance) {
				actorWithMos = actors[i];
				minDist = distance;
			}
		}

		if (hitParam == 2) {
			// Samples the navmesh within 0.5 units on every area. If all area bits of the hit lie
			// inside the brick mask, the surface parameter becomes 3; otherwise it stays 2.
			if (NavMesh.SamplePosition(pos, out var hit, 0.5f, int.MaxValue)) {
				if ((hit.mask & _brickNavMeshMask) == hit.mask) {
                    hitParam = 3;
				}
			}
		}

		ObjectPool.ReturnToGenericPool(actors);
	}
    
    /// <summary>
    /// Hides vegetation within 1.2 times the radius, then places a pooled crater at the position.
    /// </summary>
    private void CreateCraterAtPos(Vector3 pos, float radius) {
      VegetationSystem.Instance.HideObjects(pos, radius * 1.2f);
      ObjectPool.GetFromPool("MAP_Crater").Parent.transform.position = pos;
    }
    
    /// <summary>
    /// With no instance, every output is an empty array, so callers get arrays rather than nulls.
    /// </summary>
    public static void GetAttacksDataForSave(out Vector3[] struckPositions, out StrikeData[] toBeStruck, out string[] gasData, out string[] artilleryAttack) {
      if (Instance == null) {
        struckPositions = new Vector3[0];
        toBeStruck = new StrikeData[0];
        gasData = new string[0];
        artilleryAttack = new string[0];
        return;      
      }

      struckPositions = Instance._struckPositions.ToArray();
      // Each queued strike is saved with its remaining delay, not its original one.
      toBeStruck      = Instance._queuedStrikes.ToArray();
      Instance._gasAttacks.GetDataForSave(out gasData);
      Instance.GetDataForSave(out artilleryAttack);
    }
    
    /// <summary>
    /// Replaces both position lists with copies of the saved arrays and redraws every crater. Saved
    /// attacks are appended to those already in the list.
    /// </summary>
    public static void SetCrateDataFromSave(Vector3[] struckPositions, StrikeData[] toBeStruck, string[] gasData, string[] attackData) {
      if (Instance == null) {
        return;
      }

      Instance._struckPositions = new List<Vector3>(struckPositions);
      Instance._queuedStrikes   = new List<StrikeData>(toBeStruck);
      foreach (var pos in Instance._struckPositions) {
        Instance.CreateCraterAtPos(pos, 10.0f);
      }
      Instance._gasAttacks.SetDataFromSave(gasData);
      Instance.SetDataFromSave(attackData);
    }

    public void GetDataForSave(out string[] data) {
      data = new string[_attacks.Count];
      for (int i = 0; i < data.Length; i++) {
        // Each attack is saved as one JSON string through its raw data form.
        data[i] = JsonUtility.ToJson(new ArtilleryAttack.ArtilleryAttackDataRaw(_attacks[i]));
      }
    }

    public void SetDataFromSave(string[] data) {
      if (data == null) return;
      for (int i = 0; i < data.Length; ++i) {
        _attacks.Add(new ArtilleryAttack((ArtilleryAttack.ArtilleryAttackDataRaw) JsonUtility.FromJson(data[i], typeof(ArtilleryAttack.ArtilleryAttackDataRaw))));
      }
    }
  }

}
