/*
 * Lets the player pick workers for a task by moving pooled buttons between an available list and a
 * fixed set of slots, then creates one behaviour of the configured type from them. FillActors
 * spawns a button per worker and stores the target lists before activating. Each click moves a
 * button's pair between the two lists and swaps its listener. Deactivation returns the buttons to
 * their pool and the stored lists to the generic pool.
 */
#region Using Directives

using System.Collections.Generic;

using Base;

using UnityEngine;
using UnityEngine.UI;


#endregion


namespace FieldHospital
{
	public class HUDBehaviourAssignerView : HUDView
	{
		[SerializeField] private string slotPool;
		[SerializeField] private RectTransform[] currentSlots;
		[SerializeField] private RectTransform availableSlotsParent;
		[SerializeField] private BehaviourType behaviourType;

		/// <summary>
		/// Each pair ties a pooled button to its actor; clicks move the pair between these two
		/// lists.
		/// </summary>
		protected List<KeyValuePair<PoolableObject, Actor>> _currentWorkersButtons;
		protected List<KeyValuePair<PoolableObject, Actor>> _availableWorkersButtons;

		protected List<Actor> targets;
		protected List<Actor> sideTargets;
		protected List<object> parameters;

		public override void Initialize()
		{
			base.Initialize();

			_currentWorkersButtons = new List<KeyValuePair<PoolableObject, Actor>>(currentSlots.Length);
			_availableWorkersButtons = new List<KeyValuePair<PoolableObject, Actor>>(20);
		}
		protected override void OnActivate()
		{
		}

		protected override void OnRefresh()
		{
		}

		protected override void OnDeactivate()
		{
			ReturnPools();
			ReturnLists();
		}
		/// <summary>
		/// The target, side-target and parameter lists are kept and later returned to the generic
		/// pool by ReturnLists, so the caller must not reuse them after passing them in.
		/// </summary>
		public virtual void FillActors(List<Actor> workers,
			List<Actor> targets,
			List<Actor> sideTargets,
			List<object> parameters = null)
		{
			for (int i = 0; i < workers.Count; i++)
			{
				AddAvailableWorkerButton(workers[i]);
			}

			this.targets = targets;
			this.sideTargets = sideTargets;
			this.parameters = parameters;

			Activate();
		}

		public virtual void Execute()
		{
			// This local list shadows the targets field, which is passed below as this.targets.
			// Order follows selection: with three slots, picking A, B, C, then removing A and
			// picking D gives B, C, D, so B's owner creates the behaviour.
			List<Actor> targets = ObjectPool.GetFromGenericPool<List<Actor>>();

			for (int i = 0; i < _currentWorkersButtons.Count; i++)
			{
				var current = _currentWorkersButtons[i];
				var actor = current.Value;

				targets.Add(actor);
			}

			// On no workers or a refused assignment the view stays open, and only the temporary
			// list is returned.
			if (targets.Count == 0 || !CanAssign())
			{
				_ = ObjectPool.ReturnToGenericPool(targets);
				return;
			}

			SceneAudioManager.Play2DSound("UI_Confirm");

			PlayerGameAgent owner = PlayersManager.GetPlayerAgent(targets[0].Owner) as PlayerGameAgent;
			var behaviour = owner.Orders.CreateBehaviour(behaviourType, targets,
				this.targets, sideTargets, parameters);

			OnCreateBehaviour(behaviour);

			Events.Player.Controls.OnAssignTask.Invoke();

			// ReturnLists runs before Deactivate, so the lists are released here; the later call
			// from OnDeactivate then finds targets null and does nothing.
			_ = ObjectPool.ReturnToGenericPool(targets);
			ReturnLists();
			Deactivate();
		}

		protected virtual void OnCreateBehaviour(AIBehaviour behaviour) { }
		protected virtual bool CanAssign() { return true; }

