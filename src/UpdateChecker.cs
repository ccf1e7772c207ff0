/*
 * Checks once, on a background thread, whether a newer version of the mod is published, and if one
 * is, draws a notice box near the top-right corner. Start posts a GraphQL query and reads the
 * version of the first returned node. Only when IsNewer finds that version greater than the
 * current one is it stored in _latest, the one field shared between the worker thread and the GUI
 * thread. OnGUI must run inside an IMGUI callback and draws nothing until _latest is set. A click
 * on the box opens the mod page, while a click on its close mark only hides it; either way the
 * notice stays dismissed for the session.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using UnityEngine;

namespace QuestTracker;

/// <summary>
/// One GraphQL call against the Nexus v2 API comparing the published version against our own.
/// A newer one is a single clickable line on screen that opens the mod page.
/// </summary>
internal sealed class UpdateChecker
{
    private const int MegabonkGameId = 7674;
    private const string Api = "https://api.nexusmods.com/v2/graphql";

    private readonly string _modName;
    private readonly int _modId;
    private readonly string _current;
    /// <summary>
    /// Stacks several notices: each slot moves the box 70 units further down, so slot 1 sits at y
    /// 160.
    /// </summary>
    private readonly int _slot;
    private readonly Func<bool> _arabic;
    private readonly Func<string, string> _visual;
    /// <summary>
    /// Written by the worker thread and read by OnGUI on the main thread.
    /// </summary>
    private volatile string _latest;
    private bool _dismissed;
    private GUIStyle _style;
    private GUIStyle _close;
    private Texture2D _bg;

    public UpdateChecker(string modName, int modId, string currentVersion, int slot, Func<bool> arabic, Func<string, string> visual)
    {
        _modName = modName; _modId = modId; _current = currentVersion; _slot = slot; _arabic = arabic; _visual = visual;
    }

    private string Url => $"https://www.nexusmods.com/megabonk/mods/{_modId}?tab=files";

    public void Start(Action<string> log)
    {
        // The blocking network calls run on their own background thread, so the game never waits
        // on them and the thread does not keep the process alive.
        new Thread(() =>
        {
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                // The user agent carries the mod name and its version.
                http.DefaultRequestHeaders.UserAgent.ParseAdd(_modName.Replace(" ", "") + "/" + _current);
                var body = "{\"query\":\"{ legacyMods(ids: [{gameId: " + MegabonkGameId + ", modId: " + _modId + "}]) { nodes { version } } }\"}";
                // QUESTTRACKER_UPDATE_API, when set, points the check at another address.
                using var res = http.PostAsync(Environment.GetEnvironmentVariable("QUESTTRACKER_UPDATE_API") ?? Api, new StringContent(body, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
                using var doc = JsonDocument.Parse(res.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                var nodes = doc.RootElement.GetProperty("data").GetProperty("legacyMods").GetProperty("nodes");
                // A missing property throws, which ends in the catch below: the failure is logged
                // and _latest stays null.
                if (nodes.GetArrayLength() == 0) return; // not on Nexus
                var latest = nodes[0].GetProperty("version").GetString();
                if (IsNewer(latest, _current)) { _latest = latest; log($"{_modName} {latest} is available on Nexus (you have {_current})."); }
            }
            catch (Exception e) { log("Update check skipped: " + e.Message); }
        })
        { IsBackground = true, Name = "UpdateChecker" }.Start();
    }

    private static bool IsNewer(string latest, string current)
    {
        // Example: "v1.2.3-beta" trims to "1.2.3" before parsing. A string that cannot be parsed
        // gives null, and IsNewer then returns false, so no notice is shown.
        Version Parse(string v) { v = (v ?? "").Trim().TrimStart('v', 'V'); var i = v.IndexOfAny(new[] { '-', '+', ' ' }); if (i > 0) v = v.Substring(0, i); return Version.TryParse(v, out var p) ? p : null; }
        var a = Parse(latest); var b = Parse(current);
        return a != null && b != null && a > b;
    }

    public void OnGUI(bool show)
    {
        if (_latest == null || _dismissed || !show) return;
        EnsureStyles();

        // Layout uses a 1080-tall reference space scaled by screen height, clamped to 0.75–2.5; a
        // 2160-high screen gives s = 2. Dividing the width by s keeps the box 20 units from the
        // right edge after scaling.
        var s = Mathf.Clamp(Screen.height / 1080f, 0.75f, 2.5f);
        var prev = GUI.matrix;
        GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(s, s, 1f));
        try
        {
            float w = 420f, h = 60f;
            float x = Screen.width / s - w - 20f, y = 90 + _slot * 70;
            var rect = new Rect(x, y, w, h);

            bool ar = _arabic();
            var text = ar ? $"تحديث جديد: {_modName} {_latest}" : $"{_modName} {_latest} is out on Nexus";
            var hint = ar ? $"عندك {_current}. اضغط هنا لفتح صفحة المود." : $"You have {_current}. Click here to open the mod page.";
            var ev = Event.current;
            var closeRect = new Rect(rect.xMax - 30f, rect.y + 6f, 24f, 24f);
            // The click is handled before drawing, and ev.Use consumes it so nothing underneath
            // receives it.
            if (ev.type == EventType.MouseDown && ev.button == 0 && rect.Contains(ev.mousePosition))
            {
                if (closeRect.Contains(ev.mousePosition)) _dismissed = true;
                else { Application.OpenURL(Url); _dismissed = true; }
                ev.Use();
            }

            GUI.DrawTexture(rect, _bg);
            var lineRect = new Rect(rect.x + 12f, rect.y + 6f, rect.width - 50f, h - 36f);
            // Arabic text is right-aligned and passed through _visual before it is drawn.
            _style.alignment = ar ? TextAnchor.MiddleRight : TextAnchor.MiddleLeft;
            _style.fontStyle = FontStyle.Bold;
            _style.normal.textColor = new Color(1f, 0.82f, 0.25f);
            GUI.Label(lineRect, ar ? _visual(text) : text, _style);
            _style.fontStyle = FontStyle.Normal;
            _style.normal.textColor = Color.white;
            GUI.Label(new Rect(lineRect.x, lineRect.y + 24f, lineRect.width, h - 36f), ar ? _visual(hint) : hint, _style);

            GUI.Label(closeRect, "x", _close);
        }
        finally { GUI.matrix = prev; }
    }

    private void EnsureStyles()
    {
        // Styles are built lazily here because GUI.skin is only usable during OnGUI.
        if (_style != null && _bg != null) return;
        _bg = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
        _bg.SetPixel(0, 0, new Color(0.07f, 0.08f, 0.1f, 0.92f));
        _bg.Apply();
        _style = new GUIStyle(GUI.skin.label) { fontSize = 15, wordWrap = false, richText = false };
        _close = new GUIStyle(GUI.skin.label) { fontSize = 20, alignment = TextAnchor.MiddleCenter };
        _close.normal.textColor = new Color(0.8f, 0.8f, 0.85f);
    }
}
