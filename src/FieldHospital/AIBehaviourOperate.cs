/*
 * Runs one surgical operation as a three-stage behaviour: Part1 brings the head doctor into a
 * worker slot of the hospital and rolls a possible emergency, Part2 advances progress every frame
 * and drains energy, and Part3 rolls the outcome and applies healing, disability or death. OnFire
 * charges medicine and caches the operation length, the nurse speed multiplier and the energy
 * step, and the parts and IncreaseProgress then read these shared fields. An emergency fires when
 * progress passes emergencyMoment, which pauses progress until ExecuteEmergency applies the
 * player's choice. Static calculators for time, cost, energy and chances multiply base injury
 * values by optional modifiers, where a zero parameter counts as "no modifier". Save data restores
 * progress and the emergency, and OnFire's load branch rebuilds the rest.
 */
using System.Collections.Generic;
using UnityEngine;
using Base;

namespace FieldHospital
{
    /// <summary>
    /// AIBehaviourOperate - поведение доктора во время хирургической операции.
    /// Управляет прогрессом операции, эмердженси-событиями и результатом.
    /// </summary>
    public class AIBehaviourOperate : AIBehaviour, ICommunicateCallback
    {
        //==========================================
        // PROPERTIES / СВОЙСТВА
        //==========================================
        
        /// <summary>Приоритет поведения в списке</summary>
        public override int ListingPriority => 10000;
        
        /// <summary>Тип поведения: хирургическая операция</summary>
        public override BehaviourType Type => BehaviourType.Operate;
        
        /// <summary>Главный хирург</summary>
        public ActorHuman HeadDoctor => actors[0] as ActorHuman;
        
        /// <summary>Пациент, находящийся на операции</summary>
        public ActorHuman Patient => targets.Count > 0 ? (targets[0] as ActorHuman) : null;
        
        /// <summary>Больница, где идёт операция</summary>
        private ActorBuilding Hospital => sideTargets[0] as ActorBuilding;
        
        /// <summary>Ранения/состояние пациента</summary>
        public ActorStateInjury Injury { get; private set; }
        
        /// <summary>Текущее эмердженси-событие во время операции</summary>
        public Emergency CurrentEmergency { get; private set; }
        
        /// <summary>Ожидает ли игрок ответа на эмердженси-событие</summary>
        public bool EmergencyPending => awaitingEmergencyReaction;
        
        /// <summary>Общее время операции в минутах</summary>
        public int OperationTime => totalOperationTime;
        
        /// <summary>Эффект при смерти цели: удаление</summary>
        protected override OnTargetDeath OnTargetDeathEffect => OnTargetDeath.Remove;
        
        //==========================================
        // FIELDS / ПОЛЯ
        //==========================================
        
        /// <summary>Процент прогресса операции (0-1)</summary>
        public float PercentProgress => progress / totalOperationTime;

        /// <summary>Ключ рандом-колоды исхода операции</summary>
        const string OperationOutcomeDeck = "healChance";
        
        /// <summary>Ключ рандом-колоды эмердженси-событий</summary>
        const string EmergencyDeck = "operationEmergency";
        
        /// <summary>Текущий прогресс операции (в условных единицах времени)</summary>
        private float progress;
        
        /// <summary>Момент прогресса, когда может произойти эмердженси</summary>
        private int emergencyMoment;

        /// <summary>Номер выбранной игроком реакции на эмердженси</summary>
        private int emergencyChoice;
        
        /// <summary>Флаг: ожидается ли ответ игрока на эмердженси</summary>
        private bool awaitingEmergencyReaction;
        
        /// <summary>Общее время операции в условных единицах</summary>
        private int totalOperationTime;
        
        /// <summary>Параметры для коммуникации о состоянии операции</summary>
        private CallbackParam operationStateCommunicate;

        /// <summary>Текущее накопленное значение для траты энергии</summary>
        private float energyCostTick;
        
        /// <summary>Шаг траты энергии на операцию</summary>
        private float energyCostTickBase;
        
        /// <summary>Принудительно не ставить эмердженси-событие</summary>
        private bool forcedNoEvent;

        /// <summary>Множитель скорости операции от медсестёр (кэшируется)</summary>
        private float nurseOpMod = 1;

        /// <summary>Ключ записи в истории пациента о проведённой операции</summary>
        const string PERFORMED_BY = "actor_medical_history_operation";
        
        /// <summary>Параметры коммуникации о состоянии операции</summary>
        public CallbackParam Param => operationStateCommunicate;
        
        //==========================================
        // CONSTRUCTOR / КОНСТРУКТОР
        //==========================================
        
        public AIBehaviourOperate()
        {
            // Parts are added in running order, so part index 1 is the operating stage that
            // CanCancel checks through CurrentPart.
            AddPart(new Part1_Initial());
            AddPart(new Part2_Operate());
            AddPart(new Part3_PostOperation());
        }

        //==========================================
        // CORE METHODS / ОСНОВНЫЕ МЕТОДЫ
        //==========================================
        
        /// <summary>Вызывается при запуске поведения</summary>
        protected override bool OnFire()
        {
            // The operation always treats the first healable state as its target; every other
            // calculation here looks up the same state again through GetFirstHealableState or
            // reads Injury.
            Injury = Patient.GetFirstHealableState();

            // With nothing left to heal the behaviour disposes itself and reports that it did not
            // start, so no medicine is charged and no events are raised.
            if (Injury == null)
            {
                Dispose();

                return false;
            }

            // Everything in this block is a one-time effect of a new operation: resetting progress
            // and charging medicine. When a save is loading, these values come from
            // ApplyCustomSerializationData instead, and charging again would bill the player
            // twice.
            if (!GameSave.LoadPending)
            {
                // The post-rehab decision is cleared only when no forced rehab is set, so a forced
                // rehab keeps its earlier decision.
                if (Mathf.Approximately(Patient.GetParam("ForcedRehab"), 0))
                {
                    Patient.SetParamModifier("PostRehabDecision", 0);
                }

                // Progress counts up toward totalOperationTime; PercentProgress divides the two.
                progress = 0;
                awaitingEmergencyReaction = false;

                // The 2D and governing screens stamp the amputation (disability 1) as "operation_amputation"; the operation reads "to_be_disabled".
                if (Patient.GetParam("operation_amputation") > 0 && (int)Patient.GetParam("to_be_disabled") == 0)
                {
                    // The value 1.1 is read back through an int cast in the rehab, cost and energy
                    // formulas, so it acts as disability type 1 there.
                    Patient.SetParamModifier("to_be_disabled", 1.1f);
                }

                // Medicine of the injury's type is paid in full before surgery; CancelOperation
                // later refunds the share given by GetCostReturnIfCancelled.
                PlayerHuman playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
                string resource = GetMedicineForHealing(Injury.StateID);
                playerAgent.Resources[resource] -= CalculateCostToHeal(Patient, HeadDoctor);

                // Choice 0 is the default reaction index used by GetOperationOutcome and the rehab
                // formula when no emergency reaction was chosen.
                emergencyChoice = 0;
            }

            // This runs on load too, because totalOperationTime, the nurse multiplier and the
            // energy step are not saved and are rebuilt from the current actors.
            InitializeOperationData();
            if (GameSave.LoadPending)
            {
                // The rebuilt totalOperationTime lacks the restored emergency's lengthening or
                // shortening, so the effects are replayed; ImplementEmergencyEffects skips its
                // resource, energy, morale and event parts while a load is pending, so only the
                // duration change is applied again.
                ImplementEmergencyEffects();
            }
            else
            {
                // Assisting nurses lose energy once per new operation; doing this on load would
                // charge them a second time.
                ApplyNurseEnergy();
            }

            Events.Gameplay.Operation.OnStart.Invoke(this);
            // Reacts to nurses entering the hospital during surgery; OnDispose removes the same
            // handler.
            Events.ActorsHolder.Slot.OnEnter += CheckNurseOperationMode;
            return true;
        }

        /// <summary>Очищает ресурсы при завершении</summary>
        protected override void OnDispose()
        {
            // Clearing the forced no-event flag lets a later run of this behaviour roll
            // emergencies again.
            Injury = null;
            forcedNoEvent = false;
            if (CurrentEmergency != null)
            {
                // The emergency is disposed here because the behaviour holds the only reference to
                // it in this code.
                CurrentEmergency.Dispose();
                CurrentEmergency = null;
            }
            Events.ActorsHolder.Slot.OnEnter -= CheckNurseOperationMode;
        }

