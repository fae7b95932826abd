/*
 * Event driven by a GameEventFSMObject asset. When its triggers are met, it runs the asset's node
 * graph on a NodeThread. Initialize builds both trigger lists from the asset, clamps the counts
 * and checks progress right away. A successful trigger passes a random chance roll, starts the
 * thread and drops the triggers. Tick later rebuilds them after a cooldown so the event can fire
 * again. One-time events keep no cooldown and become ReadyToDispose once their thread ends.
 */
using Base;
using FSM;
using System.Collections.Generic;

namespace FieldHospital {
public class GameEventFSM : GameEvent {
    private int triggerChance;
    /// <summary>
    /// -1 means no countdown is active. Tick only counts down values above 0, so a cooldown of 0
    /// also leaves the event idle.
    /// </summary>
    private int cooldownCountdown = -1;

    private int recheckCooldown;
    private int refireCooldown;
    private bool triggerOneTime;

    private ScriptableParentNode node;
    private GameEventFSMObject source;

    private bool _forcingComplete;

    public override EventType EnumType => EventType.FSM;

    public bool ReadyToDispose { get; private set; }
    public string Name => source.Name;
    public List<GameEventTrigger> EventTriggers => triggers;

    protected override int RequiredTriggersCount => CountRequiredTriggers();
    protected override int RequiredFailTriggersCount => CountRequiredTriggers(true);

    public NodeThread Thread { get; private set; }
    public bool Onboarding { get; private set; }


    public void Initialize(GameEventFSMObject source) {
        this.source = source;

        // The lists must be built first, because RequiredTriggersCount counts the built triggers.
        this.InitializeConditions(source.Triggers);
        this.InitializeConditions(source.FailTriggers, true);

        triggerCount = source.TriggerCount;
        // Example: 4 triggers with 1 required and an asset count of 5 clamp to 4-1=3. A count of 0
        // also becomes 3.
        if (triggerCount == 0 || triggerCount > (source.Triggers.Length - RequiredTriggersCount)) {
            triggerCount = source.Triggers.Length - RequiredTriggersCount;
        }
        failTriggerCount = source.FailTriggerCount;
        if (failTriggerCount == 0 || failTriggerCount > (source.FailTriggers.Length - RequiredFailTriggersCount)) {
            failTriggerCount = source.FailTriggers.Length - RequiredFailTriggersCount;
        }
        triggerDelay = source.TriggerDelay;
        triggerChance = source.TriggerChance;
        recheckCooldown = source.RecheckCooldown;
        refireCooldown = source.RefireCooldown;
        triggerOneTime = source.OneTime;

        Onboarding = source.Onboarding;

        ReadyToDispose = false;

        node = source.FSM;

        this.cooldownCountdown = -1;

        // Triggers that are already complete after setup are counted right away.
        this.OnTriggerProgressUpdate();
    }

    public override void Fire() {
        base.Fire();
    }

    public override bool Tick() {
        // The base result is ignored, and this override always returns false.
        base.Tick();
        if (cooldownCountdown > 0) {
            cooldownCountdown -= 1;
            if (cooldownCountdown <= 0) {
                cooldownCountdown = -1;
                // Rebuilding resets both condition flags, so the event can be met again.
                this.InitializeConditions(source.Triggers);
                this.InitializeConditions(source.FailTriggers, true);
            }
        }

        return false;
    }

    protected override void OnConditionsMet() {
        base.OnConditionsMet();
        // Set before the roll. If the roll fails, the triggers stay in place and are rebuilt after
        // recheckCooldown.
        cooldownCountdown = recheckCooldown;

        // Draws from a shared deck built by RandomDeckUtilities.CreateRange(100). A draw above
        // triggerChance cancels the firing, unless ForceComplete is running.
        if (!this._forcingComplete && GetRandomDeck().Next() > triggerChance) {
            return;
        }

        if (triggerOneTime) {
            cooldownCountdown = -1;
        }
        else {
            cooldownCountdown = refireCooldown;
        }

        // Any earlier thread is ended before a new one starts at the root node of the graph.
        TryDisposeThread();
        Thread = NodeThread.GetThread();
        Thread.OnEnd += OnThreadEnd;
        Thread.FireThread(node.GetNode());

        Events.Gameplay.Flow.OnEventTriggered.Invoke(this.Name);

        // Dropping the triggers stops further progress reports until the cooldown rebuilds them.
        for (int i = 0; i < triggers.Count; i++) {
            triggers[i].Dispose();
        }
        triggers.Clear();

        for (int i = 0; i < failTriggers.Count; i++)
        {
            failTriggers[i].Dispose();
        }
        failTriggers.Clear();
    }

    private void OnThreadEnd() {
        TryDisposeThread();
    }

    private void TryDisposeThread() {
        if (Thread == null) {
            return;
        }

        // The handler is unsubscribed before the forced end, so an OnEnd raised by that end does
        // not come back here.
        Thread.OnEnd -= OnThreadEnd;
        Thread.ForceEndThread(true);
        Thread = null;

        if (triggerOneTime) {
            ReadyToDispose = true;
        }
    }

    public override void Dispose() {
        base.Dispose();
        node = null;
        source = null;

        TryDisposeThread();
    }

    public void AssignThreadFromLoad(int threadID) {
        // Only acts while a save load is pending. If no thread has the given ID, Thread stays
        // null.
        if (!GameSave.LoadPending) {
            return;
        }

        Thread = NodeTicker.FindThreadByID(threadID);
        if (Thread == null) {
            return;
        }

        Thread.OnEnd += OnThreadEnd;
    }

    /// <summary>
    /// Counts the built list, not the asset. It returns 0 after OnConditionsMet has cleared the
    /// triggers.
    /// </summary>
    protected int CountRequiredTriggers(bool fail = false) {
        int count = 0;
        for (int i = 0; i < (fail ? failTriggers : triggers).Count; i += 1) {
            if ((fail ? failTriggers : triggers)[i].IsRequired) {
                count += 1;
            }
        }
        return count;
    }

    public override void ForceComplete() {
        this._forcingComplete = true;
        base.ForceComplete();
        this._forcingComplete = false;
    }

    /// <summary>
    /// The deck is created lazily and registered under one key, so all FSM events draw from the
    /// same deck.
    /// </summary>
    private RandomDeck<int> GetRandomDeck() {
        RandomDecksCache rdc = Singleton<RandomDecksCache>.Instance;
        RandomDeck<int> randomDeck;
        if (rdc.IsRegistered("gameEventFSM")) {
            randomDeck = rdc.GetDeck<RandomDeck<int>>("gameEventFSM");
        }
        else {
            randomDeck = new RandomDeck<int>(RandomDeckUtilities.CreateRange(100));
            rdc.Register("gameEventFSM", randomDeck);
        }

        return randomDeck;
    }

}
}
