/*
 * Moves the level HUD timeline through game time in two tests. Each test builds the world, forces
 * a date and wires a HUDTimeline by hand around pooled day-separator and marker prefabs. It then
 * advances frames or game seconds with PlayerLoop and reads the HUD's private fields back. The
 * first test fires a battle node and follows its marker from placement to removal. The second
 * crosses midnight and checks that the day separators shift and that the HUDTime clock shows the
 * new date.
 */
using System;
using Base;
using FieldHospital;
using FSM;
using TMPro;
using UnityEngine;
using UnityEngine.StandIn;
using UnityEngine.UI;
using Xunit;

namespace FieldHospital.Tests
{
    // J28 timeline: the level HUD's timeline with its day separators and the battle marker an AddBattleToTimelineNode puts on it.
    public class J28TimelineTests : IDisposable
    {
        /// <summary>
        /// A fresh level per test: xUnit creates a new instance of the class for every test and
        /// calls Dispose after it.
        /// </summary>
        private readonly J21to25Level _level = new J21to25Level();

        /// <summary>
        /// Runs after each test: the shared J28 scene is unsubscribed first, then the level is
        /// disposed.
        /// </summary>
        public void Dispose() { J28EventsQuestsTests.Scene.Unsubscribe(); _level.Dispose(); }

        private static GameObject Child(GameObject parent, string name, bool rect = true)
        {
            // With rect set, the child carries a RectTransform, as UI children need for sizing;
            // otherwise it gets a plain Transform.
            GameObject go = rect ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
            go.transform.SetParent(parent.transform);
            return go;
        }

        // The timeline HUD as the level scene holds it, with the pooled prefabs of its day separators and markers.
        private static HUDTimeline Timeline()
        {
            // Each prefab is built inactive, so its components are not enabled before
            // PlayerLoop.SetField has filled their private references. The pool stores it under
            // HUDTimeline's own name constant.
            GameObject day = new GameObject(HUDTimeline.DAY_SEPARATOR_NAME, typeof(RectTransform));
            day.SetActive(false);
            HUDTimelineDaySeparator separator = day.AddComponent<HUDTimelineDaySeparator>();
            PlayerLoop.SetField(separator, "dayText", Child(day, "Day").AddComponent<TextMeshProUGUI>());
            PlayerLoop.SetField(separator, "separatorRect", Child(day, "Rect").GetComponent<RectTransform>());
            // The separator's container is its own root RectTransform.
            PlayerLoop.SetField(separator, "containerOfSeparators", day.GetComponent<RectTransform>());
            ObjectPool.RegisterPrefab(HUDTimeline.DAY_SEPARATOR_NAME, day);

            GameObject mark = new GameObject(HUDTimeline.MARKER_NAME, typeof(RectTransform));
            mark.SetActive(false);
            HUDTimelineMarker marker = mark.AddComponent<HUDTimelineMarker>();
            PlayerLoop.SetField(marker, "tooltip", mark.AddComponent<TooltipComponent>());
            marker.markerImage = Child(mark, "Icon").AddComponent<Image>();
            marker.cpParent = Child(mark, "CP");
            marker.cp = new[] { Child(marker.cpParent, "CP1").AddComponent<Image>(), Child(marker.cpParent, "CP2").AddComponent<Image>() };
            ObjectPool.RegisterPrefab(HUDTimeline.MARKER_NAME, mark);

            GameObject hud = new GameObject("HUDTimeline", typeof(RectTransform));
            hud.SetActive(false);
            HUDTimeline timeline = hud.AddComponent<HUDTimeline>();
            RectTransform place = Child(hud, "TimePlace").GetComponent<RectTransform>();
            // The time place gets a 500 by 20 size, a width against which positions along the
            // timeline can be laid out.
            place.sizeDelta = new Vector2(500f, 20f);
            PlayerLoop.SetField(timeline, "timePlace", place);
            PlayerLoop.SetField(timeline, "slider", Child(hud, "Slider").transform);
            PlayerLoop.SetField(timeline, "daySeparators", Child(hud, "Days").transform);
            GameObject strength = Child(hud, "Strength");
            strength.AddComponent<TextMeshProUGUI>();
            PlayerLoop.SetField(timeline, "closestDefenseStrength", strength.AddComponent<TextLocalised>());
            // Activated last, once every private reference the HUD reads is set.
            hud.SetActive(true);
            return timeline;
        }

