using System.Windows.Input;
using VeltaRio.Configuration;

namespace VeltaRio.Input;

/// <summary>
/// The gesture in effect for each action: the user's stored override, else the default. Gestures
/// are the text <see cref="Format"/> makes, so a key press and a binding compare as strings.
/// </summary>
public sealed class KeyBindingResolver
{
    private readonly Dictionary<AppAction, string?> _gestures = [];

    /// <param name="overrides">The stored differences from the defaults; a null value unbinds the
    /// action.</param>
    public KeyBindingResolver(IReadOnlyDictionary<AppAction, string?> overrides)
    {
        foreach ((AppAction action, string? gesture) in AppDefaults.DefaultKeyBindings)
        {
            _gestures[action] = overrides.TryGetValue(action, out string? bound) ? bound : gesture;
        }
    }

    /// <summary>The gesture bound to <paramref name="action"/>, or null when it is unbound.</summary>
    public string? GetGesture(AppAction action) => _gestures.GetValueOrDefault(action);

    /// <summary>The action bound to the pressed key with the modifiers held, if any.</summary>
    public bool TryResolve(ModifierKeys modifiers, Key key, out AppAction action)
    {
        string gesture = Format(modifiers, key);
        foreach ((AppAction candidate, string? bound) in _gestures)
        {
            if (bound == gesture)
            {
                action = candidate;
                return true;
            }
        }

        action = default;
        return false;
    }

    /// <summary>True for a key that only modifies another: Ctrl, Shift, Alt or Win, left or right.</summary>
    public static bool IsModifierKey(Key key) => key is Key.LeftCtrl or Key.RightCtrl
        or Key.LeftShift or Key.RightShift or Key.LeftAlt or Key.RightAlt or Key.LWin or Key.RWin;

    /// <summary>A gesture's text, modifiers in the order Ctrl, Alt, Shift, Win: "Ctrl+Shift+Left".</summary>
    public static string Format(ModifierKeys modifiers, Key key)
    {
        List<string> parts = [];
        if (modifiers.HasFlag(ModifierKeys.Control)) parts.Add("Ctrl");
        if (modifiers.HasFlag(ModifierKeys.Alt)) parts.Add("Alt");
        if (modifiers.HasFlag(ModifierKeys.Shift)) parts.Add("Shift");
        if (modifiers.HasFlag(ModifierKeys.Windows)) parts.Add("Win");
        parts.Add(key.ToString());
        return string.Join("+", parts);
    }
}