        /// <summary>Проверяет, назначена ли медсестра на хирургическое отделение</summary>
        private void CheckNurseOperationMode(ActorHolder holder, ActorHuman human)
        {
            // Only a nurse entering this operation's own hospital holder changes the speed
            // multiplier.
            if (holder != Hospital.Holder || 
                !ActorMovable.IsJobCompatible(human.JobNoTier, "nurse"))
            {
                return;
            }

            PlayerHuman playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            // The bonus is recalculated for every nurse now in a building of this hospital's type,
            // replacing the value cached in InitializeOperationData.
            nurseOpMod = playerAgent.Actors.GetBonusForActorsInsideBuilding("nurse", 
                Hospital.TypeNoTier, 
                GameData.Etc.nurse_hospital_mod.op_time_float, 
                "nurse_op_time", 
                true);

            // Folds any distance from 1 into a speed-up: a bonus of 0.8 and one of 1.2 both give
            // 1.2, so nurses can only make progress faster.
            nurseOpMod = 1f + Mathf.Abs(nurseOpMod - 1);
        }

        /// <summary>Инициализирует данные операции</summary>
        public void InitializeOperationData()
        {
            PlayerHuman playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            // Computed with the current head doctor, so a different doctor gives a different
            // length.
            totalOperationTime = CalculateTotalOperationTime(Patient, HeadDoctor);

            // Same multiplier as in CheckNurseOperationMode, but here the building type is fixed
            // to the surgical ward rather than read from Hospital.
            nurseOpMod = playerAgent.Actors.GetBonusForActorsInsideBuilding("nurse", 
                "hospital_surgical_ward", 
                GameData.Etc.nurse_hospital_mod.op_time_float, 
                "nurse_op_time", 
                true);
            
            // As in CheckNurseOperationMode, the multiplier is kept at 1 or above.
            nurseOpMod = 1f + Mathf.Abs(nurseOpMod - 1);

            // CalculateEnergyCostToHeal returns at least 1 when a healable state exists, which
            // keeps this division finite.
            int totalEnergyCost = CalculateEnergyCostToHeal(Patient, HeadDoctor);
            // The step is the fraction of progress per energy unit spent. With an energy cost of
            // 4, the step is 0.25 and the first deduction comes at 0.125, then 0.375, 0.625 and
            // 0.875, which is four deductions over the whole operation.
            energyCostTickBase = 1f / totalEnergyCost;
            energyCostTick = energyCostTickBase / 2;
        }

        /// <summary>Переинициализирует эмердженси-событие (по конкретному типу)</summary>
        public void ReinitializeEmergencyIfNeeded(bool rerollComp, bool rerollSimp)
        {
            // An emergency that has already fired and waits for the player is never replaced.
            if (awaitingEmergencyReaction)
            {
                return;
            }

            // Once a forced no-event state has been consumed, later rerolls are refused for this
            // operation.
            if (forcedNoEvent)
            {
                return;
            }

            if (CurrentEmergency != null)
            {
                // A pending positive event is rerolled as a request for a complication, and a
                // pending negative event as a request for a simplification, each only when its
                // flag is set.
                if (CurrentEmergency.IsPositive)
                {
                    if (rerollComp)
                    {
                        InitializeEmergency(true);
                    }
                }
                else
                {
                    if (rerollSimp)
                    {
                        InitializeEmergency(false, true);
                    }
                }
            }
            else
            {
                // With no emergency yet, a normal roll is made, including forced states.
                InitializeEmergency();
            }
        }

        /// <summary>Применяет бонус энергии медсестёрам, помогавшим на операции</summary>
        private void ApplyNurseEnergy()
        {
            PlayerHuman playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            // The shift setting is scaled by STAT_RESOLUTION and negated, so it is passed to
            // ChangeStat as a loss.
            int statPenalty = -(int)(GameData.Shifts.job_assiting_op.enegy_loss_float * Actor.STAT_RESOLUTION);

            ActorBuilding hospital = playerAgent.Actors
                .FindBuilding("hospital_surgical_ward");
            
            // Rooms can be null and are skipped.
            for (int i = 0; i < hospital.RoomsCount; i++)
            {
                BuildingRoom room = hospital.GetRoom(i);

                if (room == null)
                {
                    continue;
                }

                foreach (ActorHuman actor in room.ActorsInside)
                {
                    ActorSideDataWorker worker = actor.GetSideData<ActorSideDataWorker>();

                    // Only nurses who are on shift lose energy; other actors in the ward are
                    // untouched.
                    if (worker == null || !worker.IsOnShift() || !actor.IsJob("nurse"))
                    {
                        continue;
                    }

                    // Stat 1 is the stat that Part3 resets to EnergyResting Point, and that the
                    // energy deductions in IncreaseProgress lower.
                    actor.ChangeStat(1, statPenalty);
                }
            }
        }

        /// <summary>Обрабатывает отдых доктора после операции</summary>
        private void ProcessDoctorRestPostOperation(bool actorDied)
        {
            // EnergyPercentage is compared to negative thresholds, so these states apply only when
            // the doctor has gone below zero energy.
            if (HeadDoctor.EnergyPercentage < -0.65f)
            {
                HeadDoctor.AddState("very_exhausted");
            }

            // Below -0.95 both checks pass, so very_exhausted is added first and then swapped for
            // completely_exhausted.
            if (HeadDoctor.EnergyPercentage < -0.95f)
            {
                HeadDoctor.RemoveState("very_exhausted");
                HeadDoctor.AddState("completely_exhausted");

                // The prompt parameters are stored on the behaviour before the communicate event
                // is raised with this behaviour as the callback source.
                operationStateCommunicate = CallbackParamBuilder.Prepare
                    .PromptCenter(CommunicateType.DoctorOverworked, new [] { HeadDoctor.ToStringShort() })
                    .Create();
                
                Base.Events.Generic.Communicate.OnIssue.Invoke(this);
            }
            else 
            {
                // The rest countdown is reduced only when the doctor was not already completely
                // exhausted and the patient survived, and only for doctors with a rest marker set.
                if (!actorDied && HeadDoctor.GetParam("restMarkerSet") > 0.1f)
                {
                    int actual = (int)HeadDoctor.GetParam("operationsTillRest");
                    HeadDoctor.SetParamModifier("operationsTillRest", actual - 1);
                }
            }
        }
        
        /// <summary>Инициализирует эмердженси-событие</summary>
        private void InitializeEmergency(bool onlyComp = false, 
            bool onlySimp = false, 
            bool ignoreForcing = false)
        {
            // No roll during loading; the restored emergency comes from save data.
            if (GameSave.LoadPending)
            {
                return;
            }

            // A forced no-event state is consumed by GetForcedState and stops all further rolling
            // through forcedNoEvent.
            if (!ignoreForcing && GetForcedState("operation_force_noEvent"))
            {
                forcedNoEvent = true;
                return;
            }

            // Cheat value 1 forces an emergency; any negative value turns off the random rolls,
            // leaving only forced or named emergencies.
            int mode = DebugConsole.GetCheat("opemer");
            RandomDeck<int> emergencyDeck = GetEmergencyDeck();

            // The shared deck holds the values built by CreateRange(100); dividing by 100 puts the
            // draw on the same 0 to 1 scale as CalculateEmergencyProbability.
            float roll = emergencyDeck.Next() / 100f;

            bool forceComp = onlyComp || (!ignoreForcing && GetForcedState("operation_force_complication"));
            bool forceSimp = onlySimp || (!ignoreForcing && GetForcedState("operation_force_simplification"));
            // A named forced emergency is read and then cleared, so it is used by exactly one
            // roll.
            string eventName = FSM.TempData.GetString("forced_emergency");
            FSM.TempData.SetString("forced_emergency", string.Empty);

            bool isNegative = true;
            // Emergencies default to negative, so the cheat or a named event alone yields a
            // complication unless the named event says otherwise.
            bool isEmergency = mode == 1 || !string.IsNullOrEmpty(eventName);

            // Forcing matters only when nothing has decided yet; if both are forced, forceComp
            // wins and the event is negative.
            if (!isEmergency && (forceComp || forceSimp))
            {
                isEmergency = true;
                isNegative = forceComp;
            }

            if (!isEmergency && mode >= 0)
            {
                float chance = roll;
                // The complication chance is tested first; a simplification is tried only when
                // that misses, and it uses a fresh draw from the same deck.
                isEmergency = chance < CalculateEmergencyProbability(true, Injury, Patient, HeadDoctor);

                if (!isEmergency)
                {
                    isNegative = false;
                    roll = emergencyDeck.Next() / 100f;
                    isEmergency = roll < CalculateEmergencyProbability(false, Injury, Patient, HeadDoctor);
                }
            }

            if (isEmergency)
            {
                // The emergency is placed at least 5 progress units ahead, inside the first
                // quarter of the operation. For a total of 240 with progress 0, Random.Range(5,
                // 60) gives a moment from 5 to 59.
                int progressMoment = (int)progress + 5;
                int maxProgressMoment = totalOperationTime / 4;

                // When the earliest moment is already past the first quarter, the range is
                // narrowed to one value, so the event comes exactly 5 units ahead.
                if (progressMoment > maxProgressMoment)
                {
                    maxProgressMoment = progressMoment + 1;
                }

                emergencyMoment = UnityEngine.Random.Range(progressMoment, 
                    maxProgressMoment);

                // A named event is looked up first; if that yields nothing, a random event of the
                // chosen sign is requested from the factory.
                if (!string.IsNullOrEmpty(eventName))
                {
                    CurrentEmergency = EmergencyFactory.GetEmergencySpecific(eventName);
                }

                if (CurrentEmergency == null)
                {
                    EmergencyType type = isNegative ? EmergencyType.Negative : EmergencyType.Positive;
                    CurrentEmergency = EmergencyFactory.GetEmergency(type, this);
                }

                if (CurrentEmergency == null)
                {
                    // A zero moment is never passed in IncreaseProgress, so the operation then
                    // runs without an emergency prompt.
                    emergencyMoment = 0;
                }
            }
        }

