/*
 * Starts a plague among the first player's civilians and then grows it over time. Begin infects an
 * initial share of civilians, stores a scaled spread rate in the player's metadata, and subscribes
 * to upgrade, ration and plague-end events before ending the node. Rare ticks keep running after
 * that. Each tick advances a logistic-growth estimate of the infected count and infects healthy
 * civilians until the real count catches up. When no one is infected, the tick resets civilian
 * status and raises the plague-ended event, which this node handles by stopping its ticks and
 * subscriptions.
 */
using Base.Events;
using FSM;

namespace FieldHospital
{
    public class StartPlagueNode : ActionNode, IRareTickableNode, IEventNode
    {
        #region Properties

        /// <summary>
        /// Both upgrade completion and ration changes trigger RefreshSpreadRate, because either can
        /// change the reduction subtracted from the spread rate.
        /// </summary>
        private Event<BuildingRoom, string> EvOnUpgradeFinished => Events.Building.Upgrade.OnFinish;
        private Event<string> EvOnRationsChanged => Events.Gameplay.Resources.OnAssignedRationsChange;
        private Event EvOnPlagueEnded => Events.Gameplay.Plague.OnPlagueEnded;

        #endregion Properties

        /// <summary>
        /// Set in Begin and again in OnGameLoaded; every other method depends on it.
        /// </summary>
        PlayerHuman _player;
        /// <summary>
        /// Fractional target for the number of infected civilians. Only its integer part decides
        /// how many are infected, so small per-tick gains add up across ticks.
        /// </summary>
        float _n;
        /// <summary>
        /// Step size of each logistic update; it equals 1/1440.
        /// </summary>
        const float DT = 0.00069444446f;

        #region Methods

        public StartPlagueNode(NodeData data) : base(data)
        {
        }

        public override void Begin()
        {
            base.Begin();

            // The plague always applies to player agent 0.
            _player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            _player.Civilians.ChangeCivilianStatus(CivilianActorsManager.State.Plague);

            var allCivilians = Base.ObjectPool.GetFromGenericPool<System.Collections.Generic.List<ActorHuman>>();
            _player.Actors.GetAllActorsWithJob("civilian", ref allCivilians);

            var startingPercentage = GetLinkedNumber("startingPercentage");
            var total = allCivilians.Count;
            // Example: 50 civilians at startingPercentage 10 gives 50 * 10 / 100 = 5 initial
            // infections.
            _n = (int)(total * startingPercentage / 100f);

            var spreadRate = GetLinkedNumber("spreadRate") - GetCurrentSpreadRateReduction();
            // Stored as an integer scaled by STAT_RESOLUTION, so precision finer than
            // 1/STAT_RESOLUTION is lost. RareTick divides it back out.
            _player.Metadata["spreadRate"] = (int)(spreadRate * Actor.STAT_RESOLUTION);
            _player.Metadata["plagueStartCivilianCount"] = total;

            // Counts infections made here. Civilians who are already diseased or recovered are
            // skipped and do not count toward _n.
            var i = 0;
            foreach (var civilian in allCivilians)
            {
                if (civilian.IsJob("civilian")
                    && !civilian.HasState("disease_1")
                    && !civilian.HasState("disease_2")
                    && !civilian.HasState("recovered"))
                {
                    civilian.AddState(UnityEngine.Random.Range(0, 2) == 0 ? "disease_1" : "disease_2");
                    i++;
                }

                if (i >= (int)_n)
                    break;
            }

            Base.ObjectPool.ReturnToGenericPool<System.Collections.Generic.List<ActorHuman>>(allCivilians);

            // Ticking and subscriptions stay active after End(), so the plague keeps evolving once
            // this node has finished.
            NodeThread.Current.StartRareTicking(this);
            NodeThread.Current.SubscribeToEvent(EvOnUpgradeFinished, this, RefreshSpreadRate);
            NodeThread.Current.SubscribeToEvent(EvOnRationsChanged, this, RefreshSpreadRate);
            NodeThread.Current.SubscribeToEvent(EvOnPlagueEnded, this, OnPlagueEnded);
            Events.Gameplay.Plague.OnPlagueStarted.Invoke();
            End();
        }

        /// <summary>
        /// Recomputes the metadata spread rate from the linked base rate minus the current
        /// reduction, exactly as Begin does.
        /// </summary>
        void RefreshSpreadRate()
        {
            var spreadRate = GetLinkedNumber("spreadRate") - GetCurrentSpreadRateReduction();
            _player.Metadata["spreadRate"] = (int)(spreadRate * Actor.STAT_RESOLUTION);
        }

