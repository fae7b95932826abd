/*
 * Drives the yearly cycle from the in-game date. At each day start it sets DayTimeController's day
 * length, overrides the sun angle on the DayTime volume component, and switches the season when
 * the date crosses a configured start day. Awake finds the DayTime component in this object's
 * Volume profile. Start builds the sun curve and forces the season for the current date. The
 * day-start handler rebuilds the curve or refetches the component if either is still missing.
 */
using Base;
using UnityEngine;
using UnityEngine.Rendering;

namespace FieldHospital
{
    public sealed class SeasonsController : MonoSingleton<SeasonsController>
    {
        private const float π = Mathf.PI;
        private const float Deg2Rad = π / 180.0f; // 0.017453292519943295769236907684886f;
        private static readonly float axialTilt = -23.45f; // стандартный угол наклона земной оси для средних широт (в Гринвиче) 
        /// <summary>
        /// Radians per day, so 365 days make one full cosine cycle.
        /// </summary>
        private static readonly float ΘDayFactor = 2f * π / 365f; // Earth takes 365 days to revolve around the Sun 
        private static readonly float T = 24f; // 24-hour period between sunsets and sunrises 
        /// <summary>
        /// Converts an Acos result in radians to hours: π radians covers the whole 24-hour period.
        /// </summary>
        private static readonly float Tbyπ = T / π;
        private static readonly float latitude = 49f; // северные широты (+ северные, - южные)
        private static readonly float φ = latitude * Deg2Rad;
        private static readonly float α = 3.2f; // 90 - 49 - 23.45 = 17.55, но чтобы получилось 24 часа в день
        private static readonly float tanφ = Mathf.Tan(φ);
        private static readonly float tanα = Mathf.Tan(α);
        private static readonly float tanαSqr = tanα * tanα;

        [Header("Sun adjustments")]
        [SerializeField]
        private float sunWinterAngle;
        [SerializeField]
        private float sunSummerAngle;
     
        [Header("Seasons")]
        [SerializeField]
        private int firstDayOfSpring = 81;
        [SerializeField]
        private int firstDayOfSummer = 173;
        [SerializeField]
        private int firstDayOfAutumn = 265;
        [SerializeField]
        private int firstDayOfWinter = 355;

        /// <summary>
        /// Maps the year fraction (day / 365) to 0 at the winter start and 1 at the summer start.
        /// The result blends the two sun angles.
        /// </summary>
        private AnimationCurve sunPosition;

        private DayTime dayTime;

        private DayTimeController.TimeOfYear currentSeason;

        public DayTimeController.TimeOfYear CurrentSeason => currentSeason;
        
        public override void Awake()
        {
            base.Awake();

            FetchDayTimeVolume();
        }

        void Start()
        {
            PrepareSunCurve();
            ForceSeason();
        }

        private void FetchDayTimeVolume()
        {
            GetComponent<Volume>().profile.TryGet(out dayTime);
        }

        public void ForceSeason()
        {
            // The date is built at midnight of the current day, so only the day of the year
            // matters.
            int daysSinceYearStart = RealTimeUtility.GetDaysSinceYearStart(RealTimeUtility.CreateDate(DayTimeController.Year, DayTimeController.Month, DayTimeController.Day, 0, 0));
            currentSeason = GetCurrentSeason(daysSinceYearStart);
            // Called unconditionally here. The day-start path calls ChangeTimeOfYear only when the
            // season differs.
            DayTimeController.ForceTimeOfYear(currentSeason);
        }

        private DayTimeController.TimeOfYear GetCurrentSeason(int dayOfYear)
        {
            // Days before firstDayOfSpring and days from firstDayOfWinter on are both winter. With
            // the defaults, day 200 falls between 173 and 265 and gives Summer.
            DayTimeController.TimeOfYear season;
            // First winter, to avoid lerping issues
            if (dayOfYear < firstDayOfSpring)
            {
                season = DayTimeController.TimeOfYear.Winter;
            }
            else if (dayOfYear < firstDayOfSummer)
            {
                season = DayTimeController.TimeOfYear.Spring;
            }
            else if (dayOfYear < firstDayOfAutumn)
            {
                season = DayTimeController.TimeOfYear.Summer;
            }
            else if (dayOfYear < firstDayOfWinter)
            {
                season = DayTimeController.TimeOfYear.Autumn;
            }
            else
            {
                season = DayTimeController.TimeOfYear.Winter;
            }
            return season;
        }

