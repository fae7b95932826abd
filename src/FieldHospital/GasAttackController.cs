/*
 * Keeps the list of running gas attacks and drives them over time. InitializeAttack appends a new
 * attack to the controller instance reachable through ArtilleryAttackController.GasAttacks. Update
 * calls Tick on every attack each frame and RareTick once per accumulated second of game time.
 * Finished attacks are removed, and OnGasAttackFinished is raised when the list empties. Awake
 * caches integer wound weights from the gas shell data row, and the save methods turn each attack
 * into a JSON string through GasAttackDataRaw and back.
 */
using System.Collections.Generic;
using System.Linq;
using static Base.GameData;
using UnityEngine;

namespace FieldHospital
{
	public class GasAttackController : MonoBehaviour
	{
		private List<GasAttack> _attacks = new List<GasAttack>();

		private float _rareUpdateTimer = 0;

		private List<Vector3> _corners = new List<Vector3>();

		private List<Actor> _targetBuffor = new List<Actor>();

		private int[] woundWeights;
		public int[] WoundWeights => woundWeights;

		public static bool IsAttackInProgress => ArtilleryAttackController.GasAttacks != null
			&& ArtilleryAttackController.GasAttacks._attacks.Count > 0;

		public static void InitializeAttack(ArtilleryArea.ArtilleryAreaType strikeRegion, WoundedWeights wounds,
			int cpToAffect, bool shouldAffectEnemy, float duration,
			float minGasFogTime, float maxGasFogTime, int salvesCount, int shellCountPerSalve)
		{
			ArtilleryArea artilleryArea =
				Base.MonoSingleton<ArtilleryAttackController>.Instance.GetArtilleryAreaByType(strikeRegion);
			GasAttackController gasAttackController = ArtilleryAttackController.GasAttacks;

			// If no controller instance is registered, the new attack is dropped without notice.
			if (gasAttackController == null)
				return;

			gasAttackController._attacks.Add(new GasAttack
				(artilleryArea, wounds, cpToAffect, shouldAffectEnemy, duration, minGasFogTime,
				 maxGasFogTime, shellCountPerSalve, salvesCount));
		}

		private void Awake()
		{
			// Cash the wound distribution from the data sheet
			string[] columnStrings = Weapons["gas_shell"].wound_distribution_cell;
			woundWeights = new int[columnStrings.Length];
			for (int i = 0; i < woundWeights.Length; i++)
			{
				// An entry that does not parse as an integer is stored as 0, because TryParse
				// writes 0 when it fails.
				int.TryParse(columnStrings[i], out woundWeights[i]);
			}
		}

		// Update is called once per frame
		void Update()
		{
			//executed in real time
			GasAttackTick();

			//executed each 1s of game time
			_rareUpdateTimer += DayTimeController.TimeFlowDeltaTime;
			if (_rareUpdateTimer >= 1)
			{
				// Subtracting 1 instead of resetting keeps the remainder, so a timer of 1.3 leaves
				// 0.3. At most one RareUpdate runs per frame, and any surplus carries over to
				// later frames.
				_rareUpdateTimer -= 1;
				RareUpdate();
			}
		}

		private void RareUpdate()
		{
			if (_attacks.Count == 0)
				return;

			foreach (var gasAttack in _attacks)
			{
				gasAttack.RareTick();
			}
		}

		private void GasAttackTick()
		{
			if (_attacks.Count == 0)
				return;

			foreach (var gasAttack in _attacks)
			{
				gasAttack.Tick();
			}

			for (int i = 0; i < _attacks.Count; ++i)
			{
				if (_attacks[i].ShouldBeFinished)
				{
					_attacks[i].AttackFinished();
					// After RemoveAt, the attack that moves into index i is not checked again
					// until the next frame, because i still advances.
					_attacks.RemoveAt(i);

					if (_attacks.Count == 0)
						Events.Gameplay.Map.OnGasAttackFinished.Invoke();
				}
			}
		}

		public void GetDataForSave(out string[] data)
		{
			data = new string[_attacks.Count];
			for (int i = 0; i < data.Length; i++)
			{
				data[i] = JsonUtility.ToJson(new GasAttackDataRaw(_attacks[i]));
			}
		}

		/// <summary>
		/// Loaded attacks are appended to any attacks already in the list.
		/// </summary>
		public void SetDataFromSave(string[] data)
		{
			if (data == null)
				return;

			for (int i = 0; i < data.Length; i++)
			{
				_attacks.Add(new GasAttack((GasAttackDataRaw) JsonUtility.FromJson(data[i], typeof(GasAttackDataRaw))));
			}
		}
	}
}
