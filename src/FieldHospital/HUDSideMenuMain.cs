/*
 * A radial side-menu entry that owns a fixed list of sub-buttons. Initialize gives each button one
 * context from a fixed sequence, in order, before the base initializer runs. The entry reports
 * itself active only while at least one button wants to be. Selecting shows the sub-view, and
 * deselecting or enabling hides it. RefreshInstances turns off unwanted buttons and deals the rest
 * alternately into the left and right bars; the visibility methods set IsHidden on buttons and
 * then call it.
 */
using System.Collections.Generic;
using Base;
using UnityEngine;
using UnityEngine.UI;

namespace FieldHospital
{
    public class HUDSideMenuMain : HUDRadialInstance<string>
    {
        [SerializeField] private GameObject subView;
        [SerializeField] private Transform leftBar;
        [SerializeField] private Transform rightBar;
        [SerializeField] private List<HUDRadialSideMenuButton> instances;

        #region Properties

        public override string InfoName => GameData.Lang["SideMenu"];
        public override bool ShouldBeActive => CountAvalilableButtons() > 0;

        protected override Sprite Icon => IconContainer.FindIcon(Context);

        #endregion

        #region Inputs

        public override void Invoke()
        {
        }

        #endregion

        #region Initialize

        public override void Initialize(string context)
        {
            InitializeSubButtons();
            base.Initialize(context);
        }

        protected override void OnEnable()
        {
            base.OnEnable();

            HideRadial();
        }

        #endregion

        #region Select

        public override void Select()
        {
            base.Select();

            ShowRadial();
        }

        public override void Deselect()
        {
            base.Deselect();

            HideRadial();
        }

        #endregion

        #region Controls

        public void ShowRadial()
        {
            subView.gameObject.SetActive(true);
        }

        public void HideRadial()
        {
            subView.gameObject.SetActive(false);
        }

        public void RefreshInstances()
        {
            // The side alternates per visible button only. Example: with A hidden and B, C, D
            // visible, B goes left, C right and D left.
            bool state = false;

            foreach (HUDRadialSideMenuButton instance in instances)
            {
                if (!instance.ShouldBeActive)
                {
                    instance.ChangeAvailability(false);
                    instance.gameObject.SetActive(false);
                    continue;
                }

                if (!state)
                {
                    (instance as Component).transform.SetParent(leftBar);
                }
                else
                {
                    (instance as Component).transform.SetParent(rightBar);
                }

                instance.ChangeAvailability(true);
                instance.gameObject.SetActive(true);
                (instance as Component).transform.LocalReset();
                state = !state;
            }

            // Both bars are rebuilt immediately so the reparented buttons get their positions this
            // frame.
            LayoutRebuilder.ForceRebuildLayoutImmediate(rightBar as RectTransform);
            LayoutRebuilder.ForceRebuildLayoutImmediate(leftBar as RectTransform);
        }

        private void InitializeSubButtons()
        {
            // The context list is borrowed from a generic pool and returned after the loop.
            List<string> contexts = ObjectPool.GetFromGenericPool<List<string>>();

            contexts.Add("cui_workers");
            contexts.Add("cui_workers_list");
            contexts.Add("cui_patients");
            contexts.Add("cui_upgrades");
            // Entries with a slash carry a second part after it, which ChangeInstanceVisibility
            // compares against a button's SubContext.
            contexts.Add("cui_trains/cui_order");
            contexts.Add("cui_trains/cui_personel");
            contexts.Add("cui_trains/cui_trainSchedule");
            contexts.Add("cui_warehouse");
            contexts.Add("cui_cemetery");
            contexts.Add("cui_kitchen");

            for (int i = 0; i < contexts.Count; i++)
            {
                // Extra contexts beyond the button count are dropped. Buttons past the tenth get
                // no context here.
                if (i >= instances.Count)
                {
                    break;
                }

                instances[i].Initialize(contexts[i]);
            }

            ObjectPool.ReturnToGenericPool<List<string>>(contexts);
        }

        private int CountAvalilableButtons()
        {
            int count = 0;
            foreach (var instance in instances)
            {
                if (instance.ShouldBeActive)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Applies the same hidden flag to every button, then lays them out again.
        /// </summary>
        public void ChangeVisibility(bool state)
        {
            foreach (var instance in instances)
            {
                instance.IsHidden = state;
            }

            RefreshInstances();
        }

        /// <summary>
        /// Splits name at '/'. The first part must equal a button's Context. When a second part
        /// exists and the button is a HUDRadialInstanceCUI, its SubContext must equal that part
        /// too. Only the first matching button changes, and false means none matched.
        /// </summary>
        public bool ChangeInstanceVisibility(string name, bool hide)
        {
            foreach (var instance in instances)
            {
                if (instance is HUDRadialInstance<string> contextInstance)
                {
                    var individual = name.Split('/');
                    if (contextInstance.Context == individual[0])
                    {
                        if (individual.Length > 1)
                        {
                            if (contextInstance is HUDRadialInstanceCUI cInstance && cInstance.SubContext != individual[1])
                            {
                                continue;
                            }
                        }

                        instance.IsHidden = hide;
                        if (!hide)
                        {
                            instance.Refresh();
                        }

                        RefreshInstances();
                        return true;
                    }
                }
            }

            return false;
        }

        #endregion
    }
}
