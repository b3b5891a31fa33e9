/*
 * Keeps the state of one online match in static properties and a player list, and holds a fixed
 * palette that player colour indices look up. Callers fill the list through SetPlayers and read it
 * through the read-only Players view. Reset returns each property to its initial value and empties
 * the list. PlayerInfo stores only an index, so its colour is worked out on each call, which lets
 * index 11 animate.
 */
using System.Collections.Generic;
using UnityEngine;

public static class OnlineMatchRuntime
{
    public readonly struct ColorOption
    {
        public readonly string Name;
        public readonly UnityEngine.Color Value;

        public ColorOption(string name, UnityEngine.Color value)
        {
            Name = name;
            Value = value;
        }
    }

    public readonly struct PlayerInfo
    {
        public readonly string PlayerId;
        public readonly string DisplayName;
        public readonly int ColorIndex;

        public PlayerInfo(string playerId, string displayName, int colorIndex)
        {
            PlayerId = playerId;
            DisplayName = displayName;
            ColorIndex = colorIndex;
        }

        /// <summary>
        /// Goes through the static resolver, so a player on the animated slot gets a new colour on
        /// each call as time moves on.
        /// </summary>
        public UnityEngine.Color ResolveColor()
        {
            return OnlineMatchRuntime.ResolveColor(ColorIndex);
        }
    }

    /// <summary>
    /// A player's ColorIndex is a position in this list, so reordering or inserting entries changes
    /// players' colours.
    /// </summary>
    private static readonly List<ColorOption> ColorOptions = new List<ColorOption>
    {
        new ColorOption("Teal", new UnityEngine.Color(0.05f, 0.75f, 0.78f, 1f)),
        new ColorOption("Red", new UnityEngine.Color(0.86f, 0.22f, 0.2f, 1f)),
        new ColorOption("Green", new UnityEngine.Color(0.42f, 0.76f, 0.18f, 1f)),
        new ColorOption("Blue", new UnityEngine.Color(0.22f, 0.48f, 0.9f, 1f)),
        new ColorOption("Orange", new UnityEngine.Color(0.95f, 0.52f, 0.08f, 1f)),
        new ColorOption("Purple", new UnityEngine.Color(0.56f, 0.24f, 0.92f, 1f)),
        new ColorOption("Yellow", new UnityEngine.Color(0.95f, 0.82f, 0.12f, 1f)),
        new ColorOption("Pink", new UnityEngine.Color(0.92f, 0.36f, 0.68f, 1f)),
        new ColorOption("Lime", new UnityEngine.Color(0.64f, 0.86f, 0.18f, 1f)),
        new ColorOption("Sky", new UnityEngine.Color(0.36f, 0.74f, 0.95f, 1f)),
        new ColorOption("Coral", new UnityEngine.Color(0.95f, 0.42f, 0.34f, 1f)),
        new ColorOption("Gaming", new UnityEngine.Color(0.92f, 0.34f, 0.92f, 1f))
    };

    /// <summary>
    /// Must match the position of the last palette entry; ResolveColor never reads that entry's
    /// stored Value and computes a cycling colour instead.
    /// </summary>
    public const int GamingColorIndex = 11;

    public static bool HasPendingOnlineMatch { get; set; }
    public static string LobbyId { get; set; } = string.Empty;
    public static string RoomCode { get; set; } = string.Empty;
    public static int RoundCount { get; set; } = 3;
    public static bool IsDebugLoadoutEnabled { get; set; }
    public static bool IsHost { get; set; }
    public static string LocalPlayerId { get; set; } = string.Empty;

    private static readonly List<PlayerInfo> players = new List<PlayerInfo>();
    public static IReadOnlyList<PlayerInfo> Players => players;
    public static IReadOnlyList<ColorOption> AvailableColors => ColorOptions;

    public static bool IsGamingColorIndex(int colorIndex) => colorIndex == GamingColorIndex;

    /// <summary>
    /// Out-of-range indices such as -1 or 12 give white instead of throwing.
    /// </summary>
    public static UnityEngine.Color ResolveColor(int colorIndex)
    {
        if (colorIndex < 0 || colorIndex >= ColorOptions.Count)
        {
            return UnityEngine.Color.white;
        }

        if (!IsGamingColorIndex(colorIndex))
        {
            return ColorOptions[colorIndex].Value;
        }

        return GetGamingColor(UnityEngine.Time.unscaledTime);
    }

    /// <summary>
    /// The hue wraps every 1/0.35 ≈ 2.86 seconds; for example, time 2 gives 0.7 after Repeat.
    /// ResolveColor passes unscaled time, so the cycle keeps going while timeScale is zero.
    /// </summary>
    public static UnityEngine.Color GetGamingColor(float time)
    {
        UnityEngine.Color color = UnityEngine.Color.HSVToRGB(UnityEngine.Mathf.Repeat(time * 0.35f, 1f), 0.95f, 1f);
        color.a = 1f;
        return color;
    }

    public static void Reset()
    {
        HasPendingOnlineMatch = false;
        LobbyId = string.Empty;
        RoomCode = string.Empty;
        RoundCount = 3;
        IsDebugLoadoutEnabled = false;
        IsHost = false;
        LocalPlayerId = string.Empty;
        players.Clear();
    }

    /// <summary>
    /// Replaces the list in the caller's order; a null sequence leaves it empty, and a null id is
    /// stored as an empty string.
    /// </summary>
    public static void SetPlayers(IEnumerable<PlayerInfo> orderedPlayers, string localPlayerId)
    {
        players.Clear();

        if (orderedPlayers != null)
        {
            players.AddRange(orderedPlayers);
        }

        LocalPlayerId = localPlayerId ?? string.Empty;
    }
}
