/*
 * Immutable value carrying one HUD prompt: its texts, an optional key, a priority and an accent
 * colour. HasActionKey applies the same non-blank test DrawContext uses to choose its key-cap
 * layout.
 */
using UnityEngine;

namespace DradeRa.UI
{
    public readonly struct GameplayHudPrompt
    {
        public GameplayHudPrompt(string title, string detail, string key, string action, int priority, Color accent)
        {
            Title = title;
            Detail = detail;
            Key = key;
            Action = action;
            Priority = priority;
            Accent = accent;
        }

        public string Title { get; }
        public string Detail { get; }
        public string Key { get; }
        public string Action { get; }
        public bool HasActionKey => !string.IsNullOrWhiteSpace(Key);
        public int Priority { get; }
        public Color Accent { get; }
    }
}