        /// <summary>Получает модификатор улучшения больницы</summary>
        private static float GetHospitalUpgrade(string upgrade, string wound)
        {
            PlayerHuman playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            // The room looked up belongs to the building named by the injury's comp_structure, not
            // necessarily the hospital where surgery happens.
            string buidingId = GameData.Buildings[GameData.Injuries[wound].comp_structure].id_no_tier;
            BuildingRoom room = playerAgent.Actors.FindBuildingRoom(buidingId);

            if (room == null)
            {
                // Without that room built, the modifier is neutral.
                return 1;
            }

            // The room parameter is an offset from 1, so a mod of 0.2 yields a multiplier of 1.2.
            return 1f + room.GetParamMod(upgrade);
        }

        /// <summary>Получает модификатор от медсестёр для отделения</summary>
        public static float GetNurseModifier(string upgrade)
        {
            float result = 1f;
            PlayerHuman playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            ActorBuilding hospital = playerAgent.Actors.FindBuilding("hospital_surgical_ward");
            
            // Every nurse in every room of the surgical ward multiplies the result once. Two
            // nurses with a base of 0.9 and morale modifier 100 give 0.9 × 0.9 = 0.81.
            for (int i = 0; i < hospital.RoomsCount; i++)
            {
                BuildingRoom room = hospital.GetRoom(i);

                if (room == null)
                {
                    continue;
                }

                int workedNurses = room.CountActorsOfJobInside("nurse");

                for (int j = 0; j < workedNurses; j++)
                {
                    float baseValue;

                    if (upgrade == "op_chance_comp")
                    {
                        baseValue = GameData.Etc.nurse_hospital_mod.op_chance_comp_float;
                    }
                    else if (upgrade == "op_chance_simp")
                    {
                        baseValue = GameData.Etc.nurse_hospital_mod.op_chance_simp_float;
                    }
                    else if (upgrade == "op_chance_fail")
                    {
                        baseValue = GameData.Etc.nurse_hospital_mod.op_chance_fail_float;
                    }
                    else
                    {
                        // An unknown upgrade key still applies the morale factor for each nurse.
                        baseValue = 1f;
                    }

                    // Morale is given as a percentage, so 100 is neutral.
                    float multiplier = playerAgent.Metadata.GetMoraleModifier(GameData.Morale.nurse) / 100f;
                    result *= baseValue * multiplier;
                }
            }

            return result;
        }

        /// <summary>Проверяет, специалист ли доктор по данной болезни</summary>
        private static bool IsDoctorSpecialist(ActorHuman doctor, string injury, out bool injuryFits)
        {
            // A non-empty wound_type marks a specialist; injuryFits then tells whether the
            // injury's type matches that speciality.
            string wound = doctor.GetStringParam("wound_type");

            if (!string.IsNullOrEmpty(wound))
            {
                injuryFits = wound == GameData.Injuries[injury].type;

                return true;
            }
            else
            {
                // Non-specialists report a fit so that the out value is always set; callers only
                // use it when true is returned.
                injuryFits = true;

                return false;
            }
        }

        /// <summary>Рассчитывает общее время операции</summary>
        public static int CalculateTotalOperationTime(ActorHuman patient, ActorHuman doctor)
        {
            ActorStateInjury actorState = patient.GetFirstHealableState();
            // The injury's OperationTime is scaled by 60 and then multiplied by each modifier; the
            // final cast to int truncates.
            int result = (int)(actorState.OperationTime * 60f);

            // Хирургический блок будет влиять на время операции
            float structureModifier = GetHospitalUpgrade("op_time", actorState.StateID);

            float docStatMod1 = 1;
            float docStatMod2 = 1;
            float docStatMod3 = 1;

            // Without a doctor, only the room and patient modifiers apply.
            if (doctor != null)
            {
                docStatMod1 = GetParamMultiplier(doctor, "op_time");

                // Если по данной болезни доктор является специалистом
                if (IsDoctorSpecialist(doctor, actorState.StateID, out bool injuryFits))
                {
                    // A specialist gets the speciality's time modifier for matching injuries and
                    // the "other" modifier for the rest; a zero table value leaves time unchanged.
                    float mod = injuryFits ? 
                        GameData.Units_Specializations_Doctor[doctor.Job].op_time_mod_choosen_float : 
                        GameData.Units_Specializations_Doctor[doctor.Job].op_time_mod_other_float;

                    if (!Mathf.Approximately(mod, 0))
                    {
                        docStatMod2 *= mod;
                    }
                    // Morale affects operation time only for specialists, as a percentage where
                    // 100 is neutral.
                    docStatMod3 = doctor.GetMoraleModifier(GameData.Morale.doctor_op_time) / 100f;
                }
            }

            // A zero patient parameter means no modifier. For example, OperationTime 2 gives 120,
            // and a doctor op_time of 0.9 with neutral others gives 108.
            float ptStatMod = patient.GetParam("op_time");

            if (Mathf.Approximately(ptStatMod, 0))
            {
                ptStatMod = 1;
            }

            return (int)(result * docStatMod2 * docStatMod1 * structureModifier * ptStatMod * docStatMod3);
        }

        /// <summary>Рассчитывает время реабилитации (с эмердженси)</summary>
        private int CalculateRehabTime()
        {
            // Uses the current emergency and the reaction the player picked.
            return CalculateRehabTime(CurrentEmergency, emergencyChoice);
        }

        /// <summary>Рассчитывает время реабилитации</summary>
        public int CalculateRehabTime(Emergency emergency, int choice)
        {
            // The base rehab time is scaled by 60 like the operation time, then multiplied by
            // every factor below.
            int result = (int)(Injury.RehabTime * 60f);
            
            float structureModifier = GetHospitalUpgrade("rehab_time", Injury.StateID);

            // A room value above 1 is reduced by one before use, so 1.25 becomes 0.25, while a
            // neutral 1 stays 1.
            if (structureModifier > 1)
            {
                structureModifier--;
            }

            float docStatMod1 = 1;
            float docStatMod2 = 1;
            float docStatMod3 = 1;

            // Модификатор доктора
            docStatMod3 = GetParamMultiplier(HeadDoctor, "rehab_time");

            // Если по данной болезни доктор является специалистом
            if (IsDoctorSpecialist(HeadDoctor, Injury.StateID, out bool injuryFits))
            {
                // For specialists a non-zero table value scales rehab time; the same column is
                // read whether or not the injury matches.
                float otherMod = injuryFits ? 
                    GameData.Units_Specializations_Doctor[HeadDoctor.Job].rehab_time_mod_choosen_float : 
                    GameData.Units_Specializations_Doctor[HeadDoctor.Job].rehab_time_mod_choosen_float;

                if (!Mathf.Approximately(otherMod, 0))
                {
                    docStatMod2 *= otherMod;
                }
            }

            // Модификатор пациента / модификатор за эмердженси
            docStatMod1 = 1;

            if (emergency != null)
            {
                // The emergency's rehab modifier is a percent change: 20 gives ×1.2, and -30 gives
                // ×0.7.
                float emergencyPercentMod = 1 + 0.01f * emergency.GetRehabModifier(choice);
                docStatMod1 *= emergencyPercentMod;
            }

            // The planned disability type shortens rehab: types 1 and 2 to 70%, type 3 to 1%.
            int stateToDisable = (int)Patient.GetParam("to_be_disabled");
            float disableOverrideMod;

            switch (stateToDisable)
            {
                case 1:
                    disableOverrideMod = 0.7f;
                    break;
                case 2:
                    disableOverrideMod = 0.7f;
                    break;
                case 3:
                    disableOverrideMod = 0.01f;
                    break;
                default:
                    disableOverrideMod = 1;
                    break;
            }

            int totalTime = (int)(result * 
                              structureModifier * 
                              docStatMod3 *
                              docStatMod2 *
                              docStatMod1 * 
                              disableOverrideMod);

            // Rehab is never shorter than one unit, even when the factors round the result down to
            // zero.
            if (totalTime < 1)
            {
                totalTime = 1;
            }

            return totalTime;
        }

