/*
 * Fills a personnel list with pooled actor elements, in the scroll view when one is set and
 * otherwise in the panel view. Element clicks are forwarded to a stored callback, then the view
 * refreshes. Only actors with the configured behaviour type are added, unless that type is Null.
 */
using Base;

using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
	public class HUDPersonelListSubView : HUDView
	{
		[SerializeField] private HUDScrollView scrollView;
		[SerializeField] private HUDPanelView panelView;
		[SerializeField] private string personelElementPool;
		[SerializeField] private BehaviourType compatibleBehaviour;

		private Action<HUDScrollElementActor> onScrollCallback;
		private Action<HUDPanelElementActor> onPanelCallback;

		public HUDScrollView ScrollView => scrollView;

		public HUDPanelView PanelView => panelView;
		protected override void OnActivate()
		{
		}

		protected override void OnDeactivate()
		{
		}

		public void SetCallback(Action<HUDScrollElementActor> callback)
		{
			onScrollCallback = callback;
		}

		protected override void OnRefresh()
		{
		}

		public void AssignPersonel(List<ActorHuman> actors)
		{
			for (int i = 0; i < actors.Count; i++)
			{
				// If neither view is set, matching actors are skipped and nothing is taken from
				// the pool.
				if(compatibleBehaviour == BehaviourType.Null || actors[i].HasBehaviourOfType(compatibleBehaviour))
				{
					if (scrollView != null)
					{
						HUDScrollElementActor element = ObjectPool.GetFromPool(personelElementPool)
							.GetComponent<HUDScrollElementActor>();

						scrollView.AddElement(element, false);
						element.AssignActor(actors[i]);
						element.Activate();
						// Subclass hook that runs after the element is activated; the panel branch
						// has no such hook.
						OnAssignActor(element);

						// Navigation is rebuilt after each added element rather than once at the
						// end.
						scrollView.RefreshNavigation();

					}
					else if (panelView != null)
					{
						HUDPanelElementActor element = ObjectPool.GetFromPool(personelElementPool)
							.GetComponent<HUDPanelElementActor>();

						panelView.AddElement(element);
						element.AssignActor(actors[i]);
						element.Activate();

						panelView.RefreshNavigation();
					}
				}
			}
		}

		protected virtual void OnAssignActor(HUDScrollElementActor element)
		{

		}

		public void OnPersonelClick(HUDScrollElementActor element)
		{
			onScrollCallback?.Invoke(element);
			Refresh();
		}

		public void OnPersonelClick(HUDPanelElementActor element)
		{
			onPanelCallback?.Invoke(element);
			Refresh();
		}
	}
}
