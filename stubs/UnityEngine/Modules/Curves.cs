// Stand-in for UnityEngine (Unity engine core): AnimationCurve, Keyframe, Gradient and their keys, evaluated for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Once = 1,
        Loop = 2,
        PingPong = 4,
        Default = 0,
        ClampForever = 8,
        Clamp = 1
    }

    /// <summary>
    /// Unlike Unity's Keyframe, this one has no weights, weighted mode or tangent mode. As a
    /// result, Evaluate here never applies weighted tangents.
    /// </summary>
    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;
        public float inTangent;
        public float outTangent;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
            inTangent = 0f;
            outTangent = 0f;
        }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    [Serializable]
    public class AnimationCurve
    {
        private List<Keyframe> m_Keys = new List<Keyframe>();

        public WrapMode preWrapMode = WrapMode.ClampForever;
        public WrapMode postWrapMode = WrapMode.ClampForever;

        public AnimationCurve()
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = keys;
        }

        public Keyframe[] keys
        {
            get => m_Keys.ToArray();
            set
            {
                m_Keys = new List<Keyframe>(value ?? Array.Empty<Keyframe>());
                m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
            }
        }

        public int AddKey(float time, float value)
        {
            int index = AddKey(new Keyframe(time, value));
            if (index < 0)
            {
                return index;
            }
            // A key added by time and value gets a smooth tangent through its neighbours.
            Keyframe key = m_Keys[index];
            if (index > 0 && index < m_Keys.Count - 1)
            {
                Keyframe prev = m_Keys[index - 1];
                Keyframe next = m_Keys[index + 1];
                float slope = (next.value - prev.value) / (next.time - prev.time);
                key.inTangent = slope;
                key.outTangent = slope;
                m_Keys[index] = key;
            }
            return index;
        }

        public int AddKey(Keyframe key)
        {
            for (int i = 0; i < m_Keys.Count; i++)
            {
                if (m_Keys[i].time == key.time)
                {
                    return -1;
                }
                if (m_Keys[i].time > key.time)
                {
                    m_Keys.Insert(i, key);
                    return i;
                }
            }
            m_Keys.Add(key);
            return m_Keys.Count - 1;
        }

        public float Evaluate(float time)
        {
            int count = m_Keys.Count;
            if (count == 0)
            {
                return 0f;
            }
            if (count == 1)
            {
                return m_Keys[0].value;
            }
            float start = m_Keys[0].time;
            float end = m_Keys[count - 1].time;
            float span = end - start;
            if (time < start)
            {
                time = Wrap(time, start, span, preWrapMode);
            }
            else if (time > end)
            {
                time = Wrap(time, start, span, postWrapMode);
            }
            if (time <= start)
            {
                return m_Keys[0].value;
            }
            if (time >= end)
            {
                return m_Keys[count - 1].value;
            }
            int i = 1;
            while (m_Keys[i].time < time)
            {
                i++;
            }
            Keyframe k0 = m_Keys[i - 1];
            Keyframe k1 = m_Keys[i];
            float dt = k1.time - k0.time;
            if (dt <= 0f)
            {
                return k1.value;
            }
            if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent))
            {
                return k0.value;
            }
            float t = (time - k0.time) / dt;
            float t2 = t * t;
            float t3 = t2 * t;
            float h00 = 2f * t3 - 3f * t2 + 1f;
            float h10 = t3 - 2f * t2 + t;
            float h01 = -2f * t3 + 3f * t2;
            float h11 = t3 - t2;
            return h00 * k0.value + h10 * dt * k0.outTangent + h01 * k1.value + h11 * dt * k1.inTangent;
        }

        private static float Wrap(float time, float start, float span, WrapMode mode)
        {
            if (span <= 0f)
            {
                return start;
            }
            if (mode == WrapMode.Loop)
            {
                float r = (time - start) % span;
                if (r < 0f)
                {
                    r += span;
                }
                return start + r;
            }
            if (mode == WrapMode.PingPong)
            {
                float r = (time - start) % (2f * span);
                if (r < 0f)
                {
                    r += 2f * span;
                }
                return start + (r <= span ? r : 2f * span - r);
            }
            return time;
        }

        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            if (timeStart == timeEnd)
            {
                return new AnimationCurve(new Keyframe(timeStart, valueStart));
            }
            float slope = (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
        }

        public static AnimationCurve Constant(float timeStart, float timeEnd, float value)
        {
            return Linear(timeStart, value, timeEnd, value);
        }
    }

    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient
    {
        private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode = GradientMode.Blend;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            set
            {
                m_ColorKeys = (GradientColorKey[])(value ?? Array.Empty<GradientColorKey>()).Clone();
                Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set
            {
                m_AlphaKeys = (GradientAlphaKey[])(value ?? Array.Empty<GradientAlphaKey>()).Clone();
                Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time));
            }
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            if (m_ColorKeys.Length > 0)
            {
                int i = Segment(m_ColorKeys.Length, k => m_ColorKeys[k].time, time, out float t);
                c = i < 0 ? m_ColorKeys[~i].color : Color.LerpUnclamped(m_ColorKeys[i].color, m_ColorKeys[i + 1].color, t);
            }
            float a = 1f;
            if (m_AlphaKeys.Length > 0)
            {
                int i = Segment(m_AlphaKeys.Length, k => m_AlphaKeys[k].time, time, out float t);
                a = i < 0 ? m_AlphaKeys[~i].alpha : m_AlphaKeys[i].alpha + (m_AlphaKeys[i + 1].alpha - m_AlphaKeys[i].alpha) * t;
            }
            c.a = a;
            return c;
        }

        // Returns the index of the segment holding time (t is the blend inside it), or ~key when one key answers alone.
        private int Segment(int count, Func<int, float> timeOf, float time, out float t)
        {
            t = 0f;
            if (time <= timeOf(0))
            {
                return ~0;
            }
            for (int i = 0; i < count - 1; i++)
            {
                float t0 = timeOf(i);
                float t1 = timeOf(i + 1);
                if (time <= t1)
                {
                    if (mode == GradientMode.Fixed)
                    {
                        return ~(i + 1);
                    }
                    t = t1 > t0 ? (time - t0) / (t1 - t0) : 1f;
                    return i;
                }
            }
            return ~(count - 1);
        }
    }
}