        /// <summary>
        /// Рассчитывает вероятность эмердженси-события
        /// </summary>
        /// <param name="negative">Отрицательное или положительное событие</param>
        /// <param name="injury">Болезнь</param>
        /// <param name="patient">Пациент</param>
        /// <param name="headDoctor">Главный доктор</param>
        /// <param name="excludeModifiers">Исключить модификаторы</param>
        /// <returns>Вероятность от 0 до 1</returns>
        public static float CalculateEmergencyProbability(bool negative,
            ActorStateInjury injury, 
            ActorHuman patient, 
            ActorHuman headDoctor, 
            bool excludeModifiers = false)
        {
            float result;

            // Изначальный процент осложнений/облегчений зависит от заболевания
            if (negative)
            {
                // An override is stored as percent plus 1, so 0 means "not set": 21 gives 0.20,
                // and 1 forces a chance of 0.
                int forceChangeChance = (int)patient.GetParam("op_chance_comp_override");

                if (forceChangeChance > 0)
                {
                    result = (forceChangeChance - 1) / 100f;
                }
                else
                {
                    result = GameData.Injuries[injury.StateID].op_chance_comp_float;
                }
            }
            else
            {
                int forceChangeChance = (int)patient.GetParam("op_chance_simp_override");

                if (forceChangeChance > 0)
                {
                    result = (forceChangeChance - 1) / 100f;
                }
                else
                {
                    result = GameData.Injuries[injury.StateID].op_chance_simp_float;
                }
            }

            // With excludeModifiers the bare injury or override chance is returned, with no nurse,
            // doctor, room or morale effects.
            if (excludeModifiers)
            {
                return result;
            }

            // Модификатор медсестёр
            float nurseMod = GetNurseModifier(negative ? "op_chance_comp" : "op_chance_simp");
            float docSkillMod;
            float staffMod;
            float docEnergyMod;
            float docStatMod;

            if (headDoctor != null)
            {
                staffMod = GetHospitalUpgrade(negative ? "op_chance_comp" : "op_chance_simp", injury.StateID);
                docSkillMod = 1f;

                // Если по данной болезни доктор является специалистом
                if (IsDoctorSpecialist(headDoctor, injury.StateID, out bool injuryFits))
                {
                    float mod;

                    if (negative)
                    {
                        mod = injuryFits ? 
                            GameData.Units_Specializations_Doctor[headDoctor.Job].op_chance_comp_mod_choosen_float : 
                            GameData.Units_Specializations_Doctor[headDoctor.Job].op_chance_comp_other_float;
                    }
                    else
                    {
                        mod = injuryFits ? 
                            GameData.Units_Specializations_Doctor[headDoctor.Job].op_chance_simp_mod_choosen_float : 
                            GameData.Units_Specializations_Doctor[headDoctor.Job].op_chance_simp_mod_other_float;
                    }

                    if (!Mathf.Approximately(mod, 0))
                    {
                        docSkillMod *= mod;
                    }
                }

                // Нехватка энергии у доктора повышает шанс осложнения и снижает шанс облегчения
                docEnergyMod = 1f + (negative ? 0.15f * GetDoctorMissingEnergy(headDoctor) : -0.2f * GetDoctorMissingEnergy(headDoctor));

                // Статы доктора-хирурга
                docStatMod = GetParamMultiplier(headDoctor, negative ? "op_chance_comp" : "op_chance_simp");
            }
            else
            {
                docSkillMod = 1;
                staffMod = 1;
                docEnergyMod = 1;
                docStatMod = 1;
            }

            PlayerHuman playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            // Player-wide morale for complications or simplifications, as a percentage where 100
            // is neutral.
            float moraleMod = negative ? 
                playerAgent.Metadata.GetMoraleModifier(GameData.Morale.doctor_comp) / 100f : 
                playerAgent.Metadata.GetMoraleModifier(GameData.Morale.doctor_simp) / 100f;

            return result * 
                   staffMod * 
                   docSkillMod * 
                   docStatMod * 
                   nurseMod * 
                   docEnergyMod * 
                   moraleMod;
        }

        /// <summary>
        /// Рассчитывает вероятность исхода (true - успех, false - провал)
        /// </summary>
        /// <returns>true - операция успешна, false - неудача</returns>
        public bool GetOperationOutcome()
        {
            // The opforce cheat bypasses every other rule: 1 always succeeds, -1 always fails.
            int mode = DebugConsole.GetCheat("opforce");

            if (mode == 1)
            {
                return true;
            }

            if (mode == -1)
            {
                return false;
            }

            PlayerHuman playerAgent = PlayersManager.FindPlayerAgent<PlayerHuman>();

            // Forced success and forced failure are checked before any chance roll and are
            // reported to the player's chance buffer so it can account for them.
            if (GetForcedState("operation_force_success", Injury, Patient))
            {
                playerAgent.UpdateOperationChanceBufforOnForcedOperationSuccess();
                return true;
            }

            if (GetForcedState("operation_force_fail", Injury, Patient))
            {
                playerAgent.UpdateOperationChanceBufforOnForcedOperationFail();
                return false;
            }

            // An emergency reaction that cancels the operation always ends in failure.
            if (CurrentEmergency != null && CurrentEmergency.HasModifier("ev_op_cancelled", emergencyChoice))
            {
                playerAgent.UpdateOperationChanceBufforOnForcedOperationFail();
                return false;
            }

            float inverseChance = GetFailChance(Injury, Patient, HeadDoctor, CurrentEmergency, actors, emergencyChoice);
            // The fail chance is divided by the game's handicap ratio, so a ratio above 1 makes
            // failure less likely.
            inverseChance /= GameManager.GetHandicapRatio();

            // Success chance is the complement of the fail chance, reduced by 10% per missing
            // energy unit. A fail chance of 0.2, ratio 1 and 2 missing units give 0.8 × 0.8 =
            // 0.64.
            float resultChance = (1 - inverseChance) * (1f - 0.1f * GetDoctorMissingEnergy(HeadDoctor));

            // The final roll is delegated to the player agent.
            return playerAgent.GetOperationOutcome(resultChance);
        }

        /// <summary>Рассчитывает шанс неудачи операции</summary>
        public static float GetFailChance(ActorStateInjury injury,
            ActorHuman patient,
            ActorHuman headDoctor,
            Emergency currentEmergency = null,
            List<Actor> actors = null,
            int emergencyChoice = -1,
            bool excludeModifiers = false)
        {
            float result = GameData.Injuries[injury.StateID].op_chance_fail_float;
            // Same percent-plus-1 override encoding as the emergency chances; an override of 1
            // forces a zero fail chance.
            int forceChangeChance = (int)patient.GetParam("op_chance_fail_override");

            if (forceChangeChance > 0)
            {
                result = (forceChangeChance - 1) / 100f;
            }

            if (excludeModifiers)
            {
                return result;
            }

            // Модификаторы
            float docSkillMod = 1;
            float staffMod = 1;
            float docStatMod = 1;
            float nurseMod = 1;

            // Nurse modifiers for failure apply whether or not a doctor is given.
            nurseMod *= GetNurseModifier("op_chance_fail");

            // Этот параметр наследуется от структуры,
            // в которой проводится операция, и от доктора-специалиста
            if (headDoctor != null)
            {
                // Room and specialist modifiers need a doctor; without one they stay at 1.
                staffMod = GetHospitalUpgrade("op_chance_fail", injury.StateID);

                // Если по данной болезни доктор является специалистом
                if (IsDoctorSpecialist(headDoctor, injury.StateID, out bool injuryFits))
                {
                    float mod = injuryFits ? 
                        GameData.Units_Specializations_Doctor[headDoctor.Job].op_chance_fail_mod_choosen_float :
                        GameData.Units_Specializations_Doctor[headDoctor.Job].op_chance_fail_mod_other_float;

                    if (!Mathf.Approximately(mod, 0))
                    {
                        docSkillMod *= mod;
                    }
                }

                // Статы доктора-хирурга
                docStatMod = GetParamMultiplier(headDoctor, "op_chance_fail");
            }

            // A zero patient parameter is treated as no modifier.
            float ptStatMod = patient.GetParam("op_chance_fail");

            if (Mathf.Approximately(ptStatMod, 0))
            {
                ptStatMod = 1;
            }

            float emergencyMod = 1;

            if (currentEmergency != null)
            {
                // The emergency reaction changes the fail chance by a percentage: 50 gives ×1.5.
                // It is skipped when no emergency is passed.
                float emergencyPercentMod = 1 + 0.01f * currentEmergency.GetFailChanceModifier(emergencyChoice);
                emergencyMod *= emergencyPercentMod;
            }

            // All factors multiply, so one zero factor other than the patient's, which is guarded,
            // drops the fail chance to 0.
            result = result * 
                     staffMod * 
                     docSkillMod * 
                     docStatMod * 
                     nurseMod * 
                     ptStatMod * 
                     emergencyMod;

            return result;
        }

