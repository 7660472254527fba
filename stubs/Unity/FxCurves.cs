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

    public GradientAlphaKey[] alphaKeys => (GradientAlphaKey[])_a.Clone();

    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        _c = (GradientColorKey[])colorKeys.Clone(); _a = (GradientAlphaKey[])alphaKeys.Clone();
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

    /// <summary>
    /// Only sets a flag in this stub; Unity's EaseInOut builds two keyframes with zero tangents.
    /// </summary>
    public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
        new AnimationCurve { _t0 = timeStart, _v0 = valueStart, _t1 = timeEnd, _v1 = valueEnd, _ease = true };
}
