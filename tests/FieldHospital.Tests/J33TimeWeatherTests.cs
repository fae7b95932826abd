/*
 * Checks the day-time clock, the seasons and the weather. It builds a sky hierarchy while it is
 * inactive, fills its serialized fields by name through PlayerLoop.SetField, then activates it and
 * drives frames with PlayerLoop. The constructor records every OnDayStart day and OnWeatherChanged
 * name into lists, and the first test reads them. Tests set the date and hour through
 * DayTimeController's static ForceDate and ForceHour, speed time with TimeFlow, then run seconds
 * and read the controller's statics and Instance. PlayerLoop.Reset runs before each fixture is
 * built and again in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FieldHospital;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.StandIn;
using Xunit;

namespace FieldHospital.Tests
{
    // J33 Time, seasons and weather: the level's sun with its day-time controller, the seasons and the weather controller.
    public class J33TimeWeatherTests : IDisposable
    {
        /// <summary>
        /// The root returned by BuildWorld, still inactive. Each test activates it only after its
        /// own extra setup, so the components are enabled once everything is in place.
        /// </summary>
        private readonly GameObject _world;
        /// <summary>
        /// Day numbers passed to OnDayStart, in order of arrival; the first test counts them.
        /// </summary>
        private readonly List<int> _days = new List<int>();
        /// <summary>
        /// Weather names passed to OnWeatherChanged; the last entry must match the controller's
        /// CurrentWeather.
        /// </summary>
        private readonly List<string> _weathers = new List<string>();

        public J33TimeWeatherTests()
        {
            // Reset comes first, so the world built next starts on an empty loop.
            PlayerLoop.Reset();
            _world = BuildWorld();
            // Subscribed before the world is activated, so events raised when the clock first runs
            // are recorded too.
            Events.Gameplay.Time.OnDayStart += day => _days.Add(day);
            Events.Gameplay.Map.OnWeatherChanged += name => _weathers.Add(name);
        }

        // The level's sky: sun, day-time controller with its volumes, seasons and weather, built inactive as a scene holds them.
        internal static GameObject BuildWorld()
        {
            GameObject world = new GameObject("World");
            // Inactive until a test switches it on, so no component's startup code runs while
            // fields are still being set below.
            world.SetActive(false);
            // Every object made here hangs under the world, so activating or destroying the root
            // covers all of them.
            GameObject Child(string name)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(world.transform);
                return go;
            }
            Child("SceneAudio").AddComponent<SceneAudioManager>();

            GameObject sun = Child("Sun");
            sun.AddComponent<Light>().intensity = 2f;
            // The sun is a Light of intensity 2 with the HDRP additional data that goes with it.
            sun.AddComponent<HDAdditionalLightData>();
            DayTimeController time = sun.AddComponent<DayTimeController>();
            Volume sky = Child("Sky").AddComponent<Volume>();
            sky.profile = ScriptableObject.CreateInstance<VolumeProfile>();
            sky.profile.Add<DayTime>();
            sky.profile.Add<global::FogOfWar>();
            // References that DayTimeController would get from a scene are filled in by field
            // name.
            PlayerLoop.SetField(time, "skyFogVolume", sky);
            PlayerLoop.SetField(time, "sceneLightTransform", sun.transform);
            PlayerLoop.SetField(time, "sceneReflectionProbe", Child("Probe1").AddComponent<HDAdditionalReflectionData>());
            PlayerLoop.SetField(time, "sceneReflectionProbe2", Child("Probe2").AddComponent<HDAdditionalReflectionData>());
            time.planarReflectionProbe = Child("Planar").AddComponent<PlanarReflectionProbe>();
            PlayerLoop.SetField(time, "cloudsObject", Child("Clouds"));
            // One loop builds both precipitation renderers; each gets a MeshRenderer in its mr
            // field and is stored under the field of the same name.
            foreach (string renderer in new[] { "rainRenderer", "snowRenderer" })
            {
                GameObject go = Child(renderer);
                ProceduralRainRenderer rain = go.AddComponent<ProceduralRainRenderer>();
                rain.mr = go.AddComponent<MeshRenderer>();
                PlayerLoop.SetField(time, renderer, rain);
            }
            // All six blend volumes start at weight 0, so any weight a test reads comes from the
            // controller's own blending.
            foreach (string volume in new[] { "fogVolume", "rainVolume", "snowVolume", "autumnVolume", "winterVolume", "dayVolume" })
            {
                Volume v = Child(volume).AddComponent<Volume>();
                v.weight = 0f;
                PlayerLoop.SetField(time, volume, v);
            }

            // The seasons get a volume whose profile carries a DayTime override, like the sky's.
            GameObject seasons = Child("Seasons");
            seasons.AddComponent<Volume>().profile = ScriptableObject.CreateInstance<VolumeProfile>();
            seasons.GetComponent<Volume>().profile.Add<DayTime>();
            seasons.AddComponent<SeasonsController>();

            WeatherController weather = Child("Weather").AddComponent<WeatherController>();
            // Duration bounds and check interval are set directly; the first test only needs the
            // weather to change more than twice over three game days.
            PlayerLoop.SetField(weather, "minDuration", 120);
            PlayerLoop.SetField(weather, "maxDuration", 240);
            PlayerLoop.SetField(weather, "checkInterval", 60);
            // WeatherType is a private nested type, so the five ids are built by reflection.
            // Array.CreateInstance makes an array of that type, and each element gets its name and
            // a lower-case copy as tsvName, e.g. Rain and rain.
            Type weatherType = typeof(WeatherController).GetNestedType("WeatherType", System.Reflection.BindingFlags.NonPublic);
            Array ids = Array.CreateInstance(weatherType, 5);
            string[] names = { "Sunny", "Cloudy", "Rain", "Fog", "Snow" };
            for (int i = 0; i < names.Length; i++)
            {
                object id = Activator.CreateInstance(weatherType);
                weatherType.GetField("name").SetValue(id, names[i]);
                weatherType.GetField("tsvName").SetValue(id, names[i].ToLowerInvariant());
                ids.SetValue(id, i);
            }
            PlayerLoop.SetField(weather, "weatherIDs", ids);
            return world;
        }

        public void Dispose()
        {
            PlayerLoop.Reset();
        }

        [Fact]
        public void The_clock_runs_hours_and_days_and_the_weather_changes_with_the_season_patterns()
        {
            // Reseeds with 7 after FreshGame's seed of 1, so this test's weather draws are fixed.
            UnityEngine.Random.InitState(7);
            _world.SetActive(true);
            // A July date gives summer; after the first frame the controller has taken it up and
            // the hour reads 9.
            DayTimeController.ForceDate(1916, 7, 1);
            PlayerLoop.Frame();
            Assert.Equal(9, DayTimeController.Hour);
            Assert.Equal(DayTimeController.TimeOfYear.Summer, DayTimeController.timeOfYear);

            // An hour of game time a real second: three days.
            DayTimeController.TimeFlow = 3600f;
            // 72 real seconds at 3600 game seconds each make 259,200 s, which is 72 game hours.
            // That is three days, so the hour comes back to 9.
            PlayerLoop.RunSeconds(72f, 0.25f);

            // Expects two day starts beyond the three days run, five in all.
            Assert.Equal(3, _days.Count - 2);
            Assert.Equal(9, DayTimeController.Hour);
            Assert.True(_weathers.Count > 2, string.Join(",", _weathers));
            Assert.Contains(_weathers, w => w != "Sunny");
            // The last weather event raised must agree with the controller's current weather.
            Assert.Equal(DayTimeController.Instance.CurrentWeather, _weathers[_weathers.Count - 1]);
        }

        [Fact]
        public void A_rainy_weather_blends_the_rain_volume_in_and_a_new_season_sets_the_day_length()
        {
            _world.SetActive(true);
            // 24 December gives winter.
            DayTimeController.ForceDate(1916, 12, 24);
            PlayerLoop.Frame();
            Assert.Equal(DayTimeController.TimeOfYear.Winter, DayTimeController.timeOfYear);

            // Asking for Rain by name sets the rain target to Medium. Two seconds of blending then
            // bring the rain volume's weight to about 0.667, checked to two decimals.
            WeatherController.Instance.ChangeWeather("Rain");
            PlayerLoop.RunSeconds(2f);
            Assert.Equal(DayTimeController.RainStates.Medium, DayTimeController.targetRainState);
            Assert.Equal(0.667f, PlayerLoop.GetField<Volume>(DayTimeController.Instance, "rainVolume").weight, 2);

            // At 23:59 with an hour per second, two seconds cross midnight into a new day. The
            // winter day length taken up then must be under 9.
            DayTimeController.ForceHour(23, 59);
            DayTimeController.TimeFlow = 3600f;
            PlayerLoop.RunSeconds(2f);
            Assert.True(DayTimeController.Instance.dayLength < 9f, "winter day " + DayTimeController.Instance.dayLength);
        }

        [Fact]
        public void Building_windows_light_up_at_nightfall_and_go_out_at_eleven_and_the_lamps_burn_all_night()
        {
            // The buildings' root stays inactive until every house has its renderer and light
            // component, as the world does.
            GameObject town = new GameObject("BuildingLights");
            town.SetActive(false);
            town.transform.SetParent(_world.transform);
            DayTimeBuildingLights[] windows = new DayTimeBuildingLights[3];
            for (int i = 0; i < windows.Length; i++)
            {
                GameObject house = new GameObject("House" + i);
                house.transform.SetParent(town.transform);
                house.AddComponent<MeshRenderer>();
                windows[i] = house.AddComponent<DayTimeBuildingLights>();
                // Each house is given material id 0 to update.
                PlayerLoop.SetField(windows[i], "_materialIDsToUpdate", new[] { 0 });
            }
            town.AddComponent<DayTimeBuildingsLightsController>();
            GameObject lampGo = new GameObject("Lamp");
            lampGo.transform.SetParent(_world.transform);
            // The Light's intensity of 50 is what the lamp's HDRP data must read by night; by day
            // it reads 0.
            lampGo.AddComponent<Light>().intensity = 50f;
            HDAdditionalLightData lamp = lampGo.AddComponent<HDAdditionalLightData>();
            lampGo.AddComponent<DayTimeLight>();
            town.SetActive(true);
            _world.SetActive(true);
            DayTimeController.ForceDate(1916, 7, 1);
            // Noon in July is daytime: after five seconds the windows are off and the lamp reads
            // 0.
            DayTimeController.ForceHour(12, 0);
            PlayerLoop.RunSeconds(5f, 0.05f);
            Assert.All(windows, w => Assert.False(w.IsOn));
            Assert.Equal(0f, lamp.intensity);

            // Ten game minutes a real second: dusk falls near eight in July, the windows light one by one.
            DayTimeController.TimeFlow = 600f;
            // 54 s × 600 = 32,400 s, nine game hours after noon. That ends at 21:00, with night
            // come and every window lit.
            PlayerLoop.RunSeconds(54f, 0.05f);
            Assert.Equal(21, DayTimeController.Hour);
            Assert.False(DayTimeController.IsDay);
            Assert.All(windows, w => Assert.True(w.IsOn));
            Assert.Equal(50f, lamp.intensity);

            // At eleven the windows go dark; the lamps burn on until dawn and are out by day.
            PlayerLoop.RunSeconds(15f, 0.05f);
            Assert.All(windows, w => Assert.False(w.IsOn));
            Assert.Equal(50f, lamp.intensity);
            // 75 s × 600 = 12.5 game hours more, to noon the next day, when the lamp is back at 0.
            PlayerLoop.RunSeconds(75f, 0.05f);
            Assert.Equal(12, DayTimeController.Hour);
            Assert.All(windows, w => Assert.False(w.IsOn));
            Assert.Equal(0f, lamp.intensity);
        }
    }
}