        /// <summary>Получает дефицит энергии у доктора</summary>
        private static int GetDoctorMissingEnergy(ActorHuman doctor)
        {
            // Integer division truncates toward zero, so a deficit smaller than one
            // STAT_RESOLUTION counts as none. Energy of -2.5 units gives -2, returned as 2; the
            // clamp caps the penalty at 10.
            int missingEnergy = doctor.Energy / Actor.STAT_RESOLUTION;

            if (missingEnergy < 0)
            {
                return Mathf.Clamp(missingEnergy * -1, 1, 10);
            }

            return 0;
        }

        /// <summary>Получает множитель скорости прогресса</summary>
        private float GetProgressTickModifier()
        {
            // Progress speed comes from the cached nurse multiplier, which is at least 1.
            float value = nurseOpMod;

            // The opfast cheat multiplies speed by 20; GetTimeRemaining uses the same factor.
            if (DebugConsole.GetCheat("opfast") > 0)
            {
                value *= 20;
            }
            
            return value;
        }
        
        /// <summary>Увеличивает прогресс операции</summary>
        private void IncreaseProgress()
        {
            // Progress stops at completion and while an emergency waits for a reaction.
            if (PercentProgress >= 1)
            {
                return;
            }

            if (awaitingEmergencyReaction)
            {
                return;
            }

            float dT = DayTimeController.TimeFlowDeltaTime;

            // Progress grows by game-time delta times the speed multiplier, in the same units as
            // totalOperationTime.
            this.progress += dT * GetProgressTickModifier();

            Events.Gameplay.Operation.OnProgress.Invoke(this);

            // Passing the emergency moment fires the prompt once; zeroing the moment stops a
            // repeat, and the waiting flag freezes progress until ExecuteEmergency.
            if (!awaitingEmergencyReaction && emergencyMoment > 0 && this.progress > emergencyMoment)
            {
                emergencyMoment = 0;
                awaitingEmergencyReaction = true;

                Events.Gameplay.Operation.OnEmergency.Invoke(this);
            }

            // Energy is spent in whole units whenever progress crosses the next threshold. If one
            // frame jumps from below 0.125 to 0.6 with a step of 0.25, 1 + (int)(0.475 / 0.25) = 2
            // units are spent and the threshold moves to 0.625.
            if (PercentProgress >= energyCostTick)
            {
                // В зависимости от сложности операции, доктор будет терять разное колличество энергии.
                // Чем серьезнее ранение, тем быстрее доктор потратит энергию.
                int energyToSpend = 1 + (int)((PercentProgress - energyCostTick) / energyCostTickBase);

                // Every actor in the behaviour pays, not only the head doctor.
                for (int i = 0; i < actors.Count; i++)
                {
                    actors[i].ChangeStat(1, energyToSpend * -Actor.STAT_RESOLUTION);
                }

                energyCostTick += energyCostTickBase * energyToSpend;
            }
        }
        
        /// <summary>Проверяет, может ли доктор оперировать пациента</summary>
        public static bool CanOperate(ActorHuman actor, ActorHuman doctor)
        {
            // Checks the same adjusted cost that OnFire charges against the medicine type of the
            // first healable state.
            int healingCost = CalculateCostToHeal(actor, doctor);
            string resource = GetMedicineForHealing(actor.GetFirstHealableState().StateID);

            return (PlayersManager.GetPlayerAgent(0) as PlayerHuman).Resources[resource] >= healingCost;
        }
        
        /// <summary>
        /// Keeps one shared chance deck under the heal-chance key, registering it on first use and
        /// otherwise updating its probability to the given chance.
        /// </summary>
        private static RandomChanceDynamic GetOutcomeDeck(float healChance)
        {
            RandomDecksCache cache = RandomDecksCache.Instance;

            if (cache.IsRegistered<RandomChanceDynamic>(OperationOutcomeDeck) == false)
            {
                return cache.RegisterChanceDynamic(OperationOutcomeDeck, healChance);
            }
            else
            {
                RandomChanceDynamic deck = cache.GetDeck<RandomChanceDynamic>(OperationOutcomeDeck);
                deck.UpdateProbability(healChance);

                return deck;
            }
        }
        
        /// <summary>
        /// The emergency deck is created once and shared through the cache, so every operation
        /// draws from the same deck.
        /// </summary>
        private static RandomDeck<int> GetEmergencyDeck()
        {
            RandomDecksCache cache = RandomDecksCache.Instance;
            RandomDeck<int> emergencyDeck;

            if (cache.IsRegistered(EmergencyDeck))
            {
                emergencyDeck = cache.GetDeck<RandomDeck<int>>(EmergencyDeck);
            }
            else
            {
                emergencyDeck = new RandomDeck<int>(RandomDeckUtilities.CreateRange(100));
                cache.Register(EmergencyDeck, emergencyDeck);
            }

            return emergencyDeck;
        }
        
        /// <summary>Получает оставшееся время до завершения</summary>
        public int GetTimeRemaining()
        {
            // Remaining progress units divided by the speed multiplier give remaining game time.
            // With a total of 120, progress 60 and multiplier 1.2, the result is (int)50 = 50.
            return (int)((totalOperationTime - progress) / GetProgressTickModifier());
        }

        /// <summary>Обработчик коллбэка</summary>
        public void OnCallback(string marker)
        {
        }
        
        /// <summary>Выполняет выбранную эмердженси-реакцию</summary>
        public void ExecuteEmergency(int choice)
        {
            // Clearing the flag lets IncreaseProgress continue; the chosen index is kept for the
            // outcome, rehab and death rules.
            emergencyChoice = choice;
            awaitingEmergencyReaction = false;

            ImplementEmergencyEffects();
        }

        /// <summary>Применяет эффекты эмердженси</summary>
        private void ImplementEmergencyEffects()
        {
            // Without an emergency there is nothing to apply and no reaction event is raised.
            if (CurrentEmergency == null)
            {
                return;
            }

            // A cancelling reaction zeroes the length, so once progress is positive
            // PercentProgress is at least 1 and Part2 ends on its next check; GetOperationOutcome
            // then fails the operation.
            if (CurrentEmergency.HasModifier("ev_op_cancelled", emergencyChoice))
            {
                totalOperationTime = 0;
            }
            else
            {
                int shorterDurationPercent = CurrentEmergency.GetModifier("ev_op_shorter", emergencyChoice);
                int longerDurationPercent = CurrentEmergency.GetModifier("ev_op_longer", emergencyChoice);

                // Percentages apply to the current length. With 200 units, a 20% lengthening and a
                // 5% shortening add (int)(40 - 10) = 30 units.
                float shorterDuration = totalOperationTime * 0.01f * shorterDurationPercent;
                float longerDuration = totalOperationTime * 0.01f * longerDurationPercent;

                this.totalOperationTime += (int)(longerDuration - shorterDuration);

                // Everything from here on changes energy, resources, morale or traits, which
                // already happened before the save, so it runs only for a live reaction.
                if (!GameSave.LoadPending)
                {                    
                    int spendingPercent = CurrentEmergency.GetModifier("ev_doctor_energy_spend", emergencyChoice);
                    int gainingPercent = CurrentEmergency.GetModifier("ev_doctor_energy_regain", emergencyChoice);

                    if (spendingPercent > 0)
                    {
                        // Energy percentages are applied as whole energy units times
                        // STAT_RESOLUTION.
                        HeadDoctor.ChangeStat(1, -spendingPercent * Actor.STAT_RESOLUTION);
                    }

                    if (gainingPercent > 0)
                    {
                        // Regained energy is capped at the injury's energy cost.
                        gainingPercent = Mathf.Clamp(gainingPercent, 0, Injury.EnergyCost);
                        HeadDoctor.ChangeStat(1, gainingPercent * Actor.STAT_RESOLUTION);
                    }

                    int addingCostPercent = CurrentEmergency.GetModifier("ev_op_more_cost", emergencyChoice);
                    int removingCostPercent = CurrentEmergency.GetModifier("ev_op_less_cost", emergencyChoice);
                    PlayerHuman playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

                    if (addingCostPercent > 0)
                    {
                        // Extra cost is a percentage of the injury's base operation cost, rounded,
                        // with a minimum of 1.
                        int added = Mathf.RoundToInt(Injury.OperationCost * 0.01f * addingCostPercent);

                        if (Mathf.Approximately(added, 0))
                        {
                            added = 1;
                        }

                        playerAgent.Resources[GetMedicineForHealing(Injury.StateID)] -= added;
                    }

                    if (removingCostPercent > 0)
                    {
                        // A refund is capped at 100% of the base cost, and at least 1 unit is
                        // returned.
                        if (removingCostPercent > 100)
                        {
                            removingCostPercent = 100;
                        }

                        int removed = Mathf.RoundToInt(Injury.OperationCost * 0.01f * removingCostPercent);

                        if (Mathf.Approximately(removed, 0))
                        {
                            removed = 1;
                        }

                        playerAgent.Resources[GetMedicineForHealing(Injury.StateID)] += removed;
                    }

                    // Получение морали
                    int moralGainPercent = CurrentEmergency.GetModifier("ev_op_morale_gain", emergencyChoice);
                    if (moralGainPercent > 0)
                    {
                        // Morale percentages are added to or taken from the player's global morale
                        // value unchanged.
                        playerAgent.Metadata["globalMorale"] += moralGainPercent;
                    }

                    // Потеря морали
                    int moralLossPercent = CurrentEmergency.GetModifier("ev_op_morale_loss", emergencyChoice);
                    if (moralLossPercent > 0)
                    {
                        playerAgent.Metadata["globalMorale"] -= moralLossPercent;
                    }

                    // черта, получаемая хирургом в зависимости от выбранной реакции на эмердженси
                    string temporaryTrait = CurrentEmergency.GetModifierRaw("ev_op_trait", emergencyChoice);
                    
                    // A trait is added only when the reaction names one.
                    if (!string.IsNullOrEmpty(temporaryTrait))
                    {
                        HeadDoctor.AddTrait(temporaryTrait);
                    }
                }
            }

            // The reaction event is raised only for a live choice, not when effects are replayed
            // during loading.
            if (!GameSave.LoadPending)
            {
                Events.Gameplay.Operation.OnEmergencyReaction.Invoke(this, emergencyChoice);
            }
        }

