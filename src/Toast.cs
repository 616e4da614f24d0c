/*
 * Shows one message on screen for a set realtime span. Show replaces the current text, sets its
 * expiry and logs it. Draw reads Event.current, so it must be called during GUI event handling.
 */
using UnityEngine;

namespace GungeonOnline;

// Brief on-screen message, to see netplay state without the log window open.
public static class Toast
{
    private static string text = "";
    private static float until;
    /// <summary>
    /// Both styles are built lazily on the first draw, because GUI.skin is only usable inside GUI
    /// event handling.
    /// </summary>
    private static GUIStyle style;
    private static GUIStyle shadow;

    public static void Show(string message, float seconds)
    {
        text = message;
        until = Time.realtimeSinceStartup + seconds;
        Plugin.Log.LogInfo("[on screen] " + message);
    }

    public static void Draw()
    {
        // Drawing happens only on Repaint events, and stops once the text is empty or past its
        // expiry.
        if (text.Length == 0 || Time.realtimeSinceStartup > until || Event.current.type != EventType.Repaint) return;
        if (style == null)
        {
            style = new GUIStyle(GUI.skin.label);
            // The font scales with screen height: 1080 pixels gives 30, and anything under 720
            // stays at 20.
            style.fontSize = Mathf.Max(20, Screen.height / 36);
            style.fontStyle = FontStyle.Bold;
            style.alignment = TextAnchor.UpperCenter;
            style.wordWrap = true;
            style.normal.textColor = new Color(0.95f, 0.78f, 0.35f);
            shadow = new GUIStyle(style);
            shadow.normal.textColor = new Color(0f, 0f, 0f, 0.85f);
        }
        var rect = new Rect(Screen.width * 0.15f, Screen.height * 0.12f, Screen.width * 0.7f, Screen.height * 0.2f);
        // The shadow is drawn first, offset by 2 pixels, so the main text sits on top of it.
        GUI.Label(new Rect(rect.x + 2f, rect.y + 2f, rect.width, rect.height), text, shadow);
        GUI.Label(rect, text, style);
    }
}
