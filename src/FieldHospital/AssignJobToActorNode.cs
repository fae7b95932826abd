/*
 * Action node that gives a linked human actor a job, a building and a work shift from one
 * selection string such as "produce/RedMed". Begin saves the selection and the actor in node
 * storage, and the helper methods load them back: the part before the slash picks the job, and the
 * part after it picks the building and, for production, the resource. A medic team partner, when
 * present, receives the same building, shift and job. The editor offers the selections listed in
 * PredefinedPopupArray.
 */
using FSM;

namespace FieldHospital
{
    public class AssignJobToActorNode : ActionNode
    {

        public AssignJobToActorNode(NodeData data) : base(data)
        {
        }

        /// <summary>
        /// Backing array for the editor popup; it is rebuilt on each read of PredefinedPopupArray.
        /// </summary>
        private static string[] buildingJobs;

        private static string[] PredefinedPopupArray
        {
            get
            {

                // Each entry is a bare word or "group/place", which the parsers below split at the
                // first slash.
                buildingJobs = new string[13] {"none", "carryWounded/ADS", "carryWounded/CCS", "carryWounded/Cementary", "tendWounded/ADS"
              , "tendWounded/Hospital", "tendWounded/RehabTent"
              , "produce/RedMed", "produce/GreenMed", "produce/BlueMed", "produce/Alcohol", "produce/Food"
              ,"defend"};
                return buildingJobs;
            }
        }

        public override void Begin()
        {
            base.Begin();

            var actor = GetLinkedObject("actor") as ActorHuman;
            var shift = (int)GetLinkedNumber("shift");

            var jobType = GetLinkedString("assign");
            // Stored so that GetBuildingToAssign, GetJobName and GetProductionResource can Load
            // it; it must be saved before AssingToJob runs.
            Save(jobType, "");
            // Validate:
            if (actor)
            {
                // GetShiftType loads the actor back from storage, so this Save has to come before
                // AssingToJob.
                Save(actor);
                AssingToJob(actor, shift);
            }
            End();
        }

        /// <summary>
        /// Assign Job, Building and Shift to an Actor based on the saved selection and the given shift
        /// </summary>
        /// <param name="actor"></param>
        /// <param name="shift"></param>
        void AssingToJob(ActorHuman actor, int shift)
        {
            string building = GetBuildingToAssign();
            string job = GetJobName();

            // Partner of the medic team, or null when the actor has no medic team side data.
            var medic = (actor.HasSideDataOfType<ActorSideDataMedicTeam>()) ? actor.GetSideData<ActorSideDataMedicTeam>().Partner : null;
            //Assign the Building if requred
            if (!string.IsNullOrEmpty(building))
            {
                // Looks up the target building on player 0 by its type name; the result also
                // decides the shift type below.
                ActorBuilding actuallyAssigned = ((PlayerHuman)Base.PlayersManager.GetPlayerAgent(0)).Actors.FindBuilding(building, "", 0);
                // An explicit job wins over the actor's current one; for example "produce/Food"
                // gives job "engineer", so the actor is added as a worker only if the building's
                // behaviour is a production building.
                if (ActorMovable.IsJobCompatible(string.IsNullOrEmpty(job) ? actor.Job : job, "engineer"))
                {
                    AIBehaviourProductionBuilding production = actuallyAssigned.CurrentBehaviour as AIBehaviourProductionBuilding;
                    if (production != null)
                    {
                        actor.GetSideData<ActorSideDataWorker>().AssignBuilding(building);
                        var productionType = GetProductionResource();
                        production.AddWorker(actor, productionType, false);
                    }
                }
                else
                {
                    //Assign the medic team, if it exists (ignoring engineers because they don't have a partner)
                    if (medic)
                    {
                        medic.GetSideData<ActorSideDataWorker>().AssignBuilding(building);
                    }
                    actor.GetSideData<ActorSideDataWorker>().AssignBuilding(building);
                }
                //Decipher which shift type gets assigned
                var shiftType = GetShiftType(shift, actuallyAssigned);
                if (medic)
                {
                    medic.GetSideData<ActorSideDataWorker>().AssignShift(shiftType);
                }
                actor.GetSideData<ActorSideDataWorker>().AssignShift(shiftType);
            }
            //Assign the job
            if (!string.IsNullOrEmpty(job))
            {
                if (medic)
                {
                    medic.AssignJob(job, "_t1");
                }
                actor.AssignJob(job, "_t1");
            }
        }

