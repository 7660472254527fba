// Stand-in for Unity's Gradient and AnimationCurve (plain value holders). Not Unity's code.
using System;

namespace UnityEngine;

[Serializable]
public struct GradientColorKey
{
    public Color color;
    public float time;
    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
}

[Serializable]
public struct GradientAlphaKey
{
    public float alpha, time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

[Serializable]
public class Gradient
{
    [SerializeField] private GradientColorKey[] _c = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
    [SerializeField] private GradientAlphaKey[] _a = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

    public GradientColorKey[] colorKeys { get => (GradientColorKey[])_c.Clone(); set => _c = (GradientColorKey[])value.Clone(); }
    public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])_a.Clone(); set => _a = (GradientAlphaKey[])value.Clone(); }

    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        this.colorKeys = colorKeys; this.alphaKeys = alphaKeys;
    }

    // keys in time order: the segment holding t and how far along it t lies
    private static (int, int, float) Segment(int n, Func<int, float> at, float t)
    {
        if (n == 0) return (-1, -1, 0f);
        if (t <= at(0)) return (0, 0, 0f);
        for (int i = 1; i < n; i++)
            if (t <= at(i)) return (i - 1, i, (t - at(i - 1)) / Mathf.Max(at(i) - at(i - 1), 1e-6f));
        return (n - 1, n - 1, 0f);
    }

    public Color Evaluate(float time)
    {
        var (a, b, f) = Segment(_c.Length, i => _c[i].time, time);
        var (p, q, g) = Segment(_a.Length, i => _a[i].time, time);
        Color c = a < 0 ? Color.white : Color.Lerp(_c[a].color, _c[b].color, f);
        c.a = p < 0 ? 1f : Mathf.Lerp(_a[p].alpha, _a[q].alpha, g);
        return c;
    }
}

// a two-key curve, straight or eased
[Serializable]
public class AnimationCurve
{
    [SerializeField] private float _t0, _v0, _t1 = 1f, _v1;
    [SerializeField] private bool _ease;

    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        new AnimationCurve { _t0 = timeStart, _v0 = valueStart, _t1 = timeEnd, _v1 = valueEnd };

    public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        new AnimationCurve { _t0 = timeStart, _v0 = valueStart, _t1 = timeEnd, _v1 = valueEnd, _ease = true };

    public float Evaluate(float time)
    {
        float t = _t1 == _t0 ? 1f : Mathf.Clamp01((time - _t0) / (_t1 - _t0));
        if (_ease) t = t * t * (3f - 2f * t);
        return Mathf.Lerp(_v0, _v1, t);
    }
}
