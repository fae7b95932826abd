/*
 * Base for events that watch one list of success triggers and one list of fail triggers, and react
 * when enough of them complete. InitializeConditions fills the lists with pooled triggers from
 * GameEventFactory. Each trigger then reports through OnTriggerProgressUpdate, which counts the
 * completed ones and moves the event into a success or fail state. With a triggerDelay the outcome
 * waits until Tick has counted timer down; otherwise OnConditionsMet or OnFailConditionsMet runs
 * at once, and subclasses extend both. Dispose sends the triggers and the event back to the pools.
 */
using System.Collections.Generic;

namespace FieldHospital {
public abstract class GameEvent : Base.ICommunicateCallback {
    public enum EventType {
        Quest,
        FSM,
    }

    public enum TriggerType {
        WoundedArrival,
        SendHome,
        SendFront,
        Operate,
        AssignPatient,
        BuyResource,
        ScoutingStart,
        ScoutingEnd,
        SendSoldiers,
        ResourceProduced,
        Construct,
        OperationEmergency,
        MetaParamChange,
        SendXCombatPowerToTrenches,
        Time,
        MoveToBuilding,
        Rehab,
        RehabWaiting,
        ResourceTreshold,
        Upgrade,
        SelectActor,
        DeselectActor,
        ActorBecameIdle,
        DefenseComplete,
        UnitCountAssignedQuest,
        ShiftChanged,
        SharedMoraleValue,
        UNUSED7,
        RepairStart,
        RepairFinish,
        BuyActor,
        UNUSED8,
        OwnXActorsOfJob,
        AssignToBuilding,
        RationsChanged,
        AssignToTask,
        OrderActor,
        OrderResource,

        /// <summary>
        /// Values from here on jump to 65536. The factory keys its pools by the int value, so this
        /// gap needs no contiguous table.
        /// </summary>
        EventTriggered = 65536,
        Weather,
        Season,
        UNUSED,
        BuildingUpgrade,
        OperationSuccess,
        OperationFail,
        RehabFinished,
        RehabOverflow,
        AdmissionOverflow,
        UnitCountAssignedEvent,
        PatientsDiedInAdmission,
        CivilianUnitsCount,
        SharedMorale,
        UnitsState,
        TrainArrival,
        HalfRationsTime,
        NutritiousRationsTime,
        ScoutMissionsDoneCount,
        GlobalMapDepotControlled,
        CemeteryBodiesCount,
        ResourcesProduced,
        ResourceCount,
        HaveXUnitsOfType,
        EnemyAttackStarted,
        EnemyArtilleryAttack,
        EnemyGasAttack,
        EnemyAttackFinished,
        OnTime,
        HaveXUnitsWithTrait,
        BetweenTime,
        UnitsActivitiesState,
        DoctorHaveXAssignedPatients,
        WoundedsInRehab,
        UnitWithTraitWorkingAt,
        UnassignedPatients,
        XCombatPowerInTrenches,
        AssignPatientWithWound,
        OperationEmergencyShow,
        ShiftMatchingTraits,
        ShiftWorkingXTime,
        UIEnter,
        LogIssue,
        OnMeal,
        MedicineUsedState,
        OnChangeRestState
    }

    protected List<GameEventTrigger> triggers;
    protected List<GameEventTrigger> failTriggers;
    /// <summary>
    /// Countdown shared by both outcomes. It is set from triggerDelay by whichever initial handler
    /// runs, and 0 means nothing is pending.
    /// </summary>
    protected int timer;
    protected bool conditionsMet;
    protected bool failConditionsMet;
    protected string soundEvent;
    protected string failSoundEvent;
    protected int triggerCount;       //Определяет количество доступных для выполнения "прокачек" для фейл- и нефейл- тригеров. 0 - все доступные
    protected int failTriggerCount;
    protected int triggerDelay;
    protected string prompt;

    /// <summary>
    /// Only the TriggerData overload of InitializeConditions raises this flag. It mutes progress
    /// checks while that overload is still building the list.
    /// </summary>
    private bool _initializationLoop;
    private bool _triggersLocked;

    public GameEvent() {
        triggers = new List<GameEventTrigger>();
        failTriggers = new List<GameEventTrigger>();
    }

