/*
 * Drives the worker-assignment panel for one production resource. The serialized resource id picks
 * a game-data item; that item's related building is looked up among the human player's actors to
 * reach its AIBehaviourProductionBuilding. RefreshDetails builds a localized line showing per-hour
 * inputs and output, and fills the worker, stock and cap counters. Update keeps only the progress
 * bar and current stock live. Slot capacity, the filtered worker list and new assignments all go
 * through the same behaviour, keyed by this resource, so slots and workers are counted per
 * resource inside the building.
 */
using Base;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace FieldHospital
{
    public class CUIWorkersAssignmentProduction : CUIWorkersAssignmentBuildingExpandable
    {
        /// <summary>
        /// Game-data item id of the produced resource. It keys every behaviour query, the player's
        /// resource store and the worker filter, and its related_building names the building this
        /// panel controls.
        /// </summary>
        [SerializeField, GameDataSheetKey("TEC_Game_Resources")]
        private string resource;
        [SerializeField]
        private TMP_Text engineersAssigned = null;
        [SerializeField]
        private TMP_Text currentValue = null;
        [SerializeField]
        private TMP_Text resourceCap = null;
        [SerializeField]
        private Slider resourceCreationProgress = null;
        [SerializeField]
        private TextFormattable producionInformation;
        /// <summary>
        /// Localization keys. The per-hour template is filled by replacing its {0} placeholder with
        /// a resource id and {count} with a rounded amount.
        /// </summary>
        private const string RESOURCE_PER_HOUR = "HUD_ResourcePerHour";
        private const string UNIT_PER_HOUR= "HUD_PerHour";

        public override string Building => GameData.Items[resource].related_building;
        public override string Context => resource;

        public override void RefreshDetails()
        {
            AIBehaviourProductionBuilding behaviour = FetchBehaviour();
            var usage = behaviour.GetCreationUsage(resource);
            PlayerHuman player = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            int currentAmount = (int)player.Resources[resource];
            int currentCap = (int)player.Resources.GetCurrentCap(resource);
            float speed = behaviour.GetCreationSpeed(resource);
            // With no production speed the information line is cleared, so no zero rates are
            // shown.
            if (!Mathf.Approximately(speed, 0)) 
            { 
                // Pooled scratch map of the inputs this resource consumes. It goes back to the
                // pool once the text is built.
                Dictionary<string, double> temp = ObjectPool.GetFromGenericPool<Dictionary<string, double>>();
                string informationText = "";
                foreach (KeyValuePair<string, double> kvp in usage)
                {
                    // Inputs with zero usage are dropped so they produce no term in the line.
                    if (kvp.Value != 0) { temp.Add(kvp.Key, kvp.Value); }
                }
                // counter starts at the last entry's index, so "+ " follows every input except the
                // last. With two inputs it reads 1 then 0.
                int counter = temp.Count-1;
                foreach (KeyValuePair<string, double> kvp in temp)
                {
                    string usageText = GameData.Lang[RESOURCE_PER_HOUR];
                    usageText = usageText.Replace("{0}", kvp.Key);
                    // Input rate is usage times production speed, rounded to one decimal: usage
                    // 0.5 at speed 3 gives 1.5.
                    usageText = usageText.Replace("{count}", Math.Round(kvp.Value * speed, 1).ToString());
                    informationText += usageText;
                    if (counter > 0) { informationText += "+ "; }
                    counter--;
                }
                informationText += "<size=8><#Resources_ArrowRight></size> ";
                string outputText = GameData.Lang[RESOURCE_PER_HOUR];
                string resourceText = resource;
                // For pharmacy outputs, GetMedicineName swaps the resource id for another key.
                // Other ids, and pharmacy ids it does not match, are used unchanged.
                if (GameData.Items[resource].related_building == "pharmacy")
                {
                    GetMedicineName(resource, ref resourceText);
                }
                outputText = outputText.Replace("{0}", resourceText); 
                outputText = outputText.Replace("{count}", Math.Round(speed, 1).ToString());
                informationText += outputText;
                informationText = informationText + " " + GameData.Lang[UNIT_PER_HOUR];
                producionInformation.SetText(informationText);
                ObjectPool.ReturnToGenericPool(temp);
            }
            else
            {
                producionInformation.SetText("");
            }
            SetCurrentMaxText(engineersAssigned, FilledSlotsCount, AvailableSlotsCount);
            SetNumberText(currentValue, currentAmount);
            SetNumberText(resourceCap, currentCap);
            // The slider is hidden while progress is approximately zero, so an idle building shows
            // no empty bar.
            resourceCreationProgress.value = behaviour.GetCreationProgress(resource);
            resourceCreationProgress.gameObject.SetActive(!Mathf.Approximately(resourceCreationProgress.value, 0));
        }

        /// <summary>
        /// changedName is left untouched for names outside the three cases, so the caller's default
        /// stays.
        /// </summary>
        private void GetMedicineName(string name, ref string changedName)
        {
            switch(name)
            {
                case "physical_medicine":
                    changedName = "MedRed";
                    break;
                case "chemical_medicine":
                    changedName = "MedGreen";
                    break;
                case "psychological_medicine":
                    changedName = "MedBlue";
                    break;
            }
        }

        /// <summary>
        /// Refreshes only the fast-changing values each frame. The production line and cap change
        /// only through RefreshDetails.
        /// </summary>
        protected override void Update()
        {
            base.Update();
            AIBehaviourProductionBuilding behaviour = FetchBehaviour();
            resourceCreationProgress.value = behaviour.GetCreationProgress(resource);
            int currentAmount = (int)((PlayersManager.GetPlayerAgent(0) as PlayerHuman).Resources[resource]);
            SetNumberText(currentValue, currentAmount);
        }

        protected override int GetSlotsCapacity(bool inluceAllRooms = false)
        {
            AIBehaviourProductionBuilding behaviour = FetchBehaviour();
            // A resource not yet unlocked for creation offers no slots, whatever the building's
            // capacity.
            if (!behaviour.IsUnlockedForCreation(resource))
            {
                return 0;
            }
            return behaviour.GetBuildingAvailableSlotsCount(resource);
        }

        /// <summary>
        /// Fills workers with every player actor holding this panel's job. It then walks backwards
        /// removing those assigned to a different resource, so RemoveAt never shifts an entry not
        /// yet checked.
        /// </summary>
        protected override void GetActorsAssigned(ref List<ActorHuman> workers)
        {
            (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.GetAllActorsWithJob(_job, ref workers);
            for (int i = workers.Count - 1; i >= 0; i--)
            {
                if (workers[i].GetSideData<ActorSideDataWorker>().AssignedBuildingType != resource)
                {
                    workers.RemoveAt(i);
                }
            }
        }

        private AIBehaviourProductionBuilding FetchBehaviour()
        {
            return (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Actors.FindBuilding(Building).CurrentBehaviour as AIBehaviourProductionBuilding;
        }

        /// <summary>
        /// Base handling runs first. The behaviour is then told which resource the new worker
        /// produces.
        /// </summary>
        public override void OnActorAssigned(ActorHuman actor)
        {
            base.OnActorAssigned(actor);
            AIBehaviourProductionBuilding behaviour = FetchBehaviour();
            behaviour.AddWorker(actor, resource);
        }

        public override void OnActorUnassigned(ActorHuman actor)
        {
            base.OnActorUnassigned(actor);
        }
    }
}
