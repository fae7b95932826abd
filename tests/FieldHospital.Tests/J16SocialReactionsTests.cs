/*
 * A social reaction is checked when a game event or civilian state change happens near a visible
 * actor. Manager() registers a pooled bubble prefab, records every requested SocialReactionHandle
 * into shown, and creates the manager. Each test places an actor near the origin, turns on the
 * talktome cheat, triggers a game state and runs 61 s. It then searches the recorded bubbles for
 * the expected text and speaker.
 */
using System;
using System.Collections.Generic;
using Base;
using FieldHospital;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;
using Xunit.Abstractions;

namespace FieldHospital.Tests
{
    // J16: SocialReactionsManager checks each reaction's prerequisites on the live game and shows the reaction.
    public class J16SocialReactionsTests : IDisposable
    {
        private readonly J12Level level = new J12Level();
        private readonly ITestOutputHelper output;
        /// <summary>
        /// The list fills across the test through the icon-request handler.
        /// </summary>
        private readonly List<SocialReactionHandle> shown = new List<SocialReactionHandle>();
        public J16SocialReactionsTests(ITestOutputHelper output) { this.output = output; }
        public void Dispose() => level.Dispose();

        private SocialReactionsManager Manager()
        {
            GameObject bubble = new GameObject("HUD_SocialReaction");
            // The template stays inactive, so registering it as a prefab does not run the handle.
            bubble.SetActive(false);
            bubble.AddComponent<SocialReactionHandle>();
            ObjectPool.RegisterPrefab("HUD_SocialReaction", bubble);
            Events.UI.Icons.OnRequest += icon => { if (icon is SocialReactionHandle h) shown.Add(h); };
            return new GameObject("SocialReactionsManager").AddComponent<SocialReactionsManager>();
        }

        [Fact]
        public void An_artillery_strike_makes_a_visible_soldier_react_with_the_reactions_text()
        {
            ActorHuman soldier = level.Human.Actors.CreateRandomActor("soldier");
            // The soldier stands 10 m from the origin, where the strike lands.
            soldier.transform.position = new Vector3(0f, 0f, 10f);
            Manager();
            DebugConsole.SetCheat("talktome", 1);
            PlayerLoop.Frame();
            // The strike lands at the origin, and every other argument is null, zero or default.
            Events.Gameplay.Map.OnArtilleryStrike.Invoke(Vector3.zero, null, 0, default);
            PlayerLoop.RunSeconds(61f);
            foreach (var h in shown) output.WriteLine($"{h.PersonName}: {h.ReactionText}");
            Assert.Contains(shown, h => h.Instance.Human == soldier && h.ReactionText.Contains("Incoming"));
        }

        [Fact]
        public void The_plague_reaction_is_shown_only_while_the_civilians_are_in_plague()
        {
            ActorHuman nurse = level.Human.Actors.CreateRandomActor("nurse");
            nurse.transform.position = new Vector3(0f, 0f, 10f);
            Manager();
            DebugConsole.SetCheat("talktome", 1);
            PlayerLoop.RunSeconds(61f);
            // With no plague, no bubble mentions the village. After the status changes, the nurse
            // must get one.
            Assert.DoesNotContain(shown, h => h.ReactionText.Contains("village"));

            level.Human.Civilians.ChangeCivilianStatus(CivilianActorsManager.State.Plague);
            PlayerLoop.RunSeconds(61f);
            foreach (var h in shown) output.WriteLine($"{h.PersonName}: {h.ReactionText}");
            Assert.Contains(shown, h => h.Instance.Human == nurse && h.ReactionText.Contains("village"));
        }
    }
}
