/*
 * Tests that play one level's traits, states, morale and experience rules through the running
 * game. Each test builds its actors and buildings on a fresh level, registers any pooled prefab a
 * display needs, and then either advances game time with PlayerLoop or invokes the game's events
 * directly. Assertions read back what the systems left behind: morale tiers and communicates,
 * agent speed, traits, stock, health, states and the level-up prompt's choices.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Base;
using Base.GenericEvents;
using FieldHospital;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace FieldHospital.Tests
{
    // J14: traits given, expiring and acting; states applying their effects; morale; experience and the level-up choice.
    public class J14TraitsStatesMoraleTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance of the class for each test, so every test gets its own
        /// level, released again in Dispose.
        /// </summary>
        private readonly J12Level level = new J12Level();
        private readonly ITestOutputHelper output;
        public J14TraitsStatesMoraleTests(ITestOutputHelper output) { this.output = output; }
        public void Dispose() => level.Dispose();

        // The scene's communicate display, filled from its pool as the HUD's holder is.
        private List<CommunicateInstance> Communicates()
        {
            // The prefab is registered with the pool before the holder is created, so the holder
            // can fill its displays from the pool.
            GameObject prefab = new GameObject("UI_Communicate");
            prefab.SetActive(false);
            prefab.AddComponent<CommunicateInstance>();
            ObjectPool.RegisterPrefab("UI_Communicate", prefab);
            CommunicatesHolder holder = new GameObject("Communicates").AddComponent<CommunicatesHolder>();
            // A List is a reference type, so the returned value is the holder's own list and later
            // communicates show up in it.
            return PlayerLoop.GetField<List<CommunicateInstance>>(holder, "instances");
        }

        [Fact]
        public void Morale_falling_below_the_low_treshold_shows_the_low_morale_communicate_once()
        {
            // The holder has to exist before morale changes, or the communicate would have no
            // display to land in.
            List<CommunicateInstance> shown = Communicates();
            PlayerMetadataContainer meta = level.Human.Metadata;
            // Going from 500 to 20 crosses into the DepressinglyLow tier, and crossing downward is
            // what shows the communicate.
            meta["globalMorale"] = 500;
            meta["globalMorale"] = 20;
            output.WriteLine($"morale {meta["globalMorale"]}, {meta.GetMoraleTreshold()}, communicates {shown.Count}: {shown[0].Target.Param.Communicate}");
            Assert.Equal(PlayerMetadataContainer.MoraleTreshold.DepressinglyLow, meta.GetMoraleTreshold());
            Assert.Single(shown);
            Assert.Equal(GameData.Lang["Communicate_LowMorale"], shown[0].Target.Param.Communicate);

            meta["globalMorale"] = 10;   // already low: no second communicate
            meta["globalMorale"] = 900;  // rising: none either
            // Still one: neither a further drop inside the low tier nor a rise adds a communicate.
            Assert.Single(shown);
        }

        [Fact]
        public void Hunger_and_starvation_slow_a_medic_each_by_its_own_rate()
        {
            ActorHuman medic = level.Human.Actors.CreateRandomActor("medic");
            NavMeshAgent agent = medic.GetComponent<NavMeshAgent>();
            float full = agent.speed;
            medic.AddState("hunger");
            float hungry = agent.speed;
            // Hunger is removed before starvation is added so each speed reflects one state alone
            // and not both compounded.
            medic.RemoveState("hunger");
            medic.AddState("starvation");
            float starving = agent.speed;
            output.WriteLine($"speed full {full} hungry {hungry} starving {starving}");
            // Three decimal places of tolerance; for example, a speed of 4 with a rate of 0.5 must
            // give 2.
            Assert.Equal(full * GameData.Etc.hunger_data.medic_move_speed_float, hungry, 3);
            Assert.Equal(full * GameData.Etc.starvation_data.medic_move_speed_float, starving, 3);
        }

        [Fact]
        public void With_a_chapter_s_trait_counts_each_job_spawns_with_a_trait_of_each_type()
        {
            foreach (string type in new[] { "positive", "neutral", "negative" })
            {
                // One trait of each type per chapter, so each spawn should carry exactly three
                // traits.
                level.Human.Metadata["traitsCount/" + type] = 1;
            }
            foreach (string job in new[] { "medic", "doctor", "nurse", "engineer", "soldier" })
            {
                // Forty draws per job, so a random draw that skips a type or repeats one is
                // unlikely to slip through.
                for (int i = 0; i < 40; i++)
                {
                    List<ActorTrait> traits = ActorTraitManager.Instance.GetRandomTraits(job);
                    // OrderBy sorts by the enum's underlying values, so the expected order must
                    // match them; the equality also demands exactly three traits.
                    Assert.Equal(new[] { ActorTrait.TraitType.Positive, ActorTrait.TraitType.Neutral, ActorTrait.TraitType.Negative }, traits.ConvertAll(t => t.Type).OrderBy(t => t));
                }
            }
        }

        [Fact]
        public void Enough_experience_offers_a_level_up_and_the_chosen_trait_is_given()
        {
            GameObject bubblePrefab = new GameObject("HUD_BubbleQuest");
            bubblePrefab.SetActive(false);
            bubblePrefab.AddComponent<BubbleQuestHandle>();
            // The level-up bubble is taken from the pool, so its prefab must be registered first.
            ObjectPool.RegisterPrefab("HUD_BubbleQuest", bubblePrefab);
            var choices = new List<ChoicePromptHolder.CommunicateChoiceInfo>();
            ICommunicateChoiceCallback opened = null;
            Events.UI.CustomChoicePrompt.OnAddLevelUpChoice += choices.Add;
            Events.UI.CustomChoicePrompt.OnLevelUpOpen += (callback, pause, hud) => opened = callback;
            // A fixed seed keeps the offered choices the same on every run.
            UnityEngine.Random.InitState(2);

            // Without random traits, the trait found later can only have come from the choice.
            ActorHuman doctor = level.Human.Actors.CreateRandomActor("doctor", includeTraits: false);
            ActorSideDataExperience experience = doctor.GetSideData<ActorSideDataExperience>();
            experience.ForceAwardExperience(100);
            // 100 experience is not enough for a level-up, so no bubble yet.
            Assert.Null(UnityEngine.Object.FindObjectOfType<BubbleQuestHandle>());
            experience.ForceAwardExperience(1000000);
            BubbleQuestHandle bubble = UnityEngine.Object.FindObjectOfType<BubbleQuestHandle>();
            Assert.NotNull(bubble);

            // Selecting the bubble opens the prompt, which fills the choices list and sets the
            // callback through the subscriptions above.
            bubble.OnSelect();
            foreach (var c in choices) output.WriteLine($"choice add '{c.header}' remove '{c.contents}'");
            Assert.Same(experience, opened);
            // Picks the first choice that offers a trait to add, whose header is that trait's ID.
            int pick = choices.FindIndex(c => !string.IsNullOrEmpty(c.header));
            Assert.True(pick >= 0);
            // Answering the prompt with that index must hand the header's trait to the doctor.
            Base.Events.Generic.ChoicePrompt.OnOption("", experience, pick);
            output.WriteLine("traits: " + string.Join(",", doctor.Traits.ConvertAll(t => t.ID)));
            Assert.Contains(doctor.Traits, t => t.ID == choices[pick].header);
        }

        [Fact]
        public void A_temporary_trait_expires_after_its_dispose_time_and_a_lasting_one_stays()
        {
            ActorHuman soldier = level.Human.Actors.CreateRandomActor("soldier", includeTraits: false);
            soldier.AddTrait("shell_shock");
            soldier.AddTrait("hardy");
            string removed = null;
            // Subscribed after both traits are added, so only a later removal is recorded.
            Events.Actors.States.OnTraitRemoved += (id, actor) => removed = id;
            // Game time advances in steps of a third of a second; after 700 seconds the temporary
            // trait must still be there.
            PlayerLoop.RunSeconds(700f, 1f / 3f);
            Assert.Contains(soldier.Traits, t => t.ID == "shell_shock");
            // At 1500 seconds in all, the temporary trait must be gone; its dispose time falls
            // between 700 and 1500.
            PlayerLoop.RunSeconds(800f, 1f / 3f);
            output.WriteLine("traits after 1500 game seconds: " + string.Join(",", soldier.Traits.ConvertAll(t => t.ID)) + ", removed " + removed);
            Assert.DoesNotContain(soldier.Traits, t => t.ID == "shell_shock");
            Assert.Contains(soldier.Traits, t => t.ID == "hardy");
            Assert.Equal("shell_shock", removed);
        }

        // A thieving trait (its chance and amounts as the actor's params) takes its share of the stock at the day's start.
        [Fact]
        public void A_stealing_trait_takes_food_from_the_stock_at_the_day_start()
        {
            ActorHuman thief = level.Human.Actors.CreateRandomActor("medic", includeTraits: false);
            // A chance of 1 makes the theft certain, and equal minimum and maximum fix its size at
            // 5.
            thief.SetParamModifier("chance_steal_food", 1);
            thief.SetParamModifier("min_steal_food", 5);
            thief.SetParamModifier("max_steal_food", 5);
            level.Human.Resources.SetAmount("food", 20);
            Events.Gameplay.Time.OnDayStart.Invoke(2);
            output.WriteLine($"food {level.Human.Resources.GetAmount("food")}");
            // 20 in stock less the 5 taken leaves 15.
            Assert.Equal(15, level.Human.Resources.GetAmount("food"), 3);
        }

        [Fact]
        public void An_injury_drains_health_faster_by_its_tier_and_a_healthy_soldier_keeps_his()
        {
            ActorHuman light = level.Human.Actors.CreateRandomActor("soldier", forcedWound: "physical_1");
            ActorHuman heavy = level.Human.Actors.CreateRandomActor("soldier", forcedWound: "physical_3");
            ActorHuman healthy = level.Human.Actors.CreateRandomActor("soldier");
            // One frame lets the new actors settle before their starting health is read.
            PlayerLoop.Frame();
            int light0 = light.Health, heavy0 = heavy.Health, healthy0 = healthy.Health;
            PlayerLoop.RunSeconds(30f, 1f / 3f);
            output.WriteLine($"health after 30 s: light {light0}->{light.Health}, heavy {heavy0}->{heavy.Health}, healthy {healthy0}->{healthy.Health}");
            Assert.True(light.Health < light0);
            // Compares amounts lost, so the tier 3 wound must drain more than the tier 1 wound
            // over the same 30 seconds.
            Assert.True(heavy0 - heavy.Health > light0 - light.Health);
            Assert.Equal(healthy0, healthy.Health);
        }
            [Fact]
        public void A_nurse_in_the_admission_tent_holds_back_the_waiting_patients_bleeding_while_she_is_there()
        {
            // The lodging gives the nurse a place to rest once her shift wears her out.
            level.Building("staff_lodging", 3, new Vector3(-20f, 0f, 20f), BehaviourType.RestingPlaceLoop, 4);
            ActorBuilding admission = level.Building("admission_tent", 4, new Vector3(0f, 0f, 20f), BehaviourType.AdmissionTentLoop, 2, SlotType.Worker, 2);
            ActorHuman nurse = level.Human.Actors.CreateRandomActor("nurse");
            nurse.GetSideData<ActorSideDataWorker>().AssignBuilding("admission_tent");
            // Fifteen seconds for the assigned nurse to reach the tent and be inside it.
            PlayerLoop.RunSeconds(15f);
            Assert.Same(admission, nurse.ActorContaining);
            ActorHuman tended = level.Human.Actors.CreateRandomActor("soldier", forcedWound: "physical_2");
            admission.Holder.ActorEnter(tended, SlotType.Patient);
            ActorHuman outside = level.Human.Actors.CreateRandomActor("soldier", forcedWound: "physical_2");
            outside.transform.position = new Vector3(150f, 0f, 0f);   // beyond the hospital: nobody carries him
            // Two seconds for the nurse's care to reach the new patient before the starting health
            // is read.
            PlayerLoop.RunSeconds(2f);
            int tended0 = tended.Health, outside0 = outside.Health;
            PlayerLoop.RunSeconds(6f, 1f / 3f);
            output.WriteLine($"nurse state {tended.HasState("nurse")}, resistance {tended.GetParam("nurse_hp_depletion_resistance")}; health tended {tended0}->{tended.Health}, outside {outside0}->{outside.Health}");
            Assert.True(tended.HasState("nurse"));
            Assert.False(outside.HasState("nurse"));
            Assert.Equal(tended0, tended.Health);   // a nurse's care outweighs the bleeding of a tier 2 wound
            Assert.True(outside.Health < outside0);

            // Her shift wears her out: she goes to rest and the patient bleeds again.
            nurse.ChangeStat(1, -nurse.EnergyMax * 9 / 10);   // most of a long shift gone by
            // Waits up to 36 steps of 5 seconds, 180 in all, stopping once she has left the tent.
            for (int t = 0; t < 36 && nurse.ActorContaining == admission; t++)
            {
                PlayerLoop.RunSeconds(5f, 1f / 3f);
            }
            int left = tended.Health;
            PlayerLoop.RunSeconds(6f, 1f / 3f);
            output.WriteLine($"nurse in {nurse.ActorContaining?.name}: resistance {tended.GetParam("nurse_hp_depletion_resistance")}, health {left}->{tended.Health}");
            Assert.NotSame(admission, nurse.ActorContaining);
            // With her gone, the tended patient loses health again.
            Assert.True(tended.Health < left);
        }

        // AIBehaviourOperate, healing a psychological wound: the trauma may come back.
        private static void AddTraumaReappear(ActorHuman soldier, string healed)
        {
            // The state lasts 24 * 60 = 1440; its parameters carry a value and the wound it was
            // healed of.
            soldier.AddState("reappear_trauma", 24 * 60, paramOverride: new List<string> { "100", healed });
        }

        [Fact]
        public void A_trauma_reappearing_after_a_defence_brings_back_the_wound_or_self_harm_and_only_to_that_soldier()
        {
            // A fixed seed makes each soldier's outcome repeatable.
            UnityEngine.Random.InitState(3);
            var soldiers = new List<ActorHuman>();
            for (int i = 0; i < 12; i++)
            {
                ActorHuman soldier = level.Human.Actors.CreateRandomActor("soldier", includeTraits: false);
                AddTraumaReappear(soldier, "psychological_2");
                soldiers.Add(soldier);
            }
            // The last soldier gets the state but never the event, so he shows whether the event
            // reaches anyone else.
            ActorHuman bystander = soldiers[11];
            // AIBehaviourDefensivePointLoop.CheckSoldiersOutOfBattle: the trauma returns to a healthy soldier after the fight.
            for (int i = 0; i < 11; i++)
            {
                Events.Actors.States.OnReappearTrauma.Invoke(soldiers[i]);
            }
            var outcomes = new HashSet<string>();
            for (int i = 0; i < 11; i++)
            {
                ActorHuman soldier = soldiers[i];
                // The first healable state tells which outcome the trauma brought back.
                string wound = soldier.GetFirstHealableState()?.StateID;
                output.WriteLine($"{soldier.name}: wound {wound}, trauma state {soldier.HasState("reappear_trauma")}");
                Assert.Contains(wound, new[] { "psychological_2", "psychological_3", "physical_2" });
                if (wound == "physical_2")
                {
                    Assert.True(soldier.HasState("reappear_trauma"));   // self-harm: the trauma stays to come back again
                }
                outcomes.Add(wound);
            }
            // With eleven soldiers and this seed, the trauma must produce more than one kind of
            // outcome.
            Assert.True(outcomes.Count > 1);
            Assert.True(bystander.IsHealthy());
        }

        [Fact]
        public void Rehab_ending_in_a_release_clears_the_trauma_that_a_soldier_sent_back_to_the_trenches_keeps()
        {
            level.Building("staff_lodging", 3, new Vector3(-20f, 0f, 20f), BehaviourType.RestingPlaceLoop, 4);
            // The rehab tent has one patient behaviour and two worker slots for the nurse.
            ActorBuilding rehab = level.Building("rehab_tent", 4, new Vector3(0f, 0f, 20f), BehaviourType.Rehab, 1, SlotType.Worker, 2);
            level.Building("includingPlace", 5, new Vector3(20f, 0f, 20f), slots: 4);
            ActorHuman nurse = level.Human.Actors.CreateRandomActor("nurse");
            nurse.GetSideData<ActorSideDataWorker>().AssignBuilding("rehab_tent");
            var patients = new List<ActorHuman>();
            foreach (RehabTableManager.CardBoxType decision in new[] { RehabTableManager.CardBoxType.Trenches, RehabTableManager.CardBoxType.ReleaseFromDuty })
            {
                ActorHuman soldier = level.Human.Actors.CreateRandomActor("soldier", includeTraits: false);
                // Each patient starts with a rehab state of 20, which must run out before the
                // decision takes effect.
                soldier.AddState("rehab", 20);
                AddTraumaReappear(soldier, "psychological_1");
                // The decision is stored as the enum's integer value, first Trenches, then
                // ReleaseFromDuty.
                soldier.SetParamModifier("PostRehabDecision", (int)decision);
                rehab.Holder.ActorEnter(soldier, SlotType.Patient);
                patients.Add(soldier);
            }
            // Waits up to 20 steps of 10 seconds, 200 in all, stopping once neither patient is in
            // rehab.
            for (int t = 0; t < 20 && patients.Exists(p => p.HasState("rehab")); t++)
            {
                PlayerLoop.RunSeconds(10f);
            }
            foreach (ActorHuman p in patients) output.WriteLine($"{p.name}: decision {p.GetParam("PostRehabDecision")}, rehab {p.HasState("rehab")}, trauma {p.HasState("reappear_trauma")}, healthy {p.IsHealthy()}");
            Assert.All(patients, p => Assert.False(p.HasState("rehab")));
            // Sent back to the trenches, the first patient keeps the trauma that may reappear.
            Assert.True(patients[0].HasState("reappear_trauma"));
            // Released from duty, the second patient loses the trauma and is left healthy.
            Assert.False(patients[1].HasState("reappear_trauma"));
            Assert.True(patients[1].IsHealthy());
        }
    }
}
