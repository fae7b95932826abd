/*
 * Tracks a worker's experience and level and turns each level reached into a trait choice for the
 * player. Experience comes from AwardExperience, either called directly or from ExperienceTick
 * once per shift interval, and each award calls TrySpawnBubble. A ready level-up shows a pooled
 * bubble; clicking it makes OnBubbleClick fill _choices and open the prompt, and the chosen option
 * feeds LevelUp. LevelUp applies the trait change and disposes the bubble, then OnOption checks at
 * once for another level-up. The bubble, the _choices list and the event subscriptions are shared
 * state that SpawnLevelUpBubble, DisposeLevelUpBubble, OnActorDeath and OnDestroy set up and tear
 * down.
 */
using System;
using System.Collections.Generic;
using Base;
using Base.GenericEvents;
using UnityEngine;
using static Base.GameData;
using static Base.GenericEvents.ChoicePromptHolder;

namespace FieldHospital
{
	public class ActorSideDataExperience : ActorSideData, ICommunicateChoiceCallback
	{
		private int _level;
		private float _experience;
		private BubbleQuestHandle _bubble;
		private List<CommunicateChoiceInfo> _choices;
		protected string _shiftJob;
		protected float _timeBetweenExpTicks;

		public float CurrentExperience { get { return _experience; } }

		/// <summary>
		/// The threshold depends only on the level, since experience is never spent; at level 0 it
		/// is the Tribonacci number at index 5 times 1000, and it grows with each level.
		/// </summary>
		private int _expThreshold { get { return MathUtility.GetTribonacciNumber(_level + 5) * 1000; } }

		private bool LevelUpReady
		{
			get
			{
				// Level 10 is the cap, so no bubble is offered past it however much experience
				// piles up.
				if(_level >= 10)
					return false;
				return _experience >= _expThreshold;
			}
		}

		private float _timeToExp
		{
			get
			{
				if( !string.IsNullOrEmpty(_shiftJob) )
					return Shifts[ _shiftJob ].exp_gain_interval_float * 60f * 0.016666f; // convert from gametime seconds to realtime seconds.
				return 0f;
			}
		}

		private ActorHuman _human { get { return actor as ActorHuman; } }

		public string Header { get { return GameData.Lang["LevelUp_header"]; } }

		public string Body { get { return GameData.Lang["LevelUp_desc"]; } }

		public UnityEngine.Sprite Image { get { return IconContainer.FindIcon("dummy_transport"); } }

		public int Timer { get { return 0; } }

		public override void OnActorOwnerAssigned()
		{
			// The list is kept across re-assignments and only cleared, never replaced.
			if( _choices == null )
				_choices = new List<CommunicateChoiceInfo>();

			_level = 0;
			_experience = 0f;
			Events.Actors.States.OnDeath += OnActorDeath;
		}

		/// <summary>
		/// An injury scales the shift's base gain by its tier's modifier, and a tier other than 1
		/// to 3 leaves it at 1. Tending and rehabilitating scale it by the number of qualifying
		/// patients instead.
		/// </summary>
		public void AwardExperience( string jobID, string injury = "", int count = 1 )
		{
			float modifier = 1.0f;
			if( !string.IsNullOrEmpty(injury) )
			{
				switch( Injuries[ injury ].tier_int )
				{
				case 1:
					modifier = GameData.Etc.wound_tier_exp_mod.tier_1_float;
					break;
				case 2:
					modifier = GameData.Etc.wound_tier_exp_mod.tier_2_float;
					break;
				case 3:
					modifier = GameData.Etc.wound_tier_exp_mod.tier_3_float;
					break;
				}
			}
			else if( jobID == "job_tending" || jobID == "job_rehabilitating" )
			{
				var player = PlayersManager.GetPlayerAgent<PlayerHuman>(0);
				// The pooled list must go back to the pool, which happens right after its count is
				// read.
				var list = ObjectPool.GetFromGenericPool<List<ActorHuman>>();
				player.Actors.FindBuilding( jobID == "job_tending" ? "admission_tent" : "rehab_tent" ).Holder.FetchActorsInsideWithJob( null, ref list, SlotType.Patient );
				// Walks backwards so RemoveAt does not skip entries; only patients with
				// ready_for_operation at -1 (tending) or with a rehab state (rehabilitating)
				// remain.
				for( int i = list.Count-1; i >= 0; --i )
				{
					if( jobID == "job_tending" && list[i].GetParam("ready_for_operation") != -1 )
						continue;
					if( jobID == "job_rehabilitating" && list[i].GetState("rehab") != null  )
						continue;

					list.RemoveAt(i);
				}
				// For example, 3 patients with 2 qualifying and exp_gain 5 give 5 * 2 * 1 = 10
				// experience, and no qualifying patients give none.
				modifier = list.Count;
				ObjectPool.ReturnToGenericPool(list);
			}

			_experience += Shifts[ jobID ].exp_gain_float * modifier * count;
			TrySpawnBubble();
		}

		public void ForceAwardExperience(int experience)
		{
			_experience += experience;
			TrySpawnBubble();
		}

