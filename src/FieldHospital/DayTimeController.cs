/*
 * Runs the game clock and drives lighting, sky, weather and season visuals from it. Update
 * advances the minutes by TimeFlow, carries hours and days, raises minute and day events, then
 * turns and recolours the scene light from sun or moon curves and pushes cloud and sun-cookie
 * values to global shaders. LateUpdate blends the fog, rain, snow and season volumes toward
 * targets set by static setters, drives particles, renderers and FMOD parameters, and redraws the
 * rain occluder texture when occluders are dirty. Reflection refreshes are throttled and
 * cross-faded between two probes.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using FMODUnity;
using Base;

namespace FieldHospital
{
    public class DayTimeController : MonoSingleton<DayTimeController>
    {
        public const float ConstantTimeScale = 0.016666f;
        private const float ConstantMinimumUpdateTimeFrame = 0.001f;
        /// <summary>
        /// Real seconds (Time.realtimeSinceStartup) that must pass between two reflection probe
        /// re-renders; requests made sooner are deferred.
        /// </summary>
        private const float ConstantMinimumReflectionUpdateTime = 10.0f;
        /// <summary>
        /// Length of the probe cross-fade: the fade timer grows by unscaled delta time times this
        /// value and stops at this value.
        /// </summary>
        private const float ConstantReflectionSwitchTime = 1.0f;

        /// <summary>
        /// Used by UpdateSun and GetIsDay: daytime is centred on noon, so 12 gives day from 6 to 18
        /// and night for the other 12 hours.
        /// </summary>
        [SerializeField, Header("Debug, in hours")] public float dayLength = 12;
        /// <summary>
        /// Last light lerp that was applied. -1 lies outside the 0..1 lerp range, so setting it
        /// forces the next UpdateSun to re-apply the light.
        /// </summary>
        private static float previousLerp = -1;

        #region Components
        [Header("Components")]
        [SerializeField] private Light sceneLight;
        [SerializeField] private Transform sceneLightTransform;
        [SerializeField] private HDAdditionalReflectionData sceneReflectionProbe;
        [SerializeField] private HDAdditionalReflectionData sceneReflectionProbe2;
        public PlanarReflectionProbe planarReflectionProbe;
        [SerializeField] private Volume skyFogVolume;
        [SerializeField] private Volume fogVolume;
        [SerializeField] private string fogFmodParameter;
        [SerializeField] private AnimationCurve fogFmodValue;
        [SerializeField] private ProceduralRainRenderer rainRenderer;
        [SerializeField] private ParticleSystem rain;
        [SerializeField] private Volume rainVolume;
        [SerializeField] private string rainFmodParameter;
        [SerializeField] private AnimationCurve rainFmodValue;
        [SerializeField] private ParticleSystem snow;
        [SerializeField] private ProceduralRainRenderer snowRenderer;
        [SerializeField] private Volume snowVolume;
        [SerializeField] private string snowFmodParameter;
        [SerializeField] private AnimationCurve snowFmodValue;
        [SerializeField] private float baseCloudIntensity;
        [SerializeField] private GameObject cloudsObject;
        [SerializeField] private Volume autumnVolume;
        [SerializeField] private Volume winterVolume;
        [SerializeField] private Volume dayVolume;
        public AnimationCurve dayVolumeStrength;
        #endregion

        #region Shader Variables
        private static readonly int SHADER_GlobalEnvironmentTime    = Shader.PropertyToID("_GlobalEnvironmentTime");
        private static readonly int SHADER_GlobalClouds             = Shader.PropertyToID("_GlobalClouds");
        private static readonly int SHADER_GlobalCloudsOpacity      = Shader.PropertyToID("_GlobalCloudsOpacity");

        private static readonly int SHADER_SunPosition          = Shader.PropertyToID("_SunPosition");
        private static readonly int SHADER_SunDirection         = Shader.PropertyToID("_SunDirection");
        private static readonly int SHADER_SunCookieBL          = Shader.PropertyToID("_SunCookieBL");
        private static readonly int SHADER_SunCookieBR          = Shader.PropertyToID("_SunCookieBR");
        private static readonly int SHADER_SunCookieTL          = Shader.PropertyToID("_SunCookieTL");
        private static readonly int SHADER_SunCookieTR          = Shader.PropertyToID("_SunCookieTR");
        private static readonly int SHADER_NearGroundFogStrength= Shader.PropertyToID("_NearGroundFogStrength");
        #endregion

        #region Variables

        /// <summary>
        /// Last values pushed out by the Update*Intensity and UpdateTimeOfYearShaders methods. Each
        /// method compares against these and returns early when nothing changed.
        /// </summary>
        private static float _fogIntensity = 0;
        private static float _rainIntensity = 0;
        private static float _snowIntensity = 0;
        private static float _autumnIntensity = 0;
        private static float _winterIntensity = 0;

        private Gradient sunColor           => DayTime.SunColor;
        private AnimationCurve sunTemperature   => DayTime.SunTemperature;
        private AnimationCurve sunIntensity     => DayTime.SunIntensity;

        private Gradient moonColor          => DayTime.MoonColor;
        private AnimationCurve moonIntensity    => DayTime.MoonIntensity;

        private AnimationCurve nearGroundFog    => DayTime.NearGroundFog;

        private Vector4 sunDaytimeAngles        => DayTime.SunDaytimeAngles;
        private Vector4 moonNightimeAngles      => DayTime.MoonNighttimeAngles;

        /// <summary>
        /// Built in UpdateSunAngles from the z and w of the DayTime angle vectors. The x..y range
        /// is then lerped around the up axis on top of them.
        /// </summary>
        private Quaternion sunLocalAngle;
        private Quaternion moonLocalAngle;

        /// <summary>
        /// Fractional hour, e.g. 14:30 gives 14.5. Without an instance it falls back to noon.
        /// </summary>
        public static float Time_0_24 => Instance == null ? 12 : Instance.hour + Instance.minutes / 60;
        /// <summary>
        /// Time of day as a fraction of 24 hours, e.g. 18:00 gives 0.75.
        /// </summary>
        public static float Time_0_1 => Instance == null ? 0.5f : (Instance.hour / 24f) + (Instance.minutes / 1440f);

        public static int Hour => Instance == null ? 12 : Instance.hour;
        public static int Minutes => Instance == null ? 0 : (int)Instance.minutes;

        public static float TimeFlow
        {
            get => Instance == null ? 60 : Instance.timeFlow;
            set => Instance.timeFlow = value;
        }

        public static float TimeFlowDeltaTime
        {
            // Game minutes to add this frame. TimeFlow is game minutes per real minute, so the
            // default of 60 advances one game minute per real second.
            get => TimeFlow * Time.deltaTime / 60;
        }

        public static int DateInDays => Base.RealTimeUtility.GetDateInDays(Instance.date);
        public static int FullDate => Base.RealTimeUtility.CreateDate(Year, Month, Day, Hour, Minutes);
        public static int DaySinceStart => Instance == null ? 0 : Instance.daySinceStart;

        [SerializeField, Header("Debug time controlls")] public bool forceTime;
        [Range(0, 24)] public float forcedTimeRange;
        public bool forceTimeFlow;
        [Range(0, 500)] public float forcedTimeFlowSpeed = 1;

        public static int Day => Instance == null ? 5 : Base.RealTimeUtility.GetDay(Instance.date);
        public static int Month => Instance == null ? 6 : Base.RealTimeUtility.GetMonth(Instance.date);
        public static int Year => Instance == null ? 1914 : Base.RealTimeUtility.GetYear(Instance.date, true);
        public float CloudIntensity { get; private set; }

        public static bool IsDay { get; private set; }

        /// <summary>
        /// Packed date from Base.RealTimeUtility. IncreaseHour adds RealTimeUtility.DayToMinutes to
        /// it at each midnight, and the Day/Month/Year getters unpack it.
        /// </summary>
        private int daySinceStart;
        private int date;
        private int hour;
        /// <summary>
        /// Kept as a float so that sub-minute steps add up across frames. The whole part is the
        /// minute shown and reported in events.
        /// </summary>
        private float minutes;
        /// <summary>
        /// Time_0_24 seen at the last UpdateSun, used to find how far the clouds scroll each frame.
        /// </summary>
        private float previousTime;
        private float timeFlow;
        /// <summary>
        /// Cloud offsets and settings sent to _GlobalClouds: x and y add up over time, z and w are
        /// copied from DayTime.Clouds each frame.
        /// </summary>
        private static Vector4 clouds;
        /// <summary>
        /// Stays false until the first day/night change, so that change plays no sound.
        /// </summary>
        private bool everSetTimeOfDay;
        [SerializeField]
        [Header("Weather")]
        float fogBlendSpeed = 1, rainBlendSpeed = 1, snowBlendSpeed = 1;

        /// <summary>
        /// Targets only. UpdateVolumes moves the real volume weights toward GetWeightByState of
        /// these a bit each LateUpdate.
        /// </summary>
        public static RainStates targetFogState { get; private set; }
        public static RainStates targetRainState { get; private set; }
        public static RainStates targetSnowState { get; private set; }

        public enum RainStates { None, Light, Medium, Heavy }
        public string CurrentWeather { get; private set; }
        /// <summary>
        /// Looks up a named weather preset and copies its fog, rain and snow strengths into the
        /// target states. CurrentWeather is stored even when the name is not found, but the targets
        /// and the OnWeatherChanged event change only for a known preset.
        /// </summary>
        public static void ChangeWeather(string name )
        {
            if (MonoSingleton<DayTimeController>.Instance == null)
                return;

            MonoSingleton<DayTimeController>.Instance.CurrentWeather = name;

            var weatherType = WeatherData.GetWeather(name);

            if (weatherType != null)
            {
                SetFog(weatherType.FogStrength);
                SetRain(weatherType.RainStrength);
                SetSnow(weatherType.SnowStrength);

                Events.Gameplay.Map.OnWeatherChanged.Invoke(name);
            }
        }

        public enum TimeOfYear { Spring, Summer, Autumn, Winter }
        /// <summary>
        /// Season target. UpdateVolumes blends the autumn and winter volumes toward it, while
        /// ForceTimeOfYear snaps them at once.
        /// </summary>
        public static TimeOfYear timeOfYear { get; private set; }
        [SerializeField]
        [Header("TimeOfYear")]
        float timeOfYearBlendSpeed = 1;

        /// <summary>
        /// Steps each weather and season volume toward its target at its own blend speed. If any
        /// weight moved this frame, the reflection probes are asked to re-render so reflections
        /// match the new look.
        /// </summary>
        void UpdateVolumes(float deltaTime)
        {
            var changed = false;
            changed |= BlendVolumeToTarget(fogVolume, GetWeightByState(targetFogState), deltaTime * fogBlendSpeed);
            changed |= BlendVolumeToTarget(rainVolume, GetWeightByState(targetRainState), deltaTime * rainBlendSpeed);
            changed |= BlendVolumeToTarget(snowVolume, GetWeightByState(targetSnowState), deltaTime * snowBlendSpeed);
            // Autumn stays fully on in winter as well, so winter is layered on top of the autumn
            // look and not used in place of it.
            changed |= BlendVolumeToTarget(autumnVolume, (timeOfYear == TimeOfYear.Winter || timeOfYear == TimeOfYear.Autumn) ? 1 : 0, deltaTime * timeOfYearBlendSpeed);
            changed |= BlendVolumeToTarget(winterVolume, timeOfYear == TimeOfYear.Winter ? 1 : 0, deltaTime * timeOfYearBlendSpeed);
            if (changed)
            {
                UpdateReflectionProbe();
            }
        }

        /// <summary>
        /// Moves the weight by at most deltaTime toward the target, clamped so it never overshoots.
        /// For example, weight 0.3, target 0.667 and step 0.5 gives 0.8, clamped to 0.667. It
        /// returns true whenever the weight was not already at the target, including on the frame
        /// it lands there.
        /// </summary>
        static bool BlendVolumeToTarget(Volume volume, float target, float deltaTime)
        {
            var weightBefore = volume.weight;

            if (!Mathf.Approximately(weightBefore, target))
            {
                if (target > weightBefore)
                {
                    volume.weight = Mathf.Clamp(weightBefore + deltaTime, 0, target);
                }
                else
                {
                    volume.weight = Mathf.Clamp(weightBefore - deltaTime, target, 1);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps the four states to even volume weights (0, about one third, about two thirds, 1).
        /// The same weight feeds the fog FMOD curve in EvaluateParticleSystems.
        /// </summary>
        static float GetWeightByState(RainStates state)
        {
            switch (state)
            {
                case RainStates.Heavy: return 1;
                case RainStates.Medium: return 0.667f;
                case RainStates.Light: return 0.333f;
                default: return 0;
            }
        }

        #endregion

        /// <summary>
        /// Sets the clock to just before the requested minute, so the next Update crosses into it
        /// and raises the minute event. A minute of 0 is written as the previous hour at 59.9999,
        /// so ForceHour(10, 0) leaves hour 9 and minutes 59.9999, and the first frame rolls over to
        /// 10:00.
        /// </summary>
        public static void ForceHour(int hour, int minute)
        {
            if (minute == 0)
            {
                hour--;
                minute = 60;
            }
            Instance.hour = Mathf.Clamp(hour, 0, 23);
            Instance.minutes = Mathf.Clamp(minute, 0, 60) - 0.0001f;
            Instance.OnTimeChanged();

            Events.UI.Timeline.OnStartTimeline.Invoke();
        }

        /// <summary>
        /// Only the date part changes, at midnight of that day. The hour and minutes stay as they
        /// are. The season controller is resynced and a new-day event fires.
        /// </summary>
        public static void ForceDate(int year, int month, int day)
        {
            Instance.date = Base.RealTimeUtility.CreateDate(year, month, day, 0, 0);
            MonoSingleton<SeasonsController>.Instance.ForceSeason();
            Events.Gameplay.Time.OnDayStart.Invoke(DateInDays);
        }

        public static void ForceDaysSinceStart(int daysSinceStart)
        {
            Instance.daySinceStart = daysSinceStart;
        }


        /// <summary>
        /// Sets the season and snaps the autumn and winter volume weights to their final values
        /// right away, skipping the blend UpdateVolumes would do. Winter sets both weights to 1,
        /// matching the targets UpdateVolumes uses. The reflection probes are then refreshed for
        /// the new look.
        /// </summary>
        public static void ForceTimeOfYear( TimeOfYear target )
        {
            ChangeTimeOfYear(target);
            Instance.autumnVolume.weight = 0;
            Instance.winterVolume.weight = 0;
            switch (target)
            {
                case TimeOfYear.Spring:
                case TimeOfYear.Summer:
                    break;
                case TimeOfYear.Autumn:
                    Instance.autumnVolume.weight = 1;
                    break;
                case TimeOfYear.Winter:
                    Instance.winterVolume.weight = 1;
                    Instance.autumnVolume.weight = 1;
                    break;

            }
            Instance.UpdateReflectionProbe();
        }

        /// <summary>
        /// Changes only the target season and raises the event. The visible change comes from
        /// UpdateVolumes blending over the following frames.
        /// </summary>
        public static void ChangeTimeOfYear(TimeOfYear target)
        {
            timeOfYear = target;
            Events.Gameplay.Map.OnSeasonChanged.Invoke(target);
        }

        /// <summary>
        /// Restores date, hour and minute from a single packed value, then resyncs the season and
        /// raises the minute, day and timeline events. Minutes are offset by 0.0001 so the stored
        /// minute starts just below the value read.
        /// </summary>
        public static void ForceTotalDate(int rawDate)
        {
            Instance.date = rawDate;
            Instance.hour = Base.RealTimeUtility.GetHour(rawDate);
            Instance.minutes = Base.RealTimeUtility.GetMinute(rawDate) - 0.0001f;
            MonoSingleton<SeasonsController>.Instance.ForceSeason();
            Instance.OnTimeChanged();
            Events.Gameplay.Time.OnDayStart.Invoke(DateInDays);
            Events.UI.Timeline.OnStartTimeline.Invoke();
        }

        public static void ToggleClouds(bool state)
        {
            Shader.SetGlobalFloat(SHADER_GlobalCloudsOpacity, state ? 1 : 0);
        }

        /// <summary>
        /// Maps 0..1 to the DayTime cloud parameters: 0 gives minimum 0.5 and strength 0, 0.5 gives
        /// 0 and 5, and 1 gives -0.5 and 10. Mathf.Lerp clamps values outside 0..1.
        /// </summary>
        public static void SetCloudsIntensity(float intensity)
        {
            Instance.CloudIntensity = intensity;
            Instance.dayTime.cloudsMinimum.value = Mathf.Lerp(0.5f, -0.5f, intensity);
            Instance.dayTime.cloudsStrength.value = Mathf.Lerp(0, 10, intensity);
        }

        /// <summary>
        /// Stored rotated a quarter turn, (x, y) becomes (y, -x). GetCurrentCloudsMovement applies
        /// the inverse, so (1, 0) is stored as (0, -1) and read back as (1, 0).
        /// </summary>
        public static void SetCloudsMovement(Vector2 movement)
        {
            Instance.dayTime.cloudsSpeed.value = new Vector2(movement.y, -movement.x);
        }

        public static Vector2 GetCurrentCloudsMovement()
        {
            var v = Instance.dayTime.cloudsSpeed.value;
            return new Vector2(-v.y, v.x);
        }

        public static void SetFog(RainStates fogState)
        {
            targetFogState = fogState;
        }

        public static void SetRain(RainStates rainState)
        {
            targetRainState = rainState;
        }

        public static void SetSnow(RainStates snowState)
        {
            targetSnowState = snowState;
        }

        private DayTime dayTime;
        private float sunBaseIntensity;

        private global::FogOfWar fogOfWar;

        /// <summary>
        /// Order matters here. The light fallback must be resolved before its intensity is captured
        /// as sunBaseIntensity, which UpdateSun later scales. The clock starts at 9:00 with
        /// TimeFlow 60. DayTime and FogOfWar are only found if skyFogVolume is assigned and its
        /// profile has them.
        /// </summary>
        public override void Awake()
        {
            base.Awake();
            if (sceneLight == null)
            {
                sceneLight = GetComponent<Light>();
            }
            if (skyFogVolume)
            {
                skyFogVolume.profile.TryGet<DayTime>(out dayTime);
                skyFogVolume.profile.TryGet<global::FogOfWar>(out fogOfWar);
            }
            hour = 9;
            minutes = 0;
            TimeFlow = 60;
            sunBaseIntensity = sceneLight.intensity;

            InitParticleSystems();
            ToggleClouds(true);
            SetCloudsIntensity(baseCloudIntensity);

            UpdateReflectionProbe();

            Base.Events.Generic.Camera.OnCameraCustomStateChange += OnCameraCustomStateChange;
        }

        /// <summary>
        /// An empty or null camera state turns fog of war on. Any named custom state turns it off.
        /// </summary>
        public void OnCameraCustomStateChange(string state)
        {
            if (string.IsNullOrEmpty(state))
            {
                fogOfWar.active = true;
                return;
            }
            fogOfWar.active = false;
        }

        /// <summary>
        /// Startup runs in a set order: snow textures, sun angles, the "Sunny" preset, the first
        /// day-start and minute events, and then shadow settings, which are also re-applied
        /// whenever the ShadowQuality option changes. daySinceStart begins at 1.
        /// </summary>
        void Start()
        {
            cloudsObject.SetActive(true);
            planarReflectionProbe.gameObject.SetActive(false);
            daySinceStart = 1;
            InitTimeOfYear();
            UpdateSunAngles();
            ChangeWeather("Sunny");
            Events.Gameplay.Time.OnDayStart.Invoke(DateInDays);

            OnTimeChanged();

            Base.Events.Generic.OnOptionsChanged.Subscribe("ShadowQuality", OnShadowSettingsShanged);
            RefreshShadowSettings();
        }

        /// <summary>
        /// Resets the autumn and winter shader blends to 0 and runs one immediate update of every
        /// foliage virtual texture.
        /// </summary>
        void OnDisable()
        {
            UpdateTimeOfYearShaders(0, 0);
            ClearVirtualTextures();
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            Base.Events.Generic.OnOptionsChanged.Unsubscribe("ShadowQuality", OnShadowSettingsShanged);
        }

        void UpdateSunAngles()
        {
            sunLocalAngle = Quaternion.Euler(sunDaytimeAngles.z, -sunDaytimeAngles.w, 0);
            moonLocalAngle = Quaternion.Euler(moonNightimeAngles.z, -moonNightimeAngles.w, 0);
        }

        /// <summary>
        /// The whole minute before the advance is kept so that OnTimeChanged fires only when the
        /// displayed minute changes. It also fires across an hour rollover, e.g. 59.9 moves to
        /// 60.1, is carried to 0.1, and the whole minute changes from 59 to 0.
        /// </summary>
        void Update()
        {
            int target = (int)minutes;
            minutes += TimeFlowDeltaTime;
            if (minutes >= 60)
            {
                // Only one hour is carried per frame. If a frame adds 60 or more minutes, the rest
                // stays in minutes and is carried on the following frames.
                IncreaseHour();
            }

            FMODUnity.RuntimeManager.StudioSystem.setParameterByName("DayNightCycle", Time_0_24);

            if (target != (int)minutes)
            {
                OnTimeChanged();
            }

            UpdateSun();

            UpdateFoliageVirtualTexturesIfNeeded();
        }

        /// <summary>
        /// Runs after Update so that the weather and season blending, particles and occluder
        /// texture use this frame's clock and camera.
        /// </summary>
        private void LateUpdate()
        {
            UpdateVolumes(Time.deltaTime);
            EvaluateParticleSystems();
            UpdateRainOccluders();
        }

        /// <summary>
        /// Called when minutes reach 60. Passing 23 wraps the hour to 0, counts a new day, advances
        /// the packed date by one day and raises the day-start event.
        /// </summary>
        void IncreaseHour()
        {
            minutes -= 60;
            hour++;
            if (hour > 23)
            {
                hour -= 24;
                daySinceStart++;
                date += Base.RealTimeUtility.DayToMinutes;
                Events.Gameplay.Time.OnDayStart.Invoke(DateInDays);
            }
        }

        void OnShadowSettingsShanged(string settingsKey)
        {
            RefreshShadowSettings();
        }
        void RefreshShadowSettings()
        {
            var quality = Base.GameOptions.GetIntOption("ShadowQuality");
            sceneLight.GetComponent<HDAdditionalLightData>().SetShadowResolutionLevel(quality);
        }

        /// <summary>
        /// Works out whether it is day, handles the day/night switch, scrolls the clouds, and then
        /// re-applies the light only when the lerp moved enough or an update was requested.
        /// </summary>
        void UpdateSun()
        {
            float lerpStart = GetDayStartHour();
            float lerpEnd = GetDayEndHour();
            float time = Time_0_24;
            bool target = GetIsDay();
            // On a switch, previousLerp is reset so the light is re-applied at once with the other
            // gradient and curve.
            if (IsDay != target)
            {
                if (everSetTimeOfDay)
                {
                    SceneAudioManager.Play2DSound(target ? "FB_Time_DayStart" : "FB_Time_NightStart");
                }
                else
                {
                    everSetTimeOfDay = true;
                }
                IsDay = target;
                previousLerp = -1;

                Events.Gameplay.Time.OnTimeOfDayChange.Invoke();
            }

            {
                // Clouds scroll by in-game hours passed. The clamp to 0..0.1 stops a backward jump
                // at midnight (e.g. 23.99 to 0.01) or a large forced time jump from moving the
                // clouds.
                var delta = Mathf.Clamp(time - previousTime, 0, 0.1f);
                previousTime = time;
                clouds.x += DayTime.Clouds.x * delta;
                clouds.y += DayTime.Clouds.y * delta;
                clouds.z = DayTime.Clouds.z;
                clouds.w = DayTime.Clouds.w;

                Shader.SetGlobalFloat(SHADER_GlobalEnvironmentTime, time / TimeFlow);
                Shader.SetGlobalVector(SHADER_GlobalClouds, clouds);
            }

            Gradient color = target ? sunColor : moonColor;
            AnimationCurve intensity = target ? sunIntensity : moonIntensity;
            float lerp = 0;

            // With dayLength 12, 9:00 gives (9 - 6) / 12 = 0.25. At night the hours before dawn
            // are moved past 24 so the lerp keeps rising through midnight: 20:00 gives (20 - 18) /
            // 12 ≈ 0.17 and 3:00 becomes 27, giving (27 - 18) / 12 = 0.75.
            if (target)
            {
                lerp = (time - lerpStart) / dayLength;
            }
            else
            {
                if (time < lerpStart)
                {
                    time += 24;
                }
                lerp = (time - lerpEnd) / (24 - dayLength);
            }

            // 0.001 of the lerp is about 0.72 game minutes with a 12-hour day, so small frame
            // steps are skipped. DayTime.NeedUpdate and a deferred reflection request also force
            // the refresh.
            if (Mathf.Abs(lerp - previousLerp) >= ConstantMinimumUpdateTimeFrame || DayTime.NeedUpdate || NeedUpdateReflectionProbe())
            {
                UpdateSunAngles();

                if (target)
                {
                    sceneLightTransform.rotation = sunLocalAngle * Quaternion.Euler(Vector3.up * Mathf.Lerp(sunDaytimeAngles.x, sunDaytimeAngles.y, lerp));
                }
                else
                {
                    sceneLightTransform.rotation = moonLocalAngle * Quaternion.Euler(Vector3.up * Mathf.Lerp(moonNightimeAngles.x, moonNightimeAngles.y, lerp));
                }

                sceneLight.color = color.Evaluate(lerp);
                sceneLight.colorTemperature = sunTemperature.Evaluate(lerp);
                // Curve values are relative to the light's own intensity: 0 keeps it, 1 doubles
                // it, and -1 turns it off.
                sceneLight.intensity = (1 + intensity.Evaluate(lerp)) * sunBaseIntensity;

                Shader.SetGlobalFloat(SHADER_NearGroundFogStrength, nearGroundFog.Evaluate(Time_0_24));

                dayVolume.weight = dayVolumeStrength.Evaluate(Time_0_24);

                UpdateSunRect();
                UpdateReflectionProbe();

                DayTime.NeedUpdate = false;
                previousLerp = lerp;
            }
        }

        Vector3 pointTL;
        Vector3 pointTR;
        Vector3 pointBL;
        Vector3 pointBR;

        Ray ray;

        const float CloudsRaycastBeginDistance = 5000;

        /// <summary>
        /// Projects the sun cookie square onto the clouds plane. Four rays start far behind the
        /// light, offset by half cookieSize along its right and up axes (±400 for 800), and are
        /// cast along its forward axis. The hit points become the cookie corners in shaders. A ray
        /// that misses leaves that corner at its last value.
        /// </summary>
        void UpdateSunRect()
        {
            Vector3 position = sceneLightTransform.position;
            Quaternion rotation = sceneLightTransform.rotation;

            var forward = rotation * Vector3.forward;
            var right = rotation * Vector3.right;
            var up = rotation * Vector3.up;

            var size = cookieSize * 0.5f;

            float dist = 0;

            ray.direction = forward;

            ray.origin = position - forward * CloudsRaycastBeginDistance - right * size.x + up * size.y;
            if( global::FogOfWar.cloudsPlane.Raycast(ray, out dist) )
            {
                pointTL = ray.GetPoint(dist);
            }
            ray.origin = position - forward * CloudsRaycastBeginDistance + right * size.x + up * size.y;
            if( global::FogOfWar.cloudsPlane.Raycast(ray, out dist) )
            {
                pointTR = ray.GetPoint(dist);
            }
            ray.origin = position - forward * CloudsRaycastBeginDistance - right * size.x - up * size.y;
            if( global::FogOfWar.cloudsPlane.Raycast(ray, out dist) )
            {
                pointBL = ray.GetPoint(dist);
            }
            ray.origin = position - forward * CloudsRaycastBeginDistance + right * size.x - up * size.y;
            if( global::FogOfWar.cloudsPlane.Raycast(ray, out dist) )
            {
                pointBR = ray.GetPoint(dist);
            }

            Shader.SetGlobalVector(SHADER_SunCookieBL, pointBL);
            Shader.SetGlobalVector(SHADER_SunCookieBR, pointBR);
            Shader.SetGlobalVector(SHADER_SunCookieTL, pointTL);
            Shader.SetGlobalVector(SHADER_SunCookieTR, pointTR);
            Shader.SetGlobalVector(SHADER_SunPosition, position);
            Shader.SetGlobalVector(SHADER_SunDirection, forward);
        }

        #region ReflectionProbe

        float reflectionProbeUpdateTime;
        bool skipReflectionUpdate;

        /// <summary>
        /// True when a refresh was turned down during the cooldown and the cooldown has now passed.
        /// UpdateSun then re-runs its update, which calls UpdateReflectionProbe again.
        /// </summary>
        bool NeedUpdateReflectionProbe()
        {
            return skipReflectionUpdate && Time.realtimeSinceStartup >= reflectionProbeUpdateTime;
        }

        /// <summary>
        /// Allows at most one probe re-render per cooldown. Each accepted call flips which probe
        /// receives the new render and restarts the cross-fade, stopping any fade in progress.
        /// Calls during the cooldown only set the deferred flag.
        /// </summary>
        void UpdateReflectionProbe()
        {
            if (Time.realtimeSinceStartup >= reflectionProbeUpdateTime)
            {
                reflectionProbeUpdateTime = Time.realtimeSinceStartup + ConstantMinimumReflectionUpdateTime;
                skipReflectionUpdate = false;
                probeSwitch = !probeSwitch;

                if (probeSwitchCoroutine != null)
                {
                    StopCoroutine(probeSwitchCoroutine);
                }
                probeSwitchCoroutine = StartCoroutine(ReflectionProbeUpdate());
            }
            else
            {
                skipReflectionUpdate = true;
            }
        }

        bool probeSwitch;

        private float probeSwitchTimer;
        private Coroutine probeSwitchCoroutine;
        /// <summary>
        /// When probeSwitch is true the fade goes from the second probe to the first, otherwise the
        /// other way round. The probes take turns holding the current reflection.
        /// </summary>
        IEnumerator ReflectionProbeUpdate()
        {
            probeSwitchTimer = 0;
            if (probeSwitch)
            {
                yield return ReflectionProbeUpdateProbes(sceneReflectionProbe2, sceneReflectionProbe);
            }
            else
            {
                yield return ReflectionProbeUpdateProbes(sceneReflectionProbe, sceneReflectionProbe2);
            }
            probeSwitchCoroutine = null;
        }

        /// <summary>
        /// The incoming probe is turned on at weight 0 and asked to render. Waiting two frame ends
        /// gives the render time to finish before it becomes visible. The weights then cross-fade
        /// with SmoothStep, and the outgoing probe ends at 0 and is turned off.
        /// </summary>
        IEnumerator ReflectionProbeUpdateProbes(HDAdditionalReflectionData from, HDAdditionalReflectionData to)
        {
            to.gameObject.SetActive(true);
            to.weight = 0;
            to.RequestRenderNextUpdate();
            yield return new WaitForEndOfFrame();
            yield return new WaitForEndOfFrame();

            while (probeSwitchTimer < ConstantReflectionSwitchTime)
            {
                probeSwitchTimer += Time.unscaledDeltaTime * ConstantReflectionSwitchTime;

                to.weight = Mathf.SmoothStep(0, 1, probeSwitchTimer);
                from.weight = 1 - to.weight;
                yield return null;
            }
            to.weight = 1;
            from.weight = 0;
            from.gameObject.SetActive(false);
        }
        #endregion

        #region TimeFunctions
        void OnTimeChanged()
        {
            Events.Gameplay.Time.OnMinutePass.Invoke(MonoSingleton<DayTimeController>.Instance.hour, (int)MonoSingleton<DayTimeController>.Instance.minutes);
        }

        /// <summary>
        /// Both ends are inclusive, so with a 12-hour day both 6:00 and 18:00 count as day.
        /// </summary>
        bool GetIsDay()
        {
            float lerpStart = GetDayStartHour();
            float lerpEnd = GetDayEndHour();
            float time = Time_0_24;
            return time >= lerpStart && time <= lerpEnd;
        }

        float GetDayStartHour()
        {
            return 12 - dayLength / 2;
        }

        float GetDayEndHour()
        {
            return 12 + dayLength / 2;
        }
        #endregion

        #region ParticleSystems

        private static float rainDefaultEmission;
        private static float snowDefaultEmission;
        private static GameObject rainGameObject;
        private static Transform rainTransform;
        private static GameObject snowGameObject;
        private static Transform snowTransform;

        public static Action OnTimeOfYearChanged;

        static readonly int SHADER_AutumnBlend = Shader.PropertyToID("_AutumnBlend");
        static readonly int SHADER_WinterBlend = Shader.PropertyToID("_WinterBlend");

        public Vector2 cookieSize = new Vector2(800, 800);

        /// <summary>
        /// Captures each particle system's inspector emission rate as the full-intensity rate and
        /// starts it inactive. UpdateRain/SnowIntensity then scale that rate and turn the object
        /// on.
        /// </summary>
        public void InitParticleSystems()
        {
            if (rain != null)
            {
                rainDefaultEmission = rain.emission.rateOverTime.constant;
                rainGameObject = rain.gameObject;
                rainTransform = rainGameObject.transform;
                rainGameObject.SetActive(false);
            }

            _rainIntensity = 0;

            if (snow != null)
            {
                snowDefaultEmission = snow.emission.rateOverTime.constant;
                snowGameObject = snow.gameObject;
                snowTransform = snowGameObject.transform;
                snowGameObject.SetActive(false);
            }

            _snowIntensity = 0;
        }

        /// <summary>
        /// Fog intensity comes straight from the target state, while rain, snow and the season
        /// blends are read from DayTime's static values. Active rain and snow emitters follow the
        /// RTS camera each frame.
        /// </summary>
        public void EvaluateParticleSystems()
        {
            UpdateFogIntensity(GetWeightByState(targetFogState));
            UpdateRainIntensity(DayTime.Rain);
            UpdateSnowIntensity(DayTime.Snow);
            UpdateTimeOfYearShaders(DayTime.Autumn, DayTime.Winter);

            if (_rainIntensity > 0)
            {
                if (rainTransform != null)
                {
                    rainTransform.position = RTSCamera.Position;
                    rainTransform.rotation = RTSCamera.Rotation;
                }
            }

            if (_snowIntensity > 0)
            {
                if (snowTransform != null)
                {
                    snowTransform.position = RTSCamera.Position;
                    snowTransform.rotation = RTSCamera.Rotation;
                }
            }
        }

        private void UpdateFogIntensity(float intensity)
        {
            if (intensity == _fogIntensity)
            {
                return;
            }

            if (!string.IsNullOrEmpty(fogFmodParameter))
            {
                RuntimeManager.StudioSystem.setParameterByName(fogFmodParameter, fogFmodValue.Evaluate(intensity));
            }

            _fogIntensity = intensity;
        }

        /// <summary>
        /// Skips all work when the intensity has not changed. Otherwise it scales emission, updates
        /// the renderer and the FMOD parameter, and stores the value.
        /// </summary>
        void UpdateRainIntensity(float intensity)
        {
            if (intensity == _rainIntensity)
            {
                return;
            }

            if (rain != null)
            {
                var em = rain.emission;
                var rate = em.rateOverTime;
                rate.constant = rainDefaultEmission * intensity;
                em.rateOverTime = rate;

                // The object is turned on when rain starts from zero, or when it should be raining
                // but the object is inactive, as it is after InitParticleSystems.
                if (intensity > 0 && _rainIntensity <= 0 ||
                    _rainIntensity > 0 && !rainGameObject.activeSelf)
                {
                    rainGameObject.SetActive(true);
                }
            }

            rainRenderer.SetIntensity(intensity);

            MonoSingleton<SceneAudioManager>.Instance.SetRainIntensity(rainFmodParameter, rainFmodValue.Evaluate(intensity));

            _rainIntensity = intensity;
        }

        void UpdateSnowIntensity(float intensity)
        {
            if (intensity == _snowIntensity)
            {
                return;
            }

            if (snow != null)
            {
                var em = snow.emission;
                var rate = em.rateOverTime;
                rate.constant = snowDefaultEmission * intensity;
                em.rateOverTime = rate;

                if (intensity > 0 && _snowIntensity <= 0 ||
                    _snowIntensity > 0 && !snowGameObject.activeSelf)
                {
                    snowGameObject.SetActive(true);
                }
            }
            snowRenderer.SetIntensity(intensity);

            RuntimeManager.StudioSystem.setParameterByName(snowFmodParameter, snowFmodValue.Evaluate(intensity));


            _snowIntensity = intensity;
        }

        #region Winter Autumn
        public Texture2D snowAlbedo;
        public Texture2D snowNormal;
        public Texture2D snowMask;
        private static readonly int SHADER_SnowAlbedo = Shader.PropertyToID("_SnowAlbedo");
        private static readonly int SHADER_SnowNormal = Shader.PropertyToID("_SnowNormal");
        private static readonly int SHADER_SnowMask = Shader.PropertyToID("_SnowMask");

        void InitTimeOfYear()
        {
            Shader.SetGlobalTexture(SHADER_SnowAlbedo, snowAlbedo);
            Shader.SetGlobalTexture(SHADER_SnowNormal, snowNormal);
            Shader.SetGlobalTexture(SHADER_SnowMask, snowMask);
        }
        /// <summary>
        /// Stores the new blends, notifies listeners and sends the squared values to shaders, so
        /// half strength shows as 0.25. Any change also marks the foliage virtual textures for a
        /// delayed refresh.
        /// </summary>
        void UpdateTimeOfYearShaders(float autumn, float winter)
        {
            if (autumn == _autumnIntensity &&
                winter == _winterIntensity)
            {
                return;
            }

            _autumnIntensity = autumn;
            _winterIntensity = winter;
            OnTimeOfYearChanged?.Invoke();

            Shader.SetGlobalFloat(SHADER_AutumnBlend, _autumnIntensity * _autumnIntensity);
            Shader.SetGlobalFloat(SHADER_WinterBlend, _winterIntensity * _winterIntensity);
            UpdateFoliageVirtualTextures();
        }
        #endregion
        #endregion


        #region TimeOfYears
        #region VirtualTextures
        public CustomRenderTexture[] FoliageVirtualTextures;
        bool foliageVirtualTexturesDirty;
        float foliageVirtualTexturesTimer;
        Coroutine FoliageVirtualUpdateTask;
        public void UpdateFoliageVirtualTextures()
        {
            foliageVirtualTexturesDirty = true;
        }
        /// <summary>
        /// Waits until 0.1 s of unscaled time has passed since the first dirty frame and no refresh
        /// is running, so several changes close together lead to a single refresh.
        /// </summary>
        void UpdateFoliageVirtualTexturesIfNeeded()
        {
            if (!foliageVirtualTexturesDirty)
                return;
            foliageVirtualTexturesTimer += Time.unscaledDeltaTime;
            if (foliageVirtualTexturesTimer < 0.1f)
                return;
            if (FoliageVirtualUpdateTask != null)
                return;
            FoliageVirtualUpdateTask = StartCoroutine(FoliageVirtualUpdateEnumerator());
        }
        void ClearVirtualTextures()
        {
            for (int i = 0; i < FoliageVirtualTextures.Length; i++)
            {
                if (FoliageVirtualTextures[i] != null)
                    FoliageVirtualTextures[i].Update();
            }
        }
        /// <summary>
        /// Clears the dirty flag and the timer before starting, so a change made during the refresh
        /// schedules another one. Textures are updated one per frame to spread the cost.
        /// </summary>
        IEnumerator FoliageVirtualUpdateEnumerator()
        {
            foliageVirtualTexturesTimer = 0;
            foliageVirtualTexturesDirty = false;
            for (int i = 0; i < FoliageVirtualTextures.Length; i++)
            {
                if (FoliageVirtualTextures[i] != null)
                    FoliageVirtualTextures[i].Update();

                yield return new WaitForEndOfFrame();
            }
            FoliageVirtualUpdateTask = null;
        }
        #endregion
        #endregion


        #region helpers

        private static Rect rainOccluderRect;

        public Camera rainOccluderCamera;
        public Mesh rainOccluderMesh;
        public Material rainOccluderMaterial;

        Camera _camera;

        public float cellSize = 1.0f;
        public int cellCount = 100;

        private static RenderTexture rainOccluderRT;
        /// <summary>
        /// 16368 / 16 = 1023 matrices, the most Graphics.DrawMeshInstanced draws in one call.
        /// </summary>
        private static readonly Matrix4x4[] occluderMatrixes = new Matrix4x4[16368/16];
        private static readonly int SHADER_GroundHeight = Shader.PropertyToID("_RainOccluder");
        private static readonly int SHADER_GroundPosition = Shader.PropertyToID("_RainOccluderPosition");
        public float positionY = 55.0f;
        private int x, z;
        /// <summary>
        /// Snaps the occluder camera to a cellSize grid under the main camera at a fixed height.
        /// With cellSize 1, a camera at x 12.6 puts it at x 13. If no camera is set yet,
        /// RTSCamera's camera is used once it exists.
        /// </summary>
        void UpdateCameraPosition()
        {
            if (_camera == null)
            {
                if (Base.RTSCamera.Instance == null)
                    return;
                SetCamera(Base.RTSCamera.Instance.cam);
            }
            var pos = _camera.transform.position;
            float px = pos.x;
            float pz = pos.z;
            int _x = Mathf.RoundToInt(px / cellSize);
            int _z = Mathf.RoundToInt(pz / cellSize);
            if ((_x != x) || (_z != z))
            {
                x = _x;
                z = _z;
            }

            DayTimeController.Instance.rainOccluderCamera.transform.position = new Vector3(x * cellSize, positionY, z * cellSize);
        }

        public void SetCamera(Camera cam)
        {
            _camera = cam;
        }

        /// <summary>
        /// The occluder camera follows the view every frame, but the texture and its world rect are
        /// re-rendered only while ProceduralRainOccluder.isDirty is set. The shader texture and the
        /// rect are therefore always updated together.
        /// </summary>
        public static void UpdateRainOccluders()
        {
            var self = DayTimeController.Instance;
            self.UpdateCameraPosition();

            if (!ProceduralRainOccluder.isDirty)
                return;


            if (rainOccluderRT == null)
            {
                // Created on first use and shared by all instances. It holds a single 16-bit
                // channel at 512×512.
                rainOccluderRT = new RenderTexture(512, 512, 0, RenderTextureFormat.RHalf, RenderTextureReadWrite.Linear);
                rainOccluderRT.wrapMode = TextureWrapMode.Clamp;
            }

            var origin = self.rainOccluderCamera.transform.position;
            // The rect is the orthographic square centred on the occluder camera in world x/z,
            // packed as (minX, minZ, width, height) for shaders.
            rainOccluderRect.x = origin.x - self.rainOccluderCamera.orthographicSize;
            rainOccluderRect.y = origin.z - self.rainOccluderCamera.orthographicSize;
            rainOccluderRect.width = self.rainOccluderCamera.orthographicSize * 2;
            rainOccluderRect.height = self.rainOccluderCamera.orthographicSize * 2;

            self.rainOccluderCamera.targetTexture = rainOccluderRT;
            int count = ProceduralRainOccluder.occluders.Count;

            var index = 0;

            // Only enabled occluders are packed. Collection stops at the 1023-matrix limit, and
            // index is the number actually drawn.
            foreach (var i in ProceduralRainOccluder.occluders)
            {
                if (i.enabled)
                {
                    occluderMatrixes[index] = i.transform.localToWorldMatrix;
                    index++;
                    if (index >= 16368/16)
                    {
                        count = 1023;
                        break;
                    }
                }
            }

            // The camera stays disabled except for this manual Render, so the occluders queued on
            // layer 15 are drawn into the texture only when the occluders change.
            self.rainOccluderCamera.enabled = true;
            Graphics.DrawMeshInstanced(self.rainOccluderMesh, 0, self.rainOccluderMaterial, occluderMatrixes, index, null, ShadowCastingMode.Off, false, 15, self.rainOccluderCamera);
            self.rainOccluderCamera.Render();
            self.rainOccluderCamera.enabled = false;

            Shader.SetGlobalTexture(SHADER_GroundHeight, rainOccluderRT);
            Shader.SetGlobalVector(SHADER_GroundPosition, new Vector4(rainOccluderRect.x, rainOccluderRect.y, rainOccluderRect.width, rainOccluderRect.height));
            
            ProceduralRainOccluder.isDirty = false;
        }
        #endregion
    }
}
