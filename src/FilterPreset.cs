/*
 * Bundles a named set of three Unity colours and three float settings, all public fields.
 */
using UnityEngine;

namespace CineLab;

public sealed class FilterPreset
{
    /// <summary>
    /// Takes contrast, saturation, balance in the reverse of the field declaration order.
    /// </summary>
    public FilterPreset(string name, Color tint, Color shadows, Color highlights, float contrast, float saturation, float balance)
    {
        Name = name; Tint = tint; Shadows = shadows; Highlights = highlights;
        Balance = balance; Saturation = saturation; Contrast = contrast;
    }

    public string Name;
    public Color Tint, Shadows, Highlights;
    public float Balance, Saturation, Contrast;
}
