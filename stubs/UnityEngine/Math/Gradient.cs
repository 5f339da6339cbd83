// Stand-in for the engine: Gradient and its keys, written from the game's calls. Linear blend between keys.
using System;

namespace UnityEngine
{
    [Serializable]
    public partial struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    [Serializable]
    public partial struct GradientAlphaKey
    {
        public float alpha;
        public float time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    [Serializable]
    public partial class Gradient
    {
        GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            m_ColorKeys = (GradientColorKey[])colorKeys.Clone();
            Array.Sort(m_ColorKeys, (a, b) => a.time.CompareTo(b.time));
            m_AlphaKeys = (GradientAlphaKey[])alphaKeys.Clone();
            Array.Sort(m_AlphaKeys, (a, b) => a.time.CompareTo(b.time));
        }

        /// <summary>
        /// This stub always blends linearly between keys. The engine's Gradient also has a mode
        /// setting (GradientMode, including Fixed), which this stub lacks.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white;
            int n = m_ColorKeys.Length;
            if (n > 0)
            {
                if (time <= m_ColorKeys[0].time) c = m_ColorKeys[0].color;
                else if (time >= m_ColorKeys[n - 1].time) c = m_ColorKeys[n - 1].color;
                else
                {
                    int i = 1;
                    while (m_ColorKeys[i].time < time) i++;
                    GradientColorKey a = m_ColorKeys[i - 1], b = m_ColorKeys[i];
                    c = Color.Lerp(a.color, b.color, Mathf.InverseLerp(a.time, b.time, time));
                }
            }
            float alpha = 1f;
            int m = m_AlphaKeys.Length;
            if (m > 0)
            {
                if (time <= m_AlphaKeys[0].time) alpha = m_AlphaKeys[0].alpha;
                else if (time >= m_AlphaKeys[m - 1].time) alpha = m_AlphaKeys[m - 1].alpha;
                else
                {
                    int i = 1;
                    while (m_AlphaKeys[i].time < time) i++;
                    GradientAlphaKey a = m_AlphaKeys[i - 1], b = m_AlphaKeys[i];
                    alpha = Mathf.Lerp(a.alpha, b.alpha, Mathf.InverseLerp(a.time, b.time, time));
                }
            }
            c.a = alpha;
            return c;
        }
    }
}