    public abstract EventType EnumType { get; }
    /// <summary>
    /// A new CallbackParam is built on every read, with localized text for CommunicateKey and the
    /// notification icon. OnCallback compares against this value.
    /// </summary>
    public Base.CallbackParam Param { get { return new Base.CallbackParam(Base.GameData.Lang[CommunicateKey], IconContainer.NotificationInfo); } }
    protected virtual string CommunicateKey { get { return "???"; } }
    protected virtual int RequiredTriggersCount { get { return 0; } }
    protected virtual int RequiredFailTriggersCount { get { return 0; } }

    public bool TriggersLocked {
        get {
            return _triggersLocked;
        }
        // Locking only stores the flag. Unlocking also makes every trigger recheck itself, walking
        // from the last to the first.
        set {
            _triggersLocked = value;
            if (value || triggers == null) {
                return;
            }
            for (int i = triggers.Count - 1; i >= 0; i--)
            {
                triggers[i].ForceRecheck();
            }
        }
    }

    public virtual void Fire() {
    }

    /// <summary>
    /// Counts down one step per call and runs the pending outcome when it reaches 0. A pending fail
    /// takes priority over success. Returns true only when success is reached and no delay is still
    /// running.
    /// </summary>
    public virtual bool Tick() {

        if (timer > 0) {
            timer -= 1;
            if (timer <= 0) {
                if (failConditionsMet) OnFailConditionsMet();
                else OnConditionsMet();
            }
        }
        return conditionsMet && timer <= 0;
    }

    public virtual void Dispose() {

        // Each trigger is disposed before the list is cleared. The event then goes back onto its
        // pool stack for reuse.
        for (int i = 0; i<triggers.Count; i++) {
            triggers[i].Dispose();
        }
        triggers.Clear();
        for (int i = 0; i < failTriggers.Count; i++)
        {
            failTriggers[i].Dispose();
        }
        failTriggers.Clear();

        GameEventFactory.ReturnEvent(this);
    }

    /// <summary>
    /// Обрабатывает прогресс прокачки триггеров, проверяет выполнены ли нужные условия
    /// </summary>
    public virtual void OnTriggerProgressUpdate() {
        // Progress is ignored while triggers are being built, after success has already been
        // reached, and while a save is loading.
        if (_initializationLoop) {
            return;
        }

        if (conditionsMet) {
            return;
        }

        if (Base.GameSave.LoadPending) {
            return;
        }

        //Перебираем соответствующий список триггеров
        // triggerCount == сколько ПРОКАЧЕК должно быть выполнено. требуется одна фейл-прокачка для фейла
        CheckTriggerProgress(true);
        CheckTriggerProgress(false);
    }

    /// <summary>
    /// Example: with 5 success triggers, 2 required and triggerCount 0, the target is 5-2=3.
    /// Success then needs both required triggers plus 3 optional ones complete. With triggerCount
    /// 2, it needs both required plus any 2 optional.
    /// </summary>
    private void CheckTriggerProgress(bool fail = false) {
        int requiredTriggers = fail ? RequiredFailTriggersCount : RequiredTriggersCount;
        int targetTriggerCount = fail ?
            (failTriggerCount == 0 ? failTriggers.Count : failTriggerCount) :
            (triggerCount == 0 ? triggers.Count - requiredTriggers : triggerCount);
        List<GameEventTrigger> evaluatedTriggers = fail ? failTriggers : triggers;

        if (evaluatedTriggers.Count == 0) {
            return;
        }
        // Returns when neither optional nor required completions are asked for.
        if (targetTriggerCount == 0 && requiredTriggers == 0) {
            return;
        }

        int completedTriggers = 0;
        int completedRequiredTriggers = 0;


        for (int i = 0; i < evaluatedTriggers.Count; i++)
        {
            if(!evaluatedTriggers[i].IsComplete) {
                continue;
            }
            if (evaluatedTriggers[i].IsRequired) {
                completedRequiredTriggers++;
            }
            else {
                completedTriggers++;
            }
        }
        // For the fail list, a single completed trigger, required or not, is enough.
        if((completedTriggers > 0 || completedRequiredTriggers > 0) & fail) {
            OnFailConditionMetInitial();
        }
        // All required triggers must be complete, with at least the target number of optional ones
        // on top.
        if(completedRequiredTriggers == requiredTriggers && !fail && completedTriggers >= targetTriggerCount) {
            OnConditionMetInitial();
        }
    }