        /// <summary>
        /// Возвращает ресурсы при отмене операции.
        /// 
        /// Если операция только начата, возвращает все ресурсы, затраченные на неё.
        /// Если операция завершена наполовину, возвращает половину ресурсов
        /// и т.д.
        /// </summary>
        public int GetCostReturnIfCancelled(bool fullReturn = false)
        { 
            // The refund starts from the same adjusted cost that OnFire charged.
            int result = CalculateCostToHeal(Patient, HeadDoctor);

            if (!fullReturn)
            {
                // The refund shrinks with progress: a cost of 10 at 30% progress returns (int)7 =
                // 7; fullReturn skips this.
                result = (int)(result * (1f - PercentProgress));
            }

            return result;
        }
        
        /// <summary>Проверяет, можно ли отменить операцию</summary>
        public bool CanCancel()
        {
            // Cancelling is possible only during the operating stage, and only while some refund
            // remains.
            bool operating = CurrentPart == 1;

            if (operating == false)
            {
                return false;
            }

            return GetCostReturnIfCancelled() > 0;
        }
        
        /// <summary>Отменяет операцию</summary>
        public void CancelOperation(bool fullReturn = false)
        {
            // The refund and medicine type are worked out first, because OnDispose sets Injury to
            // null once the doctor's behaviours are cleared below.
            int repayCast = GetCostReturnIfCancelled(fullReturn);
            string resource = GetMedicineForHealing(Injury.StateID);
            PlayerHuman playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            playerAgent.Resources[resource] += repayCast;

            Events.Gameplay.Operation.OnCancel.Invoke(this);

            ActorHuman patient = Patient;
            // Clearing the ready flag takes the patient out of the pending-operation state.
            patient.SetParamModifier("ready_for_operation", 0);

            // Очищаем постель на которой лежал пациент.
            if (patient.ActorContaining != HeadDoctor.ActorContaining)
            {
                AIBehaviourCarry carryBehav = patient.GetCurrentBehaviour<AIBehaviourCarry>();
                carryBehav.ForceDispose();

                var freeBedSlot = WorkerActorsManager.FindDoctorsPatientBed(HeadDoctor, Hospital);

                if (freeBedSlot)
                {
                    freeBedSlot.Unreserve(patient);
                }
            }
            else
            {
                // When already in the same building, the patient is moved into a free special slot
                // there.
                HolderSlot holderSlot = HeadDoctor.ActorContaining.Holder.FindEmptySlot(patient, SlotType.Special);

                if (holderSlot)
                {
                    holderSlot.Enter(patient);
                }
            }

            ActorHuman doctor = HeadDoctor;

            // All of the doctor's behaviours are disposed, including this one; the patient and
            // doctor are held in locals before this point.
            while (doctor.IsIdle == false)
            {
                doctor.ClearAndDisposeBehaviour();
            }

            patient.AddHistoryEntry("actor_medical_history_decision_canceled", "", false);
        }
        
        /// <summary>Получает тип лекарства для лечения</summary>
        public static string GetMedicineForHealing(string state)
        {
            return GetMedicineForInjuryType(GameData.Injuries[state].type);
        }
        
        /// <summary>Получает тип лекарства по типу болезни</summary>
        public static string GetMedicineForInjuryType(string type)
        {
            // Chemical injuries and diseases share chemical medicine, psychological injuries use
            // their own, and any other type falls back to physical medicine.
            return type switch
            {
                "chemical" => "chemical_medicine",
                "psychological" => "psychological_medicine",
                "disease" => "chemical_medicine",
                _ => "physical_medicine"
            };
        }
        
        /// <summary>Рассчитывает стоимость лечения</summary>
        public static int CalculateCostToHeal(ActorHuman patient, ActorHuman doctor)
        {
            ActorStateInjury actorState = patient.GetFirstHealableState();

            // No healable state means no cost, which CanOperate reads as affordable.
            if (actorState == null)
            {
                return 0;
            }

            // Модификатор доктора
            float docStatMod = 1;

            if (doctor != null)
            {
                docStatMod = doctor.GetParam("op_cost");
            }

            // A zero doctor parameter is treated as no modifier.
            if (Mathf.Approximately(docStatMod, 0))
            {
                docStatMod = 1;
            }

            // Модификатор пациента
            int stateToDisable = (int)patient.GetParam("to_be_disabled");
            // Planned disability makes surgery cheaper: types 1 and 2 halve the cost, type 3 cuts
            // it to 10%.
            float ptMod = stateToDisable switch
            {
                1 => 0.5f,
                2 => 0.5f,
                3 => 0.1f,
                _ => 1f
            };

            PlayerHuman playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerHuman;
            string structure = GameData.Injuries[actorState.StateID].comp_structure;
            BuildingRoom structureRoom = playerAgent.Actors.FindBuildingRoom(structure);

            // Модификатор структуры
            float structureMod = 1f + (structureRoom != null ?
                structureRoom.GetParamMod("op_cost") :
                0);

            int result = CalculateCostToHeal(actorState);
            // All factors multiply the base cost and the result is rounded. A base of 10 with type
            // 1 disability, a room offset of 0.2 and a neutral doctor gives 10 × 0.5 × 1.2 = 6.
            result = Mathf.RoundToInt(result * ptMod * structureMod * docStatMod);

            // Any healable injury costs at least one unit.
            if (result < 1)
            {
                result = 1;
            }

            return result;
        }
        
        /// <summary>
        /// The raw injury cost, with a minimum of 1.
        /// </summary>
        private static int CalculateCostToHeal(ActorStateInjury state)
        {
            int result = state.OperationCost;

            if (result < 1)
            {
                result = 1;
            }

            return result;
        }
        
        /// <summary>Рассчитывает расход энергии на лечение</summary>
        public static int CalculateEnergyCostToHeal(ActorHuman patient, ActorHuman doctor)
        {
            ActorStateInjury actorState = patient.GetFirstHealableState();

            if (actorState == null)
            {
                return 0;
            }

            // Energy cost starts from the injury value and is scaled by disability type and the
            // patient and doctor parameters, with zero parameters treated as 1.
            int result = actorState.EnergyCost;

            // Модификатор пациента
            float ptStatMod = patient.GetParam("op_energy_cost");

            if (Mathf.Approximately(ptStatMod, 0))
            {
                ptStatMod = 1;
            }

            // Модификатор доктора
            float docStatMod = 1;

            if (doctor != null)
            {
                docStatMod = doctor.GetParam("op_energy_cost");
            }

            if (Mathf.Approximately(docStatMod, 0))
            {
                docStatMod = 1;
            }

            int stateToDisable = (int)patient.GetParam("to_be_disabled");
            float resultMod = stateToDisable switch
            {
                1 => 0.5f,
                2 => 0.5f,
                3 => 0.1f,
                _ => 1f
            };

            resultMod *= ptStatMod * docStatMod;

            // The cost is rounded only when the combined multiplier differs from 1, so the base
            // value passes through unchanged otherwise.
            if (!Mathf.Approximately(resultMod, 1))
            {
                result = Mathf.RoundToInt(result * resultMod);
            }

            // At least 1, which InitializeOperationData relies on when it divides by this value.
            if (result < 1)
            {
                result = 1;
            }

            return result;
        }

        /// <summary>
        /// Reads a parameter as a multiplier, treating an unset zero as neutral 1.
        /// </summary>
        private static float GetParamMultiplier(ActorHuman actor, string traitName)
        {
            float mod = actor.GetParam(traitName);

            if (Mathf.Approximately(mod, 0))
            {
                mod = 1;
            }

            return mod;
        }
        
