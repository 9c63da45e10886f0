using UnityEngine;

namespace CineLab;

/// <summary>
/// Holds one named grading look; all fields are public and mutable, so edits apply wherever the
/// preset is shared.
/// </summary>
public sealed class FilterPreset
{
    public FilterPreset(string n, Color t, Color s, Color h, float c, float sat, float b)
    {
        Name = n; Tint = t; Shadows = s; Highlights = h;
        Balance = b; Saturation = sat; Contrast = c;
    }

    public string Name;
    public Color Tint, Shadows, Highlights;
    public float Balance, Saturation, Contrast;
}