        private void PrepareSunCurve()
        {
            // since the start of winter is usually a day between ~360-366, the first winter is adjusted to be between -5 and 0
            Keyframe start = new Keyframe((firstDayOfWinter - 365) / 365f, 0f);
            // With the defaults, the keys sit at about -0.027 (0), 0.474 (1), 0.973 (0) and 1.474
            // (1). The two outer keys keep the curve shaped across the new-year wrap, so days 0 to
            // 365 evaluate between real keys.
            Keyframe summer = new Keyframe(firstDayOfSummer / 365f, 1f);
            Keyframe winter = new Keyframe(firstDayOfWinter / 365f, 0f);
            // next summer, the same deal
            Keyframe end = new Keyframe((firstDayOfSummer + 365) / 365f, 1f);

            sunPosition = new AnimationCurve();
            sunPosition.AddKey(start);
            sunPosition.AddKey(summer);
            sunPosition.AddKey(winter);
            sunPosition.AddKey(end);
        }

        private void OnEnable()
        {
            Events.Gameplay.Time.OnDayStart += HandleTimeChanged;
        }

        private void OnDisable()
        {
            Events.Gameplay.Time.OnDayStart -= HandleTimeChanged;
        }

        private void HandleTimeChanged(int newDay)
        {
            // The day-start event can arrive before Start has built the curve, because the handler
            // is subscribed in OnEnable.
            if (sunPosition == null)
                PrepareSunCurve();

            // All three steps use this one day-of-year value. The season change is raised last,
            // after day length and sun angle are set.
            int dayOfYear = RealTimeUtility.GetDaysSinceYearStart(DayTimeController.FullDate);
            AdjustDayLength(dayOfYear);
            AdjustSunAngle(dayOfYear);
            AdjustSeason(dayOfYear);
        }

        private void AdjustSeason(int dayOfYear)
        {
            currentSeason = GetCurrentSeason(dayOfYear);

            // Raising the change only when the season differs keeps ChangeTimeOfYear from firing
            // every day.
            if (DayTimeController.timeOfYear != currentSeason)
            {
                TriggerSeasonChange(currentSeason);
            }
        }

        private void AdjustSunAngle(int dayOfYear)
        {
            if (dayTime == null)
                FetchDayTimeVolume();

            float sunRotationX = CalculateSunAngle(dayOfYear);

            dayTime.sunAngle.Override(sunRotationX);
        }

        private void AdjustDayLength(int dayOfYear)
        {
            float newDayLength = CalculateDayLength(dayOfYear);

            DayTimeController.Instance.dayLength = newDayLength;
        }

        private void TriggerSeasonChange(DayTimeController.TimeOfYear season)
        {
            DayTimeController.ChangeTimeOfYear(season);
        }

        private float CalculateSunAngle(int dayOfYear)
        {
            // With the defaults, day 81 gives 0.222, partway up the curve between the winter key
            // and the summer key.
            float curveEvaluation = dayOfYear / 365f;

            float seasonProgressLerp = sunPosition.Evaluate(curveEvaluation);

            // LerpAngle blends the shorter way round 360 degrees. The curve output sets the
            // position between the winter and summer angles.
            return Mathf.LerpAngle(sunWinterAngle, sunSummerAngle, seasonProgressLerp);
        }

        /// <summary>
        /// Calculate realistic (roughly) day length for any day and equator coordinates
        /// based on https://math.stackexchange.com/questions/3031305/calculating-the-circumference-of-a-circular-cross-section-through-a-sphere-at-a-d
        /// </summary>

        private float CalculateDayLength(int dayOfYear)
        {
            // Θ swings between -23.45° and +23.45° (held in radians) over the year. At day 355 the
            // cosine argument is 2π, so Θ is -23.45°.
            float Θ = axialTilt * Mathf.Cos(ΘDayFactor * (dayOfYear + 10)) * Deg2Rad;

            float cosΘ = Mathf.Cos(Θ);
            float sinΘ = Mathf.Sin(Θ);
            float num = tanφ * sinΘ;
            float den = tanαSqr + cosΘ * cosΘ;
            // Acos returns 0..π, so Δ lies in 0..24 hours. For day 355 the ratio is near -0.50,
            // giving Δ near 16 and a day of about 8 hours. Day 172 gives Θ near +23.45° and a day
            // of about 16 hours.
            float Δ = Tbyπ * Mathf.Acos(num / Mathf.Sqrt(den));
            float dayLength = T - Δ;
            return dayLength;
        }
    }
}