        /// <summary>
        /// A forced state can come from the patient, the doctor, or a counter in FSM temp data.
        /// </summary>
        private static bool GetForcedState(string stateName, 
            ActorStateInjury injury, 
            ActorHuman patient, 
            ActorHuman doctor = null)
        {
            // Patient and doctor parameters are not consumed here; Part3 clears the patient's
            // forced flags after a survived operation.
            if (patient.GetParam(stateName) > 0)
            {
                return true;
            }

            if (doctor && doctor.GetParam(stateName) > 0)
            {
                return true;
            }

            if (FSM.TempData.GetNumber(stateName) > 0)
            {
                // A non-empty string under the same key restricts the counter to one injury; other
                // injuries neither use nor consume it.
                string target = FSM.TempData.GetString(stateName);

                if (!string.IsNullOrEmpty(target))
                {
                    if (injury.StateID != target)
                    {
                        return false;
                    }
                }

                // Each use consumes one count, so a counter of 2 forces the state for two checks.
                FSM.TempData.ChangeNumber(stateName, -1);

                return true;
            }

            return false;
        }

        /// <summary>
        /// Instance shortcut that includes the head doctor's parameters.
        /// </summary>
        private bool GetForcedState(string stateName)
        {
            return GetForcedState(stateName, Injury, Patient, HeadDoctor);
        }

        protected override void GetCustomSerializationData(Dictionary<string, string> container)
        {
            base.GetCustomSerializationData(container);

            // totalOperationTime is not stored; OnFire recomputes it and replays the emergency's
            // duration change.
            container["Progress"] = SerializationHelper.SerializeFloat(progress);
            container["forcedNoEvent"] = forcedNoEvent ? "1" : "0";

            // Emergency keys are written only while an emergency exists, which is how loading
            // tells whether to restore one.
            if (CurrentEmergency != null)
            {
                container["EmergencyMoment"] = emergencyMoment.ToString();
                container["EmergencyID"] = CurrentEmergency.ID;
                container["EmergencyChoice"] = emergencyChoice.ToString();
                container["EmergencyType"] = ((int)CurrentEmergency.Type).ToString();
                container["AwaitingEmergency"] = awaitingEmergencyReaction ? "1" : "0";
            }
        }

        protected override void ApplyCustomSerializationData(Dictionary<string, string> container)
        {
            base.ApplyCustomSerializationData(container);

            progress = SerializationHelper.DeserializeFloat(container["Progress"]);
            forcedNoEvent = container["forcedNoEvent"] == "1";

            // The load branch of OnFire reads the CurrentEmergency and emergencyChoice restored
            // here.
            if (container.TryGetValue("EmergencyID", out string emergencyID))
            {
                emergencyMoment = int.Parse(container["EmergencyMoment"]);
                awaitingEmergencyReaction = container["AwaitingEmergency"] == "1";
                emergencyChoice = int.Parse(container["EmergencyChoice"]);
                EmergencyType type = (EmergencyType)int.Parse(container["EmergencyType"]);
                CurrentEmergency = EmergencyFactory.GetEmergencySpecific(type, emergencyID);

                // A reaction still pending at save time raises the emergency event again so the
                // prompt can reappear.
                if (awaitingEmergencyReaction)
                {   
                    Events.Gameplay.Operation.OnEmergency.Invoke(this);
                }
            }
            else
            {
                // Without a saved emergency the choice goes back to the default index.
                emergencyChoice = 0;
            }
        }

        /// <summary>
        /// Runs the current emergency against this operation, then logs a simplification or
        /// complication entry in the patient's history.
        /// </summary>
        public void InvokeEmergencyPrompt()
        {
            CurrentEmergency.Execute(this);

            if (CurrentEmergency.IsPositive)
            {
                Patient.AddHistoryEntry("actor_medical_history_operation_simp", "", true, "");
            }
            else
            {
                Patient.AddHistoryEntry("actor_medical_history_operation_comp", "", true, "");
            }
        }

        /// <summary>
        /// Remaining progress fraction divided by the energy step gives the units still to spend,
        /// scaled by STAT_RESOLUTION. With an energy cost of 4 at 50% progress, that is 2 ×
        /// STAT_RESOLUTION.
        /// </summary>
        public int CalculateEnergyRemainingToSpend()
        {
            return (int)(Actor.STAT_RESOLUTION * (1 - PercentProgress) / energyCostTickBase);
        }

        /// <summary>
        /// The head doctor always earns experience; nurses earn it only when they sit in worker
        /// slots of this hospital and are on shift.
        /// </summary>
        public void AwardExperienceToWorkers()
        {
            // Награда для старшего доктора
            HeadDoctor.GetSideData<ActorSideDataExperience>()
                .AwardExperience("job_assiting_op", Injury.StateID);

            // Награда для ассистентов-медсестёр
            List<ActorHuman> nurses = ObjectPool.GetFromGenericPool<List<ActorHuman>>();

            Hospital.Holder.FetchActorsInsideWithJob("nurse", ref nurses, SlotType.Worker);

            for (int i = 0; i < nurses.Count; i++)
            {
                ActorSideDataWorker worker = nurses[i].GetSideData<ActorSideDataWorker>();

                if (worker == null || !worker.IsOnShift())
                {
                    continue;
                }
                
                worker.AwardExperience("job_assiting_op", Injury.StateID);
            }

            ObjectPool.ReturnToGenericPool(nurses);
        }
        
        /// <summary>
        /// First stage: gets the head doctor into a worker slot of the hospital and rolls the
        /// emergency.
        /// </summary>
        private class Part1_Initial : Part<AIBehaviourOperate>
        {
            private HolderSlot operationSlot = null;
            
            public override void Fire()
            {
                base.Fire();

                // Cleared so that a slot from an earlier run is not mistaken for the current
                // target.
                operationSlot = null;

                TryMoveDoctorToOperationTable();
                
                // The emergency is rolled once when this stage starts, before any progress.
                Behaviour.InitializeEmergency();
            }

            public override void Dispose()
            {
                base.Dispose();

                operationSlot = null;
            }

            /// <summary>
            /// The stage ends once the doctor is inside the chosen slot and the patient holds any
            /// slot in the same hospital.
            /// </summary>
            public override bool IsFinished()
            {
                bool opereteSlot = operationSlot && operationSlot.IsActorInside(Behaviour.HeadDoctor);
                return opereteSlot && Behaviour.Hospital.Holder.GetActorsSlot(Behaviour.Patient);
            }

            public override void Update()
            {
            }

            public override void RareUpdate()
            {
            }

            private void TryMoveDoctorToOperationTable()
            {
                // The slot the doctor already occupies in this hospital, if any.
                operationSlot = Behaviour.Hospital.Holder.GetActorsSlot(Behaviour.HeadDoctor);

                // A doctor already working in this hospital only changes sub-slot; anyone else is
                // ordered to walk into a free worker slot.
                if (Behaviour.HeadDoctor.ActorContaining == Behaviour.Hospital &&
                    operationSlot && operationSlot.Type == SlotType.Worker)
                {
                    operationSlot.ChangeSupSlotToRandom(Behaviour.HeadDoctor);
                }
                else
                {
                    operationSlot = Behaviour.Hospital.Holder.FindEmptySlot(Behaviour.HeadDoctor, SlotType.Worker);
                    Behaviour.OrderActor(BehaviourType.LeaveEnterHolder, 
                        Behaviour.HeadDoctor, 
                        null, 
                        Behaviour.Hospital, 
                        operationSlot);
                }
            }
        }

        /// <summary>
        /// Second stage: logs the operation and advances progress frame by frame until it is
        /// complete.
        /// </summary>
        private class Part2_Operate : Part<AIBehaviourOperate>
        {
            public override void Fire()
            {
                base.Fire();

                // The doctor's full name is written into the history entry.
                string doctorName = Behaviour.HeadDoctor.FirstName + " " + Behaviour.HeadDoctor.LastName;

                // Each pending decision entry that is found is replaced by a performed entry of
                // the matching kind; several kinds can be converted in one call.
                if (Behaviour.Patient.TryRemoveHistoryEntry("actor_medical_history_decision_operation"))
                {
                    Behaviour.Patient.AddHistoryEntry(PERFORMED_BY, "actor_history_operation_type_standard", 
                        true, doctorName, "", -1);
                }

                if (Behaviour.Patient.TryRemoveHistoryEntry("actor_medical_history_decision_amputation"))
                {
                    Behaviour.Patient.AddHistoryEntry(PERFORMED_BY, "actor_history_operation_type_amputation", 
                        true, doctorName, "", -1);
                }

                if (Behaviour.Patient.TryRemoveHistoryEntry("actor_medical_history_decision_oxygen"))
                {
                    Behaviour.Patient.AddHistoryEntry(PERFORMED_BY, "actor_history_operation_type_oxygen", 
                        true, doctorName, "", -1);
                }

                if (Behaviour.Patient.TryRemoveHistoryEntry("actor_medical_history_decision_unfit"))
                {
                    Behaviour.Patient.AddHistoryEntry(PERFORMED_BY, "actor_history_operation_type_unfit", 
                        true, doctorName, "", -1);
                }
                
                // Experience is awarded when the operating stage begins, before the outcome is
                // known.
                Behaviour.AwardExperienceToWorkers();
            }