		protected virtual void ExperienceTick()
		{
			if( string.IsNullOrEmpty(_shiftJob) )
				return;

			// Accumulates game-flow time and awards one shift's worth of experience per full
			// interval; the leftover past the interval is dropped when the counter is reset.
			_timeBetweenExpTicks += DayTimeController.TimeFlowDeltaTime;
			if( _timeBetweenExpTicks < _timeToExp )
				return;
			_timeBetweenExpTicks = 0f;

			AwardExperience( _shiftJob );
		}

		private void SpawnLevelUpBubble()
		{
			// Must only run on a human actor, because both the face and the bubble's target come
			// from _human.
			Sprite icon = _human.Face;

			var fromPool = ObjectPool.GetFromPool("HUD_BubbleQuest");
			_bubble = fromPool.GetComponent<BubbleQuestHandle>();
			_bubble.Initialize( fromPool, 0f, icon, true, _human );

			// Paired with the unsubscribe in DisposeLevelUpBubble, so each shown bubble holds one
			// click subscription.
			Events.Gameplay.Bubble.OnClickBubble += OnBubbleClick;
		}

		public void OnBubbleClick( BubbleQuestHandle bubble )
		{
			// Every spawned bubble raises this event for every subscriber, so other workers'
			// bubbles are ignored here.
			if( bubble != _bubble )
				return;

			// Each option is raised through OnAddLevelUpChoice in the same order it is added here,
			// so the prompt's option id matches the index into _choices read by OnOption.
			_choices.Clear();

			if( _human.Traits.Count < GameConsts.Int("trait_max_count") )
				AddRandomTraitChoices();

			if( _human.CountTraitsWithType( ActorTrait.TraitType.Positive ) > 0 )
				AddReplaceTraitChoices( ActorTrait.TraitType.Positive );

			if( _human.CountTraitsWithType( ActorTrait.TraitType.Negative ) == 0 )
			{
				CommunicateChoiceInfo noTrait;
				noTrait = new CommunicateChoiceInfo();
				Events.UI.CustomChoicePrompt.OnAddLevelUpChoice.Invoke( noTrait );
				_choices.Add( noTrait );
			}

			if( _human.CountTraitsWithType( ActorTrait.TraitType.Neutral ) > 0 )
				AddReplaceTraitChoices( ActorTrait.TraitType.Neutral );

			if( _human.CountTraitsWithType( ActorTrait.TraitType.Negative ) > 0 )
				AddRemoveTraitChoices( ActorTrait.TraitType.Negative );

			// Guarantees at least one option, an empty one, so the prompt can always be answered.
			if( _choices.Count == 0 )
			{
				CommunicateChoiceInfo info;
				info = new CommunicateChoiceInfo();
				Events.UI.CustomChoicePrompt.OnAddLevelUpChoice.Invoke( info );
				_choices.Add( info );
			}

			// Removing before adding keeps a single subscription when the bubble is clicked again
			// before an option is picked.
			Base.Events.Generic.ChoicePrompt.OnOption -= OnOption;
			Base.Events.Generic.ChoicePrompt.OnOption += OnOption;
			Events.UI.CustomChoicePrompt.OnLevelUpOpen.Invoke( this, true, true );
		}

		private void OnOption(string marker, ICommunicateChoiceCallback callback, int id)
		{
			// Unsubscribes first so one pick produces at most one level-up.
			Base.Events.Generic.ChoicePrompt.OnOption -= OnOption;
			var data = _choices[id];
			LevelUp( data.contents, data.header );
			// Skips the existing-bubble check, so a second level-up already earned shows a new
			// bubble right away.
			TrySpawnBubble(checkIfBubbleExists: false);
		}

		protected virtual bool IgnoreLevelUp { get { return false; } }

		private void TrySpawnBubble( bool checkIfBubbleExists = true )
		{
			// Overrides that ignore level-ups still raise the level to match experience, silently
			// and with no trait change.
			if( IgnoreLevelUp )
			{
				while( LevelUpReady )
					_level++;
				return;
			}

			if( LevelUpReady && (checkIfBubbleExists == false || _bubble == null) )
				SpawnLevelUpBubble();
		}