        public void RareTick()
        {
            var civilians = Base.ObjectPool.GetFromGenericPool<System.Collections.Generic.List<ActorHuman>>();
            _player.Actors.GetAllActorsWithJob("civilian", ref civilians);
            var infected = _player.Actors.CountActorsWithState("disease_1")
                + _player.Actors.CountActorsWithState("disease_2");
            var total = civilians.Count;

            var mid = (float)_player.Metadata["spreadRate"] / (float)Actor.STAT_RESOLUTION;
            // Logistic growth with carrying capacity total. Example: with _n = 10, total = 100 and
            // rate 2, the gain is 2 * 0.9 * 10 / 1440 = 0.0125, so _n becomes 10.0125.
            _n = _n + mid * (1f - (_n / total)) * _n * DT;

            foreach (var civilian in civilians)
            {
                // Stops once the live infected count reaches the integer part of _n, so each tick
                // adds at most the shortfall.
                if (infected >= (int)_n)
                    break;

                // Choose only healthy people
                if (civilian.Health > 0
                    && !civilian.HasState("recovered")
                    && !civilian.HasState("disease_1")
                    && !civilian.HasState("disease_2")
                    && !civilian.HasState("rehab"))
                {
                    civilian.AddState(UnityEngine.Random.Range(0, 2) == 0 ? "disease_1" : "disease_2");
                    infected++;
                }
            }

            // An infected count of zero ends the plague. The event raised here reaches
            // OnPlagueEnded on this node.
            if (infected == 0)
            {
                _player.Civilians.ChangeCivilianStatus(CivilianActorsManager.State.Neutral);
                Events.Gameplay.Plague.OnPlagueEnded.Invoke();
            }
            Base.ObjectPool.ReturnToGenericPool<System.Collections.Generic.List<ActorHuman>>(civilians);
        }

        /// <summary>
        /// Undoes everything Begin set up for ticking and event handling.
        /// </summary>
        void OnPlagueEnded()
        {
            NodeThread.Current.StopRareTicking(this);
            NodeThread.Current.UnsubscribeFromEvent(EvOnUpgradeFinished, this);
            NodeThread.Current.UnsubscribeFromEvent(EvOnRationsChanged, this);
            NodeThread.Current.UnsubscribeFromEvent(EvOnPlagueEnded, this);
        }

        /// <summary>
        /// Each of the five rooms found at upgrade tier 2 or higher adds
        /// buildingUpgradeRateReductionPercent, and nutritious rations add their own percent. The
        /// sum is divided by 100. Example: two upgraded rooms at 10 plus rations at 5 give 0.25.
        /// Callers subtract this directly from the linked spread rate, so a base rate of 1.5
        /// becomes 1.25.
        /// </summary>
        float GetCurrentSpreadRateReduction()
        {
            // Building upgrade spreadRate reduction
            var upgradeReduction = GetLinkedNumber("buildingUpgradeRateReductionPercent");
            var rationReduction = GetLinkedNumber("nutritiousRationsSpreadRateReductionPercent");

            var centre = _player.Actors.FindBuildingRoom("hospital_surgical_ward", false);
            var ward = _player.Actors.FindBuildingRoom("hospital_chemical_ward", false);
            var psychological = _player.Actors.FindBuildingRoom("hospital_psychological_ward", false);
            var ads = _player.Actors.FindBuildingRoom("admission_tent", false);
            var rehab = _player.Actors.FindBuildingRoom("rehab_tent", false);
            var surgicalUpgradeRed = (centre != null) && (centre.UpgradeTier >= 2) ? upgradeReduction : 0f;
            var wardUpgradeRed = (ward != null) && (ward.UpgradeTier >= 2) ? upgradeReduction : 0f;
            var hospitalUpgradeRed = (psychological != null) && (psychological.UpgradeTier >= 2) ? upgradeReduction : 0f;
            var admissionUpgradeRed = (ads != null) && (ads.UpgradeTier >= 2) ? upgradeReduction : 0f;
            var rehabUpgradeRed = (rehab != null) && (rehab.UpgradeTier >= 2) ? upgradeReduction : 0f;
            var ration = (FSM.TempData.GetString("rationType") == Base.GameData.Food.nutritious_rations.id) ? rationReduction : 0f;
            var spreadRateReduction = (surgicalUpgradeRed + wardUpgradeRed + hospitalUpgradeRed + admissionUpgradeRed + rehabUpgradeRed + ration) / 100f;

            return spreadRateReduction;
        }

        /// <summary>
        /// Only _n is saved. The spread rate persists in the player's metadata.
        /// </summary>
        public void OnGameSave()
        {
            base.Save(_n, "n");
        }

        /// <summary>
        /// Restores _n, the player reference and the three event subscriptions that Begin set up.
        /// </summary>
        public void OnGameLoaded()
        {
            base.Load(out _n, "n");
            _player = Base.PlayersManager.GetPlayerAgent(0) as PlayerHuman;

            NodeThread.Current.SubscribeToEvent(EvOnUpgradeFinished, this, RefreshSpreadRate);
            NodeThread.Current.SubscribeToEvent(EvOnRationsChanged, this, RefreshSpreadRate);
            NodeThread.Current.SubscribeToEvent(EvOnPlagueEnded, this, OnPlagueEnded);
        }

        #endregion Methods

        #region Editor Interface

        static string EditorType => "FSM.ActionNodeEditor";

        /// <summary>
        /// Declares the four numeric inputs that this node reads through GetLinkedNumber. Their
        /// names must match those calls.
        /// </summary>
        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>>();
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("startingPercentage", typeof(float)));
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("spreadRate", typeof(float)));
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("buildingUpgradeRateReductionPercent", typeof(float)));
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("nutritiousRationsSpreadRateReductionPercent", typeof(float)));
                return result;
            }
        }

        #endregion Editor Interface
    }
}