		private void AddAvailableWorkerButton(Actor actor)
		{
			PoolableObject poolable = ObjectPool.GetFromPool(slotPool);
			Button button = poolable.GetComponent<Button>();
			button.onClick.AddListener(() =>
				OnAvailableWorkerSelected(actor as ActorHuman, poolable));

			button.transform.SetParent(availableSlotsParent);
			button.GetComponentInChildren<Text>().text = actor.ToString();

			_availableWorkersButtons.Add(new KeyValuePair<PoolableObject, Actor>(poolable, actor));
		}

		private void ReturnPools()
		{
			// Null when Initialize has not run yet, so deactivating before that does nothing here.
			if (_currentWorkersButtons == null)
				return;

			ReturnAllFromList(_currentWorkersButtons);
			ReturnAllFromList(_availableWorkersButtons);

			_currentWorkersButtons.Clear();
			_availableWorkersButtons.Clear();
		}

		private void ReturnLists()
		{
			if (targets == null)
				return;

			_ = ObjectPool.ReturnToGenericPool(targets);
			_ = ObjectPool.ReturnToGenericPool(sideTargets);

			if (parameters != null)
				_ = ObjectPool.ReturnToGenericPool(parameters);

			targets = null;
			sideTargets = null;
			parameters = null;
		}

		private void ReturnAllFromList(List<KeyValuePair<PoolableObject, Actor>> list)
		{
			for (int i = 0; i < list.Count; i++)
			{
				KeyValuePair<PoolableObject, Actor> pair = list[i];
				Button button = pair.Key.GetComponent<Button>();
				// Listeners are cleared before the button goes back to the pool, so a reused
				// button does not keep calling closures over this view's actors.
				button.onClick.RemoveAllListeners();
				ObjectPool.ReturnToPool(pair.Key);
			}
		}

		private void OnSlotClicked(ActorHuman actor, PoolableObject poolable)
		{
			int availableSlot = -1;
			Button button = poolable.GetComponent<Button>();
			for (int i = 0; i < currentSlots.Length; i++)
			{
				if (button.transform.IsAmongChildrenOf(currentSlots[i]))
				{
					availableSlot = i;
					break;
				}
			}

			if (availableSlot == -1)
				return;

			SceneAudioManager.Play2DSound("UI_RemoveFromAssignment");

			int index = FindPoolable(poolable, _currentWorkersButtons);
			var temp = _currentWorkersButtons[index];
			_currentWorkersButtons.RemoveAt(index);
			_availableWorkersButtons.Add(temp);

			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(() => OnAvailableWorkerSelected(actor, poolable));

			button.transform.SetParent(availableSlotsParent);
			OnSlotStateChange();
		}

		private void OnAvailableWorkerSelected(ActorHuman actor, PoolableObject poolable)
		{
			int availableSlot = -1;
			// Takes the lowest-index slot with no child; if every slot is filled the click is
			// ignored.
			for (int i = 0; i < currentSlots.Length && availableSlot == -1; i++)
				if (currentSlots[i].childCount <= 0)
					availableSlot = i;

			if (availableSlot == -1)
				return;

			SceneAudioManager.Play2DSound("UI_AddToAssignment");

			int index = FindPoolable(poolable, _availableWorkersButtons);
			_availableWorkersButtons.RemoveAt(index);
			_currentWorkersButtons.Add(new KeyValuePair<PoolableObject, Actor>(poolable, actor));

			Button button = poolable.GetComponent<Button>();
			button.onClick.RemoveAllListeners();
			button.onClick.AddListener(() => OnSlotClicked(actor, poolable));
			button.transform.SetParent(currentSlots[availableSlot]);
			button.transform.LocalReset();

			OnSlotStateChange();
		}

		private int FindPoolable(PoolableObject poolable, List<KeyValuePair<PoolableObject, Actor>> list)
		{
			for (int i = 0; i < list.Count; i++)
			{
				if (list[i].Key == poolable)
					return i;
			}

			return -1;
		}

		protected virtual void OnSlotStateChange()
		{ }

	}
}