		private void AddRandomTraitChoices()
		{
			int count = _human.CountTraitsWithType( ActorTrait.TraitType.Negative );
			// Offers one new positive trait per free slot out of four, with each negative trait
			// taking a slot; for example, 1 negative trait gives 3 offers.
			for( int i = 0; i < 4 - count; ++i )
			{
				ActorTrait trait = null;
				// Only the first offer is drawn from a category tied to the worker's job or
				// assigned building; later ones are drawn from any category.
				if( i==0 )
				{
					string category = string.Empty;
					if( _human.IsJob("doctor") )
						category = Units[ _human.Job ].default_building;
					else
					{
						var dataWorker = this as ActorSideDataWorker;
						if( dataWorker != null )
						{
							if( dataWorker.AssignedBuildingType.Contains("medicine"))
								category = "pharmacy";
							else if( dataWorker.AssignedBuildingType.Contains("engineering_depot") )
								category = "construction";
							else if( dataWorker.AssignedBuildingType.Contains("alcohol") || dataWorker.AssignedBuildingType.Contains("food") )
								category = "engineering_depot";
							else
								category = dataWorker.AssignedBuildingType;
						}
					}
					trait = Singleton<ActorTraitManager>.Instance.GetRandomTrait( _human, ActorTrait.TraitType.Positive, _choices, category );
				}

				if( trait == null )
					trait = Singleton<ActorTraitManager>.Instance.GetRandomTrait( _human, ActorTrait.TraitType.Positive, _choices );
				// No trait for the first slot closes the prompt and returns; a miss on a later
				// slot just stops adding offers.
				if( trait == null )
				{
					if( i == 0 )
					{
						Base.Events.Generic.ChoicePrompt.ForceClose.Invoke();
						return;
					}
					else
						break;
				}

				var newInfo = new CommunicateChoiceInfo( trait.ID );
				Events.UI.CustomChoicePrompt.OnAddLevelUpChoice.Invoke( newInfo );
				_choices.Add( newInfo );
			}
		}

		private void AddRemoveTraitChoices( ActorTrait.TraitType type )
		{
			for( int i = 0; i < _human.Traits.Count; ++i )
			{
				var trait = _human.Traits[i];
				if(trait.Type == type)
				{
					var newInfo = new CommunicateChoiceInfo( contents: trait.ID );
					Events.UI.CustomChoicePrompt.OnAddLevelUpChoice.Invoke( newInfo );
					_choices.Add( newInfo );
				}
			}
		}

		private void AddReplaceTraitChoices( ActorTrait.TraitType type )
		{
			for( int i = 0; i < _human.Traits.Count; ++i )
			{
				var trait = _human.Traits[i];
				if(trait.Type == type)
				{
					// Passes null rather than _choices, so a replacement may repeat a trait
					// already offered.
					var replacement = Singleton<ActorTraitManager>.Instance.GetRandomTrait( _human, ActorTrait.TraitType.Positive, null );
					if( replacement != null )
					{
						var newInfo = new CommunicateChoiceInfo( replacement.ID, trait.ID );
						Events.UI.CustomChoicePrompt.OnAddLevelUpChoice.Invoke( newInfo );
						_choices.Add( newInfo );
					}
				}
			}
		}

		public override void Serialize( ref Dictionary<string, string> buffor )
		{
			base.Serialize( ref buffor );

			buffor["Experience"] = _experience.ToString();
			buffor["Level"] = _level.ToString();
			buffor["ShiftJob"] = _shiftJob;
			buffor["TimeBetweenExpTicks"] = _timeBetweenExpTicks.ToString();
		}

		public override void Deserialize(StringStringPair[] data)
		{
			base.Deserialize( data );

			foreach( var pair in data )
			{
				switch( pair.key )
				{
				case "Experience":
					// Parses with the game's float format; a value that fails to parse leaves the
					// field at 0.
					float.TryParse( pair.value, System.Globalization.NumberStyles.Float, GameData.FloatParseInfo, out _experience );
					break;
				case "Level":
					int.TryParse( pair.value, out _level );
					break;
				case "ShiftJob":
					_shiftJob = pair.value;
					break;
				case "TimeBetweenExpTicks":
					float.TryParse( pair.value, System.Globalization.NumberStyles.Float, GameData.FloatParseInfo, out _timeBetweenExpTicks );
					break;
				}
			}

			// Restores a pending level-up bubble after a load.
			TrySpawnBubble();
		}

		public virtual void OnActorDeath( Actor deadActor, bool dispose )
		{
			// Death events fire for every actor, so only this worker's own death tears down its
			// bubble and subscription.
			if( deadActor != _human )
				return;

			DisposeLevelUpBubble();

			Events.Actors.States.OnDeath -= OnActorDeath;
		}

		private void DisposeLevelUpBubble()
		{
			Base.Events.Generic.ChoicePrompt.OnOption -= OnOption;
			Events.Gameplay.Bubble.OnClickBubble -= OnBubbleClick;

			// Closes the bubble through the shared event and clears the reference, which lets
			// TrySpawnBubble show a new one.
			Events.Gameplay.Bubble.OnCloseBubble.Invoke( _bubble );
			_bubble = null;

			_choices.Clear();
		}

		private void OnDestroy()
		{
			Events.Actors.States.OnDeath -= OnActorDeath;
			Base.Events.Generic.ChoicePrompt.OnOption -= OnOption;
			Events.Gameplay.Bubble.OnClickBubble -= OnBubbleClick;
		}

		/// <summary>
		/// Both trait ids may be empty, as with the empty choices. Disposing the bubble here clears
		/// the choices, so callers must read any choice data before calling this.
		/// </summary>
		protected virtual void LevelUp( string traitToRemove = "", string traitToAdd = "" )
		{
			_level++;
			_human.RemoveTrait( traitToRemove );
			_human.AddTrait( traitToAdd );

			DisposeLevelUpBubble();
		}
	}
}
