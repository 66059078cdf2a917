using UnityEngine;

namespace WelvoLix;

/// <summary>
/// The event colour set shared by the rave's visuals.
/// </summary>
public static class RavePalette
{
    /// <summary>
    /// Names and Colors share one order and length, so index i names the colour at index i.
    /// </summary>
    public static readonly string[] Names =
    {
        "Cyan", "Magenta", "Lime", "Orange", "Yellow", "Red", "Blue", "Violet",
    };

    public static readonly Color[] Colors =
    {
        new(0.0f, 0.85f, 1.0f),   // cyan
        new(1.0f, 0.05f, 0.75f),  // magenta
        new(0.25f, 1.0f, 0.05f),  // lime
        new(1.0f, 0.25f, 0.02f),  // orange
        new(1.0f, 0.85f, 0.02f),  // yellow
        new(1.0f, 0.02f, 0.03f),  // red
        new(0.05f, 0.25f, 1.0f),  // blue
        new(0.55f, 0.05f, 1.0f),  // violet
    };
}