            public override bool IsFinished()
            {
                // PercentProgress reaches 1 by normal progress or at once when an emergency sets
                // the length to zero.
                return Behaviour.PercentProgress >= 1;
            }

            public override void RareUpdate()
            {
            }

            public override void Update()
            {
                Behaviour.IncreaseProgress();
            }
        }
        
        /// <summary>
        /// Final stage: decides the outcome and applies healing, disability or death, then raises
        /// the follow-up events in one call.
        /// </summary>
        private class Part3_PostOperation : Part<AIBehaviourOperate>
        {
            public override void Fire()
            {
                base.Fire();

                // The injury ID is read before the patient's state is removed or the patient dies.
                string healed = Behaviour.Injury.StateID;
                bool patientDied = false;
                ActorHuman patient = Behaviour.Patient;
                bool operationSuccessed = Behaviour.GetOperationOutcome();

                float actors = Behaviour.HeadDoctor.GetParam("patientQueue");
                // The doctor's patient queue drops by one: a queue of 3 becomes 2.
                Behaviour.HeadDoctor.SetParamModifier("patientQueue", Mathf.Clamp(actors - 1, 0, actors - 1));

                int disabled = 0;

                if (operationSuccessed)
                {
                    SceneAudioManager.Play2DSound("FB_Patient_Healed");

                    Events.Gameplay.Operation.OnFinish.Invoke(Behaviour);
                    Events.Gameplay.Wounded.OnFeedback.Invoke(patient, Behaviour.HeadDoctor, 
                        "operation_positive", false);

                    FSM.TempData.ChangeNumber("sum_healed", 1);

                    // A successful operation can still disable the patient when disability was
                    // planned.
                    disabled = (int)patient.GetParam("to_be_disabled");
                }
                else
                {
                    SceneAudioManager.Play2DSound("FB_Patient_Died");

                    Events.Gameplay.Operation.OnFail.Invoke(Behaviour);
                    
                    // A failure with a civilian-making reaction spares the patient and assigns a
                    // disability by injury type: 2 for chemical, 1 for physical and 3 for any
                    // other type.
                    if (Behaviour.CurrentEmergency != null && 
                        Behaviour.CurrentEmergency.HasModifier("ev_op_make_civilian", Behaviour.emergencyChoice))
                    {
                        disabled = GameData.Injuries[healed].type switch
                        {
                            "chemical" => 2,
                            "physical" => 1,
                            _ => 3
                        };
                    }
                    else
                    {
                        // Any other failure kills the patient; a reaction that raised the fail
                        // chance marks the death as a complication.
                        patientDied = true;

                        Events.Gameplay.Wounded.OnFeedback.Invoke(patient, Behaviour.HeadDoctor, 
                            "operation_negative", false);

                        patient.AddHistoryEntry("actor_medical_history_dead_type_opfail", "actor_medical_history_dead", true);

                        if (Behaviour.CurrentEmergency != null && 
                            Behaviour.CurrentEmergency.HasModifier("ev_op_chance_fail", Behaviour.emergencyChoice))
                        {
                            patient.SetParamModifier("killIsOperationComplication", 1);
                        }

                        patient.KillActor();
                    }
                }

                // Planned or emergency disability turns the patient into a civilian with
                // disability rehab settings and updates the disability and civilian counters.
                if (disabled > 0)
                {
                    Events.Gameplay.Wounded.OnFeedback.Invoke(patient, Behaviour.HeadDoctor, 
                        "operation_handicapped", false);
                    patient.AddState("disability");
                    patient.SetParamModifier("disability_type", disabled);
                    patient.SetParamModifier("ConsideredCivilian", 1f);
                    patient.SetParamModifier("PostRehabDecision", 3);
                    patient.SetParamModifier("allowedRehab", 4);

                    FSM.TempData.ChangeNumber("sum_disabled", 1);
                    FSM.TempData.ChangeNumber("additionalCivilian", 1);

                    Events.Actors.States.OnBecomeDisabled.Invoke(patient);

                    patient.RestoreOriginalModel();
                }

                // Survivors are healed: the injury is removed, health and energy go back to
                // resting points, and every operation flag is cleared.
                if (!patientDied)
                {
                    PlayerHuman playerAgent = PlayersManager.GetPlayerAgent(0) as PlayerHuman;

                    // После операции по "disease_1" и "disease_2" пациент выздоравливает без реабилитации
                    if (healed == "disease_2" || healed == "disease_1")
                    {
                        patient.AddState("recovered");
                    }
                    else
                    {
                        patient.AddState("rehab", Behaviour.CalculateRehabTime());
                    }

                    patient.ChangeStat(0, patient.HealthRestingPoint, true);
                    patient.ChangeStat(1, patient.EnergyRestingPoint, true);
                    patient.SetParamModifier("ready_for_operation", 0);
                    patient.SetParamModifier("operation_force_fail", 0);
                    patient.SetParamModifier("operation_force_success", 0);
                    patient.SetParamModifier("operation_force_noEvent", 0);
                    patient.SetParamModifier("operation_force_complication", 0);
                    patient.SetParamModifier("operation_force_simplification", 0);
                    patient.SetParamModifier("DoctorToOperate", 0);
                    patient.SetParamModifier("to_be_disabled", 0);
                    patient.SetParamModifier("operation_amputation", 0);
                    patient.SetParamModifier("lockedTriggerAssigment", 0);
                    patient.SetParamModifier("ForcedRehab", 0);
                    patient.SetParamModifier("operation_priority", 0);
                    patient.RemoveState(healed);

                    // Psychological injuries on patients without a disability schedule a returning
                    // trauma, with "100" and the injury ID passed as state parameters.
                    if (!patient.HasState("disability"))
                    {
                        if (GameData.Injuries[healed].type == "psychological")
                        {
                            List<string> args = ObjectPool.GetFromGenericPool<List<string>>();

                            args.Add("100");
                            args.Add(healed);
                            patient.AddState("reappear_trauma", 
                                playerAgent.Actors.GetReappearTimeInMinutes(healed), 
                                paramOverride: args);

                            // The pooled argument list is returned after AddState has used it.
                            ObjectPool.ReturnToGenericPool(args);
                        }

                    }

                    // The healed injury is stored on the patient for later checks.
                    patient.SetStringParam("last_healed", healed);

                    if (patient.IsHealthy())
                    {
                        Events.Actors.States.OnBecomeHealthy.Invoke(patient);
                    }
                }

                // Doctor exhaustion and the rest countdown are handled for every outcome; the
                // death flag only blocks the countdown.
                Behaviour.ProcessDoctorRestPostOperation(patientDied);

                // The game flow gets the operated injury ID before the OnOperate node event is
                // raised.
                GameFlowManager.SetEventString("OperatedState", healed);
                GameFlowManager.RaiseNodeEvent("OnOperate");

                // A dead patient counts as missing; the prompt then reports the injury's operation
                // morale change, divided by 10 and negated.
                bool missingPatient = patient == null || patient.HasState("cadaver");
                float moraleChange = GetMoraleChange(patient, healed) / 10;

                if (missingPatient)
                {
                    moraleChange = GameData.Injuries[healed].morale_op_float / 10;

                    Behaviour.operationStateCommunicate = 
                        CallbackParamBuilder.Prepare
                        .PromptCenter(CommunicateType.OperationFailed, new string[] { patient != null ? patient.ToStringShort() : "", (-moraleChange).ToString() })
                        .Create();

                    Base.Events.Generic.Communicate.OnIssue.Invoke(Behaviour);
                }
            }

            /// <summary>
            /// Morale from a healing is the patient's unit weight times the injury's heal morale
            /// times the patient's op_morale_increase, which defaults to 1. Weight 2 and heal
            /// morale 5 give 10.
            /// </summary>
            private float GetMoraleChange(ActorHuman patient, string stateID)
            {
                var state = GameData.Injuries[stateID];
                float unit_weight = GameData.Units[patient.Job].unit_weight_float;
                float opMorale = GetParamMultiplier(patient, "op_morale_increase");

                return unit_weight * (state.morale_heal_float * opMorale);
            }

            public override bool IsFinished()
            {
                // All work happens in Fire, so this stage finishes right away.
                return true;
            }

            public override void RareUpdate()
            {
            }

            public override void Update()
            {
            }
        }
    }
}