        [Fact]
        public void A_battle_node_puts_a_marker_on_the_timeline_at_its_date_and_it_goes_when_the_time_passes()
        {
            GameObject world = J33TimeWeatherTests.BuildWorld();
            world.SetActive(true);
            DayTimeController.ForceDate(1916, 7, 1);
            HUDTimeline timeline = Timeline();
            PlayerLoop.Frame();
            // At 09:00, a battle 90 minutes ahead falls at 10:30 of the same day.
            DayTimeController.ForceHour(9, 0);
            Transform days = PlayerLoop.GetField<Transform>(timeline, "daySeparators");
            // After one frame there is one separator per day on the timeline plus one, so there
            // are daysOnTimeline + 1 children under daySeparators.
            Assert.Equal(timeline.daysOnTimeline + 1, days.childCount);

            // The battle's date, as a float date node input, 90 game minutes ahead.
            int ahead = 90;
            int date = DayTimeController.FullDate + ahead;
            // The date is spliced into the JSON as a string. The attack node sits in the same
            // graph with no link, so it runs only when fired by name later.
            string graph = @"{
  ""nodes"": [ { ""type"": ""AddBattleToTimelineNode"", ""name"": ""battle"", ""values"": [ { ""key"": ""date"", ""value"": """ + date + @""" }, { ""key"": ""CPMin"", ""value"": ""2"" }, { ""key"": ""CPLow"", ""value"": ""4"" }, { ""key"": ""CPHigh"", ""value"": ""8"" }, { ""key"": ""affectedHigh"", ""value"": ""3"" } ] },
    { ""type"": ""ChangeMetaParamNode"", ""name"": ""attack"", ""values"": [ { ""key"": ""metaParam"", ""value"": ""AttacksHappenedLately"" }, { ""key"": ""value"", ""value"": ""1"" } ] } ],
  ""links"": [],
  ""start"": [ ""battle"" ]
}";
            ParentNode level = J28EventsQuestsTests.Scene.Graph("Battle", graph).GetNode();
            NodeThread.GetThread().FireThreadByName(level, "battle");
            Transform slider = PlayerLoop.GetField<Transform>(timeline, "slider");
            // Passing true also finds an inactive marker, so the lookup does not depend on a frame
            // having shown it.
            HUDTimelineMarker marker = slider.GetComponentInChildren<HUDTimelineMarker>(true);
            Assert.NotNull(marker);
            // Right after the node runs, timeOnTimeline holds the full 90 minutes still to go,
            // compared at zero decimal places.
            Assert.Equal(ahead, marker.timeOnTimeline, 0);
            PlayerLoop.Frame();
            Assert.True(marker.gameObject.activeSelf && marker.markerImage.gameObject.activeSelf);
            // With this graph's CP values and the level as built, the type comes out as
            // battleTooFew, and the marker sits left of its parent's origin.
            Assert.Equal(HUDTimeline.TimelineMarkerType.battleTooFew, marker.markerType);
            Assert.True(marker.transform.localPosition.x < 0f);

            // A game minute a second: the marker slides to the timeline's start at the battle's date.
            PlayerLoop.RunSeconds(ahead - 5, 0.25f);
            Assert.True(marker.gameObject.activeSelf);
            // 85 of the 90 seconds have run, so about 5 minutes remain, inside the 0.1 to 10
            // range.
            Assert.InRange(marker.timeOnTimeline, 0.1f, 10f);
            // Ten more seconds carry the clock past the date. timeOnTimeline reaches zero or below
            // rather than the marker being removed.
            PlayerLoop.RunSeconds(10f, 0.25f);
            Assert.True(DayTimeController.FullDate >= date);
            Assert.True(marker.timeOnTimeline <= 0f);

            // It stays until the level's attack has happened (its graph counts AttacksHappenedLately up), then goes, using that attack up.
            Assert.True(marker.gameObject.activeSelf);
            NodeThread.GetThread().FireThreadByName(level, "attack");
            PlayerLoop.Frame();
            Assert.False(marker.gameObject.activeSelf);
            // The attack node had set the value to 1; reading 0 shows that the marker's removal
            // consumed it.
            Assert.Equal(0f, _level.Human.Metadata["AttacksHappenedLately"]);
        }

        [Fact]
        public void At_midnight_the_passed_day_leaves_the_timeline_a_new_day_joins_its_end_and_the_clock_shows_the_new_date()
        {
            GameObject world = J33TimeWeatherTests.BuildWorld();
            world.SetActive(true);
            DayTimeController.ForceDate(1916, 7, 1);
            HUDTimeline timeline = Timeline();
            GameObject clock = new GameObject("HUDTime", typeof(RectTransform));
            clock.SetActive(false);
            HUDTime time = clock.AddComponent<HUDTime>();
            TMP_Text dayText = Child(clock, "Day").AddComponent<TextMeshProUGUI>(), hourText = Child(clock, "Hour").AddComponent<TextMeshProUGUI>();
            PlayerLoop.SetField(time, "dayText", dayText);
            PlayerLoop.SetField(time, "hourText", hourText);
            clock.SetActive(true);
            PlayerLoop.Frame();
            // Two game minutes before midnight. The five seconds run next cross it, leaving the
            // clock a few minutes past 00:00.
            DayTimeController.ForceHour(23, 58);
            Transform days = PlayerLoop.GetField<Transform>(timeline, "daySeparators");
            // Reads each separator's HoldingDay in child order, joined with commas, e.g.
            // "1,2,3,4,5,6" for six separators starting on July 1.
            string Labels() => string.Join(",", Array.ConvertAll(days.GetComponentsInChildren<HUDTimelineDaySeparator>(), d => d.HoldingDay.ToString()));
            Assert.Equal("1,2,3,4,5,6", Labels());

            PlayerLoop.RunSeconds(5f);
            Assert.Equal(2, DayTimeController.Day);
            // The passed day drops off the front and day 7 joins the end, so six separators
            // remain.
            Assert.Equal("2,3,4,5,6,7", Labels());
            Assert.StartsWith("00:0", hourText.text);
            // The day text shows the new date as a day number and month name.
            Assert.Equal("2 July", dayText.text);
        }
    }
}
