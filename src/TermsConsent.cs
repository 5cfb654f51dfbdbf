using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;

namespace Selbevan.Client;

/// The two checkboxes a new commander ticks before the server accepts a profile — Nutzungsbedingungen and
/// the age confirmation. The current legal version travels with the form; a save that raced a republish
/// comes back TERMS_VERSION_OUTDATED and the caller runs `Outdated`.
public sealed class TermsConsent
{
    /// How long a fetched version stays the one submitted unchecked.
    const float FreshSeconds = 240f;

    public readonly VisualElement Root;
    public bool Terms { get; private set; }
    public bool Age { get; private set; }
    public bool Complete => Terms && Age;
    public string Version { get; private set; } = "";

    /// Raised whenever a tick changes or the form is reset.
    public event Action Changed;

    private readonly Func<ApiClient> api;
    private readonly VisualElement termsMark;
    private readonly VisualElement ageMark;
    /// <summary>
    /// Starts far in the past so the first Check always counts the version as stale.
    /// </summary>
    private float versionAt = -1000f;

    public TermsConsent(Func<ApiClient> api)
    {
        this.api = api;
        Root = K.Col("mt-18", "mb-4");
        termsMark = Row(I18n.T("auth.acceptTerms"), () => { Terms = !Terms; Show(); });
        var legal = Ui.In(K.Row("mb-8"), Root);
        // The links sit under the boxes, aligned with their wordings rather than the box column.
        legal.style.marginLeft = 30;
        legal.style.flexWrap = Wrap.Wrap;
        Ui.In(Link(I18n.T("ui.legal.terms"), "agb"), legal);
        Ui.In(K.Text("\u00b7", "c-3", "t-12", "ml-8", "mr-8"), legal);
        Ui.In(Link(I18n.T("ui.legal.privacy"), "datenschutz"), legal);
        ageMark = Row(I18n.T("auth.ageConfirm"), () => { Age = !Age; Show(); });
        Show();
        // Fire and forget: the form is usable before the version arrives, and Check reads it again
        // if it is still empty.
        _ = Load();
    }

    public void Reset()
    {
        Terms = Age = false;
        Show();
    }

    /// False when no version could be read (offline); callers treat that as "try again later", not as
    /// "nothing to accept".
    public async Task<bool> Load()
    {
        var worth = await api().LegalVersion();
        // Version and versionAt are read by Check and the UI, so they are written back on the main
        // thread.
        await Awaiters.MainThread;
        if (string.IsNullOrEmpty(worth))
        {
            // An earlier version stays usable when a refresh fails; only a form that never read
            // one reports false.
            return Version.Length > 0;
        }
        Version = worth;
        versionAt = Time.unscaledTime;
        return true;
    }

    /// The code to show, or null when the form may be submitted. A missing or stale version is read again
    /// first; a version that moved since it was shown resets the ticks.
    public async Task<string> Check()
    {
        if (!Terms)
        {
            return "TERMS_NOT_ACCEPTED";
        }
        if (!Age)
        {
            return "AGE_NOT_CONFIRMED";
        }
        var shown = Version;
        // Snapshot before reloading: a version read while the ticks stood differs from the one now
        // in force. A first read (shown empty) cannot count as a change, so only a known earlier
        // version can reset the ticks.
        if (shown.Length == 0 || Time.unscaledTime - versionAt > FreshSeconds)
        {
            await Load();
        }
        // Load keeps an earlier version when the read fails, so this only trips when none was ever
        // read.
        if (Version.Length == 0)
        {
            return "SERVER_BUSY";
        }
        // Ticks given against an older wording no longer count; both are cleared so the commander
        // ticks again against the new version.
        if (shown.Length > 0 && shown != Version)
        {
            Reset();
            return "TERMS_VERSION_OUTDATED";
        }
        return null;
    }

    /// The server refused the tick as outdated — reset and name the version now in force.
    public async Task Outdated()
    {
        // Ticks are cleared before the reload so a new version never inherits old consent.
        Reset();
        await Load();
    }

    public void DevTick(bool terms, bool age)
    {
        Terms = terms;
        Age = age;
        Show();
    }

    private void Show()
    {
        termsMark.style.visibility = Terms ? Visibility.Visible : Visibility.Hidden;
        ageMark.style.visibility = Age ? Visibility.Visible : Visibility.Hidden;
        // Fires after every change, including Reset, so listeners can enable or disable submit
        // from Complete.
        Changed?.Invoke();
    }

    /// Box and wording toggle together; a click on the box itself is left to the box's own handler.
    private VisualElement Row(string text, Action toggle)
    {
        var row = Ui.In(K.Row("mt-4", "mb-4"), Root);
        // At least 44 high so the whole row stays an easy touch target.
        row.style.minHeight = 44;
        row.style.alignItems = Align.Center;
        var box = Ui.In(CheckBox(toggle, out var mark), row);
        // Kept out of keyboard focus; the row's click handler does the toggling.
        box.focusable = false;
        Ui.In(K.Text(text, "c-2", "t-12", "wrap", "grow", "ml-8"), row);
        // A click on the box runs the box's own toggle; toggling here too would flip the state
        // twice and leave it unchanged.
        row.RegisterCallback<ClickEvent>(e =>
        {
            if (e.target != box)
            {
                toggle();
            }
        });
        return mark;
    }

    private static VisualElement Link(string text, string page)
    {
        var link = new Button(() => Application.OpenURL(SelbevanApp.LegalUrl(page))) { text = text };
        // Without the default button class the link draws as plain text.
        link.RemoveFromClassList("unity-button");
        link.AddToClassList("a-link");
        link.style.backgroundColor = Color.clear;
        link.style.borderTopWidth = link.style.borderBottomWidth =
            link.style.borderLeftWidth = link.style.borderRightWidth = 0;
        link.style.paddingLeft = link.style.paddingRight = 0;
        link.style.minHeight = 32;
        link.style.color = Theme.Accent;
        link.style.fontSize = 12;
        link.style.unityTextAlign = TextAnchor.MiddleLeft;
        return link;
    }

    /// The shared checkbox: a styled button whose `mark` child, a check icon, shows the ticked state.
    public static Button CheckBox(Action toggle, out VisualElement mark)
    {
        var box = new Button(toggle);
        box.RemoveFromClassList("unity-button");
        box.style.height = box.style.minWidth = 22;
        box.style.width = 22;
        box.style.flexShrink = 0;
        box.style.paddingLeft = box.style.paddingRight = box.style.paddingTop = box.style.paddingBottom = 0;
        box.style.marginLeft = box.style.marginRight = box.style.marginTop = box.style.marginBottom = 0;
        box.style.borderLeftWidth = box.style.borderRightWidth =
            box.style.borderTopWidth = box.style.borderBottomWidth = 1;
        box.style.borderLeftColor = box.style.borderRightColor =
            box.style.borderTopColor = box.style.borderBottomColor = new Color(1, 1, 1, 0.5f);
        box.style.borderTopLeftRadius = box.style.borderTopRightRadius =
            box.style.borderBottomLeftRadius = box.style.borderBottomRightRadius = 6;
        box.style.backgroundColor = new Color(1, 1, 1, 0.08f);
        box.style.alignItems = Align.Center;
        box.style.justifyContent = Justify.Center;
        mark = Ui.In(K.Icon("check", 14, Theme.Accent), box);
        return box;
    }
}