        /// <summary>
        /// Returns the building type name for the place part of the saved selection, which is the
        /// text after the first slash or the whole string when there is none. For example
        /// "tendWounded/RehabTent" gives "rehab_tent", "none" gives "staff_lodging", and "defend"
        /// or any unknown value gives an empty string, which makes AssingToJob skip the building
        /// and shift steps.
        /// </summary>
        string GetBuildingToAssign()
        {
            Load(out string selectedBuilding, "");
            int separator = selectedBuilding.IndexOf("/");
            // A slash at index 0 does not count as a separator, so the string is then matched
            // whole.
            if (separator > 0)
            {
                selectedBuilding = selectedBuilding.Remove(0, separator + 1);
            }
            switch (selectedBuilding)
            {
                case "none":
                    return "staff_lodging";
                case "ADS":
                    return "admission_tent";
                case "CCS":
                    return "casualty_clearing_station";
                case "Cementary":
                    return "cemetery";
                case "Hospital":
                    return "hospital_surgical_ward";
                case "RehabTent":
                    return "rehab_tent";
                case "RedMed":
                case "GreenMed":
                case "BlueMed":
                    return "pharmacy";
                case "Alcohol":
                case "Food":
                    return "engineering_depot";
                case "defend":
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the job for the group part of the saved selection, the text before the first
        /// slash: "carryWounded/ADS" gives "medic", "produce/Food" gives "engineer" and "defend"
        /// gives "soldier". "none" and unknown groups give an empty string, so the actor keeps
        /// their current job.
        /// </summary>
        string GetJobName()
        {
            Load(out string selectedBuilding, "");
            int separator = selectedBuilding.IndexOf("/");
            if (separator > 0)
            {
                selectedBuilding = selectedBuilding.Remove(separator, selectedBuilding.Length - separator);
            }
            switch (selectedBuilding)
            {
                case "carryWounded":
                    return "medic";
                case "tendWounded":
                    return "nurse";
                case "produce":
                    return "engineer";
                case "defend":
                    return "soldier";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Returns the resource produced for the place part of the saved selection, e.g.
        /// "produce/BlueMed" gives "psychological_medicine"; places that produce nothing give an
        /// empty string.
        /// </summary>
        string GetProductionResource()
        {
            Load(out string selectedBuilding, "");
            int separator = selectedBuilding.IndexOf("/");
            if (separator > 0)
            {
                selectedBuilding = selectedBuilding.Remove(0, separator + 1);
            }
            switch (selectedBuilding)
            {
                case "RedMed":
                    return "physical_medicine";
                case "GreenMed":
                    return "chemical_medicine";
                case "BlueMed":
                    return "psychological_medicine";
                case "Alcohol":
                    return "alcohol";
                case "Food":
                    return "food";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Maps the building's shift scheme and the requested shift number to the actor's shift
        /// slot. In a worker building, medic-compatible jobs use the medics' scheme,
        /// nurse-compatible jobs use the nurses' scheme, and any other job keeps the 24-hour
        /// default. Buildings without a worker behaviour use the production behaviour's scheme.
        /// Numbers past the last slot clamp to it: with 8-hour shifts, 0 and 1 give the first slot,
        /// 2 the second, and 3 and above the third.
        /// </summary>
        ActorSideDataWorker.ActorShiftType GetShiftType(int shift, ActorBuilding building)
        {

            var shiftType = BuildingShiftType.Shift24H;
            Load(out ActorHuman actor);
            string job = GetJobName();
            if (string.IsNullOrEmpty(job))
            {
                job = actor.Job;
            }
            var currentBuildingBehaviour = building.GetCurrentBehaviour<AIBehaviourWorkerBuildingBase>(false);
            if (currentBuildingBehaviour != null)
            {
                if (ActorMovable.IsJobCompatible(job, "medic"))
                {
                    shiftType = currentBuildingBehaviour.CurrentBuildingMedicsShiftType;
                }
                else if (ActorMovable.IsJobCompatible(job, "nurse"))
                {
                    shiftType = currentBuildingBehaviour.CurrentBuildingNursesShiftType;
                }
            }
            else
            {
                shiftType = building.GetCurrentBehaviour<AIBehaviourProductionBuilding>(false).CurrentBuildingShiftType;
            }

            switch (shiftType)
            {
                case BuildingShiftType.Shift24H:
                    return ActorSideDataWorker.ActorShiftType.Shift24H;
                case BuildingShiftType.Shift12H:
                    // With 12-hour shifts, 0 or 1 gives the first slot, and 2 or any other value,
                    // negatives included, gives the second.
                    switch (shift)
                    {
                        case 0:
                            return ActorSideDataWorker.ActorShiftType.Shift12H1;
                        case 1:
                            return ActorSideDataWorker.ActorShiftType.Shift12H1;
                        case 2:
                            return ActorSideDataWorker.ActorShiftType.Shift12H2;
                        default:
                            return ActorSideDataWorker.ActorShiftType.Shift12H2;
                    }

                case BuildingShiftType.Shift8H:
                    switch (shift)
                    {
                        case 0:
                            return ActorSideDataWorker.ActorShiftType.Shift8H1;
                        case 1:
                            return ActorSideDataWorker.ActorShiftType.Shift8H1;
                        case 2:
                            return ActorSideDataWorker.ActorShiftType.Shift8H2;
                        case 3:
                            return ActorSideDataWorker.ActorShiftType.Shift8H3;
                        default:
                            return ActorSideDataWorker.ActorShiftType.Shift8H3;
                    }

                default:
                    // Any other scheme falls back to the first 8-hour slot.
                    return ActorSideDataWorker.ActorShiftType.Shift8H1;
            }

        }

        #region Editor Interface

        static string EditorType => "FSM.ActionNodeEditor";

        static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>> InConnectors
        {
            get
            {
                var result = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Type>>();
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("actor", typeof(ActorHuman)));
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("assign", typeof(string)));
                result.Add(new System.Collections.Generic.KeyValuePair<string, System.Type>("shift", typeof(int)));
                return result;
            }
        }
        #endregion Editor Interface
    }
}
