/*
 * Holds the player's resource amounts as doubles keyed by item id, clamped between 0 and a
 * per-resource cap taken from the warehouse upgrade tier. ChangeAmount adds a delta and raises a
 * low-stock prompt when a decrease lands at or below a fraction of the cap. SetAmount, which the
 * indexer uses, only clamps and raises the change event. Tick adds passive income scaled by a
 * metadata stat, the time-flow delta and a multiplier from the healed-to-deaths ratio. Debug
 * cheats can make GetAmount report 999999 and make HasSufficient and Spend ignore costs.
 * DecodeResourceCosts parses a row of cost strings into one shared static dictionary.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FieldHospital
{
    public class PlayerResourcesContainer : Base.ICommunicateCallback
    {
        /// <summary>
        /// Assigned just before Communicate.OnIssue(this), so the handler reads the low-resource
        /// prompt from here.
        /// </summary>
        public Base.CallbackParam Param { get; private set; }

        Dictionary<string, double> _resources;
        /// <summary>
        /// Static and filled once, by the first constructor, from GameData.Items.Keys; Tick and the
        /// static DecodeResourceCosts index by its order, so an instance must exist first.
        /// </summary>
        static string[] resourceKeys;
        PlayerGameAgent player;

        /// <summary>
        /// Also used as the starting capacity of _costs and as the upper bound of the low-stock
        /// threshold in ChangeAmount.
        /// </summary>
        const int MaxCap = 100;
        ActorBuilding warehouse;

        public void OnCallback(string marker)
        {

        }

        ActorBuilding Warehouse
        {
            // Looked up lazily and cached; a null result is not cached, so the lookup runs again
            // on each access until the building exists.
            get
            {
                if(warehouse == null)
                {
                    warehouse = player.Actors.FindBuilding("warehouse");
                }
                return warehouse;
            }
        }

        public PlayerResourcesContainer(PlayerGameAgent player)
        {
            this.player = player;

            if (resourceKeys == null)
            {
                resourceKeys = Base.GameData.Items.Keys;
            }

            _resources = new Dictionary<string, double>(resourceKeys.Length);

            // Each construction also initializes the DraftPointQuestsManager singleton.
            Base.MonoSingleton<DraftPointQuestsManager>.Instance.Initialize();
        }
        public void ChangeAmount(string resource, double amount)
        {
            // A resource never set reads as 0 here.
            _resources.TryGetValue(resource, out var prevValue);
            var newValue = prevValue + amount;

            //Get current cap for this resource, clamp between 0 and cap
            var maxCap = GetCurrentCap(resource);

            if(newValue < 0)
            {
                newValue = 0;
            }
            if(newValue > maxCap)
            {
                newValue = maxCap;
            }

            _resources[resource] = newValue;
            Events.Player.State.OnResourceChange.Invoke(resource);

            // The low-stock threshold is a fraction of the cap, limited to at most MaxCap: cap 400
            // with low_amount_float 0.1 gives 40, while cap 5000 gives 500, cut to 100.
            int low = (int)(maxCap * Base.GameData.Etc.resource_icon.low_amount_float);

            if(low > MaxCap)
            {
                low = MaxCap;
            }

            // Only a decrease can trigger the prompt: with low 40, going from 50 to 30 fires it,
            // but going from 30 to 35 does not.
            if(prevValue > newValue && newValue <= low)
            {
                // low notif
                Param = CallbackParamBuilder.Prepare.PromptCenter(CommunicateType.ResourceFallsBelowCap, new string[] { Base.GameData.Lang[resource], resource }).Create();
                
                Base.Events.Generic.Communicate.OnIssue(this);
            }
        }

        public void Tick()
        {
            // A zero count is replaced by 1 so the ratio below never divides by zero.
            int sum_deaths = (int)FSM.TempData.GetNumber("sum_deaths");
            if (sum_deaths == 0)
            {
                sum_deaths = 1;
            }

            int sum_healed = (int)FSM.TempData.GetNumber("sum_healed");
            if (sum_healed == 0)
            {
                sum_healed = 1;
            }

            // With 10 healed and 20 deaths the ratio is 0.5, so coeff is 0 and multi is 1.5. A
            // ratio of 1.4 or more gives multi 1.0, and a ratio of 0.95 gives coeff 0.5 and multi
            // 1.25.
            float coeff = (float)sum_healed / (float)sum_deaths;
            coeff = Mathf.Clamp01(Mathf.InverseLerp(0.5f, 1.4f, coeff));
            double multi = Mathf.Lerp(1.5f, 1f, coeff);

            for (int i = 0; i < resourceKeys.Length; i++) {
                string key = resourceKeys[i];
                double baseAmount = Base.GameData.Items[key].passive_income_int;
                
                if (baseAmount != 0)
                {
                    double amount = baseAmount;

                    amount /= 60; // Divide by seconds per each minute, because income is per minute

                    string param = Base.GameData.Items[key].passive_income_param;
                    if (!string.IsNullOrEmpty(param))
                    {
                        int paramValue = player.Metadata[param];
                        if (paramValue != 0)
                        {
                            // The metadata stat acts as a percentage bonus: a value of 25 gives
                            // 1.25, and -10 gives 0.9.
                            var coefficient = 1 + (paramValue * 0.01);

                            amount *= coefficient;
                        }
                    }

                    var final = amount * DayTimeController.TimeFlowDeltaTime;
                    final *= multi;
                    
                    // Goes through the indexer, so passive income is clamped to the cap by
                    // SetAmount but never raises the low-stock prompt.
                    this[key] += final;
                }
            }
        }

        public void SetAmount(string resource, double amount)
        {
            // Unlike ChangeAmount, a direct set raises the change event but no low-stock prompt.
            if (amount < 0)
            {
                amount = 0;
            }

            var maxCap = GetCurrentCap(resource);

            if (amount > maxCap)
            {
                amount = maxCap;
            }

            _resources[resource] = amount;
            Events.Player.State.OnResourceChange.Invoke(resource);
        }

        public double GetAmount(string resource)
        {
            // With the allres cheat on, every read, including those in HasSufficient and the
            // indexer, reports 999999.
            if (Base.DebugConsole.GetCheat("allres") > 0)
                return 999999;
            _resources.TryGetValue(resource, out var val);
            return val;
        }
        public double this[string resource]
        {
            get
            {
                return GetAmount(resource);
            }
            set
            {
                SetAmount(resource, value);
            }
        }

        public bool HasSufficient(Dictionary<string, double> costs)
        {
            if (Base.DebugConsole.GetCheat("leavemealoan") > 0)
                return true;
            foreach (var kvp in costs)
            {
                // Reads through the indexer, so a missing resource counts as 0.
                if (this[kvp.Key] < kvp.Value)
                {
                    return false;
                }
            }

            return true;
        }

        public void Spend(Dictionary<string, double> costs, float modifier = 0)
        {
            if (Base.DebugConsole.GetCheat("leavemealoan") > 0)
                return;
            foreach (var kvp in costs)
            {
                // The event reports the base cost cut to an int, while the deduction includes the
                // modifier: a cost of 10 with modifier 0.2 deducts 12 but reports 10.
                Events.Gameplay.Resources.OnResourceSpent.Invoke(kvp.Key, (int)kvp.Value);
                this[kvp.Key] -= kvp.Value * (1 + modifier);
            }
        }

        public void TakeActorsInventory(ActorMovable actor)
        {
            // The dictionary comes from a shared pool and is returned after use. Going through
            // ChangeAmount means each added item is capped and can raise the low-stock prompt.
            var invDict = Base.ObjectPool.GetFromGenericPool<Dictionary<string, double>>();

            actor.GetInventory(invDict);

            foreach (var res in invDict)
            {
                ChangeAmount(res.Key, res.Value);
            }

            Base.ObjectPool.ReturnToGenericPool(invDict);
        }

        public double GetCurrentCap(string resource)
        {
            int tier = 0;

            // Military drafts have no cap at all.
            if(resource == Base.GameData.Items.military_drafts.id)
            {
                return int.MaxValue;
            }

            if (Warehouse)
            {
                // Reads the cached field directly, since the Warehouse getter above has just
                // filled it.
                tier = warehouse.GetRoom(0).UpgradeTier;
            }

            string[] dataArr = Base.GameData.Items[resource].warehouse_capacity_cell;

            if (dataArr.Length == 0)
            {
                Debug.LogError("Maximum warehouse capacity of " + resource + " is not specified in the game data!");
                return 0;
            }

            // A tier beyond the data uses the last entry: tier 5 with three entries reads index 2.
            tier = Mathf.Clamp(tier, 0, dataArr.Length - 1);
            var data = dataArr[tier];

            if (int.TryParse(data, out var result))
            {
                // A zero or negative capacity in the data means the resource is uncapped.
                if (result <= 0)
                {
                    return int.MaxValue;
                }

                var mod = Warehouse ? Warehouse.GetParamModOfRoom(resource) : 0;

                // A room modifier of 0 means none; otherwise it multiplies, e.g. 200 with 1.5
                // gives 300, truncated to an int.
                if (!Mathf.Approximately(mod, 0f))
                {
                    result = (int)(result * mod);
                }

                return result;
            }
            else
            {
                Debug.LogError("Maximum warehouse capacity of " + resource + " is not an integer! " + data);

                return 0;
            }
        }

        public bool IsOverCap(string resource)
        {
            return GetAmount(resource) >= GetCurrentCap(resource);
        }

        /// <summary>
        /// One shared dictionary: each DecodeResourceCosts call clears and refills it, so a caller
        /// who keeps the result must copy it before the next call.
        /// </summary>
        static Dictionary<string, double> _costs = new Dictionary<string, double>(MaxCap);

        public static Dictionary<string, double> DecodeResourceCosts(string[] rawData, float costModifier = 0f)
        {
            if(_costs.Count > 0)
            {
                _costs.Clear();
            }

            // Costs are positional: rawData[i] is the cost of resourceKeys[i], and parsing stops
            // at whichever array is shorter.
            for (int i = 0; i < resourceKeys.Length && i < rawData.Length; i++)
            {
                // A value that fails to parse becomes 0, yet is still stored under its key.
                double.TryParse(rawData[i], out var val);

                // Here the modifier multiplies directly ("20" with 1.5 gives 30), unlike Spend,
                // which scales by 1 + modifier; 0 means no modifier.
                if (val != 0 && !Mathf.Approximately(costModifier, 0f))
                {
                    val *= costModifier;
                }

                _costs[resourceKeys[i]] = val;
            }

            return _costs;
        }

        public void GetDataForSerialization(out Base.StringDoublePair[] container)
        {
            container = Base.SpecificPairUtility.FromDictionary(_resources);
        }
    }
}
