/*
 * Static helpers used across the game: game dates kept as integer minute counts, small math and
 * XZ-plane geometry routines, invariant-culture float text, a table of named balance constants,
 * and transform, layer and direction helpers. The date accessors turn an int into a DateTime from
 * a fixed epoch, and the methods that take a TMP_Text write localized GameData.Lang text into it,
 * skipping a null target. GameConsts reads its tab-separated file on the first lookup, keeps it
 * for the rest of the run and parses values through SerializationHelper.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using TMPro;
using UnityEngine;

namespace Base
{
    /// <summary>Game dates are whole minutes counted from 1 January 1900 (small enough that the game's float dates stay exact, to 1931).</summary>
    public static class RealTimeUtility
    {
        /// <summary>
        /// Time, TimeOnly and OnlyHoursAndMinutes all give "HH:mm", timestamp gives "dd.MM.yyyy
        /// HH:mm", and Full falls to the date-only default.
        /// </summary>
        public enum StampBuilderType
        {
            Full,
            timestamp,
            Time,
            TimeOnly,
            OnlyHoursAndMinutes
        }

        /// <summary>
        /// Dates divided by this give whole days, and day counts stored elsewhere are multiplied by
        /// it to become dates.
        /// </summary>
        public const int DayToMinutes = 1440;

        public static bool UseTimeOfDayStamp;

        private static readonly DateTime Epoch = new DateTime(1900, 1, 1);

        /// <summary>
        /// Every accessor below goes through this, so a date of 0 is midnight at the epoch.
        /// </summary>
        private static DateTime ToDateTime(int date) => Epoch.AddMinutes(date);

        /// <summary>
        /// Year, month and day are clamped to valid ranges, with the day limited by the clamped
        /// month's length, so day 31 of month 2 in 1915 becomes the 28th. Hour and minutes are
        /// added as raw minutes without clamping, so hour 24 lands on the next day. Example: (1900,
        /// 1, 2, 3, 4) gives 1440 + 180 + 4 = 1624.
        /// </summary>
        public static int CreateDate(int year, int month, int day, int hour, int minutes)
        {
            year = Mathf.Clamp(year, Epoch.Year, 9999);
            month = Mathf.Clamp(month, 1, 12);
            day = Mathf.Clamp(day, 1, DateTime.DaysInMonth(year, month));
            var dateTime = new DateTime(year, month, day);
            return (int)((dateTime - Epoch).TotalMinutes) + hour * 60 + minutes;
        }

        public static int GetYear(this int date, bool full = true) => ToDateTime(date).Year;

        public static int GetMonth(this int date) => ToDateTime(date).Month;

        public static int GetDay(this int date) => ToDateTime(date).Day;

        public static int GetHour(this int date) => ToDateTime(date).Hour;

        public static int GetMinute(this int date) => ToDateTime(date).Minute;

        /// <summary>
        /// Integer division keeps whole days only: 1624 gives 1.
        /// </summary>
        public static int GetDateInDays(int date) => date / DayToMinutes;

        /// <summary>
        /// DayOfYear starts at 1, so 1 January gives 0.
        /// </summary>
        public static int GetDaysSinceYearStart(int date) => ToDateTime(date).DayOfYear - 1;

        /// <summary>
        /// The month number picks a key from month_elaborate_1 to month_elaborate_12; the short
        /// form keeps the first three characters of longer names.
        /// </summary>
        public static string GetElaborateMonth(int date, bool isShort = false)
        {
            string month = GameData.Lang["month_elaborate_" + GetMonth(date)];
            return isShort && month.Length > 3 ? month.Substring(0, 3) : month;
        }

        /// <summary>
        /// Uses the invariant culture, so separators don't depend on the player's locale; a new
        /// builder is returned on each call.
        /// </summary>
        public static StringBuilder FillTimestampIntoBuilder(this int date, StampBuilderType type = StampBuilderType.Full)
        {
            var dateTime = ToDateTime(date);
            var builder = new StringBuilder();
            switch (type)
            {
                case StampBuilderType.Time:
                case StampBuilderType.TimeOnly:
                case StampBuilderType.OnlyHoursAndMinutes:
                    builder.Append(dateTime.ToString("HH:mm", CultureInfo.InvariantCulture));
                    break;
                case StampBuilderType.timestamp:
                    builder.Append(dateTime.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture));
                    break;
                default:
                    builder.Append(dateTime.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture));
                    break;
            }
            return builder;
        }

        public static void FillTimestampIntoTMPText(TMP_Text text, int date, StampBuilderType type = StampBuilderType.Full)
        {
            if (text != null)
            {
                text.text = date.FillTimestampIntoBuilder(type).ToString();
            }
        }

        /// <summary>Shows a span of minutes as whole days when it reaches daysThreshold (and showDays), else as hh:mm.</summary>
        public static void FillDayOrTimeBuilderIntoTMPText(TMP_Text text, int minutes, bool showDays = true, int daysThreshold = DayToMinutes)
        {
            if (text == null)
            {
                return;
            }
            // Negative spans show as 00:00. With the default threshold, 1500 minutes gives 1500 /
            // 1440 = 1 followed by the day_initial text, and 90 minutes gives "01:30". With
            // showDays false, 1500 gives "25:00", since hours aren't wrapped at 24. The division
            // is always by a full day, so a lower threshold can print 0 days, as 700 minutes does
            // with a threshold of 600.
            minutes = Math.Max(0, minutes);
            if (showDays && minutes >= daysThreshold)
            {
                text.text = (minutes / DayToMinutes) + GameData.Lang["day_initial"];
            }
            else
            {
                text.text = (minutes / 60).ToString("00") + ":" + (minutes % 60).ToString("00");
            }
        }

        public static void FillDateElaborate(TMP_Text text, int date)
        {
            if (text != null)
            {
                // Day, full month name and year, separated by spaces.
                text.text = GetDay(date) + " " + GetElaborateMonth(date) + " " + GetYear(date);
            }
        }

        public static void FillSimpleDateElaborate(TMP_Text text, int date)
        {
            if (text != null)
            {
                // Day and short month name, without the year.
                text.text = GetDay(date) + " " + GetElaborateMonth(date, true);
            }
        }
    }

    public static class MathUtility
    {
        /// <summary>
        /// Counts the decimal digits of the magnitude, so the sign isn't counted and 0 counts as
        /// one digit: -305 gives 3.
        /// </summary>
        public static int CountDigits(int value)
        {
            value = Math.Abs(value);
            int digits = 1;
            while (value >= 10)
            {
                value /= 10;
                digits++;
            }
            return digits;
        }

        public static bool IsApproximately(this Vector3 a, Vector3 b, float tolerance = 0.01f)
        {
            // Compares squared lengths to avoid a square root; true when the points are at most
            // tolerance apart.
            return (a - b).sqrMagnitude <= tolerance * tolerance;
        }

        /// <summary>The index-th point of rings around center: perRing points per ring, rings radius apart.</summary>
        public static Vector3 GetSemiRandomPositionAround(Vector3 center, float radius, int index, int perRing = 8)
        {
            // perRing below 1 becomes 1, which avoids division by zero. Rings are numbered from 1,
            // so index 0 already sits radius away from center, and each ring turns a further 17
            // degrees plus up to 10 degrees of jitter either way. With perRing 8, index 10 is ring
            // 2, slot 2, at angle 2 * 45 + 34 = 124 degrees plus jitter and distance 2 * radius.
            perRing = Math.Max(1, perRing);
            int ring = index / perRing + 1;
            float angle = (index % perRing) * (360f / perRing) + UnityEngine.Random.Range(-10f, 10f) + ring * 17f;
            float distance = radius * ring;
            // Rotating the forward axis about Y keeps the point at center's height.
            return center + Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, distance);
        }

        /// <summary>
        /// Runs the three-term sum from a = 0, b = 0, c = 1 for n - 2 steps: n = 2 gives 1, n = 3
        /// gives 1, n = 4 gives 2 and n = 5 gives 4.
        /// </summary>
        public static int GetTribonacciNumber(int n)
        {
            int a = 0;
            int b = 0;
            int c = 1;
            if (n <= 1)
            {
                return n <= 0 ? 0 : 0;
            }
            for (int i = 2; i < n; i++)
            {
                int next = a + b + c;
                a = b;
                b = c;
                c = next;
            }
            return c;
        }

        /// <summary>Cubic bezier from (0,0) to (1,1) with control points (x1,y1), (x2,y2), sampled at t.</summary>
        public static Vector2 CubeBezier(float t, float x1, float y1, float x2, float y2)
        {
            var p0 = Vector2.zero;
            var p1 = new Vector2(x1, y1);
            var p2 = new Vector2(x2, y2);
            var p3 = Vector2.one;
            // Bernstein form of the curve. Both coordinates vary with t, so the returned y belongs
            // to the returned x, not to x = t; t = 0.5 gives 0.375 * (p1 + p2) + 0.125 on each
            // axis.
            float u = 1f - t;
            return u * u * u * p0 + 3f * u * u * t * p1 + 3f * u * t * t * p2 + t * t * t * p3;
        }
    }

    public class SerializationHelper
    {
        /// <summary>
        /// The "R" format gives text that parses back to the same float, and the invariant culture
        /// fixes '.' as the decimal separator.
        /// </summary>
        public static string SerializeFloat(float value) => value.ToString("R", CultureInfo.InvariantCulture);

        public static float DeserializeFloat(string value)
        {
            // Unparsable text, including null, gives 0 instead of an exception.
            return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float result) ? result : 0f;
        }
    }

    /// <summary>Named numbers of the game's balance, read from Resources/GameData/TEC_Consts.tsv (key, value).</summary>
    public static class GameConsts
    {
        public const int PLAYER_MAIN_ID = 0;

        public const int PLAYER_REBEL_ID = 1;

        /// <summary>
        /// Null until the first lookup loads the file. It stays an empty dictionary if the file is
        /// missing, so later lookups only log.
        /// </summary>
        private static Dictionary<string, string> _values;

        private static string Get(string name)
        {
            // Loads the table once per run. Each line splits on tabs and the first two cells,
            // trimmed, become key and value. Lines with fewer than two cells or an empty first
            // cell are ignored, and a repeated key keeps its last value. Edits to the file after
            // the first lookup aren't seen.
            if (_values == null)
            {
                _values = new Dictionary<string, string>();
                string path = Path.Combine(AppContext.BaseDirectory, "Resources", "GameData", "TEC_Consts.tsv");
                if (File.Exists(path))
                {
                    foreach (var line in File.ReadAllLines(path))
                    {
                        var cells = line.Split('\t');
                        if (cells.Length >= 2 && cells[0].Length > 0)
                        {
                            _values[cells[0].Trim()] = cells[1].Trim();
                        }
                    }
                }
                else
                {
                    Debug.LogError("GameConsts: no file " + path);
                }
            }
            // A missing name logs an error and returns null, which both parsers below turn into 0.
            if (!_values.TryGetValue(name, out var value))
            {
                Debug.LogError("GameConsts: no constant " + name);
            }
            return value;
        }

        public static int Int(string name)
        {
            // Tries an integer first and falls back to the float parse truncated toward zero, so
            // "2.5" gives 2.
            return int.TryParse(Get(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : (int)Float(name);
        }

        public static float Float(string name)
        {
            return SerializationHelper.DeserializeFloat(Get(name));
        }
    }

    public static class TransformExtensions
    {
        public static void LocalReset(this Transform transform)
        {
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            transform.localScale = Vector3.one;
        }

        public static Rect GetWorldRect(this RectTransform rectTransform)
        {
            var corners = new Vector3[4];
            rectTransform.GetWorldCorners(corners);
            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right, so corners
            // 0 and 2 span the rectangle; z is dropped.
            return new Rect(corners[0].x, corners[0].y, corners[2].x - corners[0].x, corners[2].y - corners[0].y);
        }
    }

    public static class LayerMaskUtility
    {
        /// <summary>
        /// Builds the mask from the named layers on every read.
        /// </summary>
        public static int VisibilityObstacles => LayerMask.GetMask("VisibilityObstacle", "Buildings");

        public static int GlobalMap => LayerMask.GetMask("GlobalMap");
    }

    public static class PolygonUtility
    {
        /// <summary>Point-in-polygon on the XZ plane (even-odd rule).</summary>
        public static bool IsPointWithinPolygon(List<Vector3> polygon, Vector3 point)
        {
            bool inside = false;
            // j trails i, so each pass tests the edge from the previous vertex to the current one,
            // and the first pass covers the closing edge from the last vertex. An edge counts when
            // it straddles the point's z, which also keeps b.z - a.z from being zero, and when its
            // crossing lies to the point's right. Height is ignored, and an empty list gives
            // false.
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                var a = polygon[i];
                var b = polygon[j];
                if ((a.z > point.z) != (b.z > point.z) && point.x < (b.x - a.x) * (point.z - a.z) / (b.z - a.z) + a.x)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>Nearest point to source on the edge of the rectangle of size (x, z) centred on the transform.</summary>
        public static Vector3 FindNearestPointOnEdge(Transform transform, Vector2 size, Vector3 source)
        {
            var local = transform.InverseTransformPoint(source);
            float hx = size.x * 0.5f;
            float hz = size.y * 0.5f;
            float x = Mathf.Clamp(local.x, -hx, hx);
            float z = Mathf.Clamp(local.z, -hz, hz);
            // A point outside the rectangle is already on the edge after clamping. A point
            // strictly inside is pushed to the nearer side, and on a tie to the z side. With size
            // (4, 2) and local point (1.5, 0.2), the x side is 0.5 away and the z side 0.8, so x
            // becomes 2.
            if (Mathf.Abs(x) < hx && Mathf.Abs(z) < hz)
            {
                if (hx - Mathf.Abs(x) < hz - Mathf.Abs(z))
                {
                    x = x < 0 ? -hx : hx;
                }
                else
                {
                    z = z < 0 ? -hz : hz;
                }
            }
            // The result lies at local height 0 in the transform's space.
            return transform.TransformPoint(new Vector3(x, 0f, z));
        }

        /// <summary>A random point inside the polygon, kept margin (as a fraction of its size) away from its bounds.</summary>
        public static Vector3 GetRandomPointInside(List<Vector3> polygon, float margin)
        {
            // A null or empty polygon gives the origin.
            if (polygon == null || polygon.Count == 0)
            {
                return Vector3.zero;
            }
            var min = polygon[0];
            var max = polygon[0];
            var centre = Vector3.zero;
            foreach (var p in polygon)
            {
                min = Vector3.Min(min, p);
                max = Vector3.Max(max, p);
                centre += p;
            }
            centre /= polygon.Count;
            // margin is a fraction of the bounding box on each axis: for a box 10 wide, a margin
            // of 0.1 keeps candidates 1 unit from each side.
            var shrink = (max - min) * margin;
            // Takes up to 30 random samples in the shrunk box and returns the first one inside the
            // polygon. If none is inside, it returns the vertex average without a containment
            // check. Candidates take the vertices' average height.
            for (int i = 0; i < 30; i++)
            {
                var candidate = new Vector3(UnityEngine.Random.Range(min.x + shrink.x, max.x - shrink.x), centre.y, UnityEngine.Random.Range(min.z + shrink.z, max.z - shrink.z));
                if (IsPointWithinPolygon(polygon, candidate))
                {
                    return candidate;
                }
            }
            return centre;
        }
    }

    public enum Direction
    {
        Center,
        Up,
        Down,
        Left,
        Right
    }

    public static class DirectionExtensions
    {
        /// <summary>
        /// Center, and any value outside the four named directions, maps to Center.
        /// </summary>
        public static Direction Opposite(this Direction direction)
        {
            switch (direction)
            {
                case Direction.Up:
                    return Direction.Down;
                case Direction.Down:
                    return Direction.Up;
                case Direction.Left:
                    return Direction.Right;
                case Direction.Right:
                    return Direction.Left;
                default:
                    return Direction.Center;
            }
        }
    }
}