    private void OnConditionMetInitial() {
        if (conditionsMet) {
            return;
        }
        if (failConditionsMet) {
            return;
        } // если до этого была обнаружена фейл-прокачка то они взаимоисключающие
        conditionsMet = true;
        // With no delay the outcome runs now. Otherwise Tick runs it when timer expires.
        if (triggerDelay == 0) {
            OnConditionsMet();
        }
        else {
            timer = triggerDelay;
        }
    }

    private void OnFailConditionMetInitial() {
        if (failConditionsMet) {
            return;
        }

        failConditionsMet = true;
        if (triggerDelay == 0) {
            OnFailConditionsMet();
        }
        else {
            timer = triggerDelay;
        }
    }

    /// <summary>
    /// Skips trigger counting and the delay. It clears any fail state and runs the success handler
    /// directly.
    /// </summary>
    public virtual void ForceComplete() {
        conditionsMet = true;
        failConditionsMet = false;
        OnConditionsMet();
    }

    /// <summary>
    /// Выполняется вызов случилось-события с предварительно установленными таймерами и шансами
    /// Выводим сообщения в игру, отправляем в квест-менеджер и т.д.
    /// </summary>
    protected virtual void OnConditionsMet() {
        
        //Делай всякое сам в наследниках. Или не делай
        if (!string.IsNullOrEmpty(soundEvent)) {
            FMODUnity.RuntimeManager.PlayOneShot(soundEvent);
        } 
    }

    protected virtual void OnFailConditionsMet() {
        if (!string.IsNullOrEmpty(failSoundEvent)) {
            FMODUnity.RuntimeManager.PlayOneShot(failSoundEvent);
        }
    }

    /// <summary>
    /// Создание списка ивентов с правильными параметрами (параметры трепарсим)
    /// </summary>
    protected void InitializeConditions(List<TriggerNode> rawData, bool fail = false) {
        // Both flags are reset even when only one list is rebuilt.
        conditionsMet = failConditionsMet = false;
        List<GameEventTrigger> evTrigger = fail ? failTriggers : triggers;
        foreach (var et in evTrigger)
        {
            et.Dispose();
        }
        evTrigger.Clear();

        for (int i = 0; i < rawData.Count; i++) {
            GameEventTrigger trigger = GameEventFactory.GetTrigger(rawData[i].TriggerType);

            // The trigger is added to the list before Initialize, so any progress reported during
            // setup already counts it.
            evTrigger.Add(trigger);
            trigger.Initialize(this, rawData[i]);
        }
    }

    protected void InitializeConditions(GameEventFSMObject.TriggerData[] fsmTriggers, bool fail = false) {
        _initializationLoop = true;
        conditionsMet = failConditionsMet = false;
        List<GameEventTrigger> evTrigger = fail ? failTriggers : triggers;
        foreach (var et in evTrigger)
        {
            et.Dispose();
        }
        evTrigger.Clear();

        for (int i = 0; i < fsmTriggers.Length; i++) {
            GameEventTrigger trigger = GameEventFactory.GetTrigger(fsmTriggers[i].trigger);

            evTrigger.Add(trigger);
            trigger.Initialize(this, fsmTriggers[i]);
        }
        _initializationLoop = false;
    }


    /// <summary>
    /// Задачей функции является получить Актора по фильтру для передачи в заметку как replacement
    /// </summary>
    /// <param name="filter">название фильтра</param>
    /// <returns>Актор</returns>
    public Actor FilterActor(string filter) {
        // Searches the actors of the human player agent at index 0.
        return Base.PlayersManager.GetPlayerAgent<PlayerHuman>(0).Actors.FindActorByFilter(filter);
    }

    protected virtual void TryShowPrompt() {
        // Only raises OnIssue when a prompt is set, passing this event as the callback target.
        if(!string.IsNullOrEmpty(prompt)) {
            Base.Events.Generic.Communicate.OnIssue.Invoke(this);
        }
    }

    public virtual void OnCallback(string marker) {
        // Markers for other messages are ignored. Only the matching marker raises OnFinish.
        if (marker != Param.Communicate) {
            return;
        }

        Base.Events.Generic.Communicate.OnFinish.Invoke(marker,this);
    }

}

}
