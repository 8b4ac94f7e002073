/*
 * Holds the phone app's shared state, its refresh entry points and the layout helpers the rest of
 * the class builds on. RefreshIfChanged is the per-call entry: it builds the deferred UI once on
 * the first open, then calls Refresh only when the phone has just opened or the mod's
 * DashboardRevision has moved. Refresh hands off to the finished or custom UI when either is
 * ready. Otherwise it restyles the fallback controls from mod settings and re-renders the dealer
 * tabs. Buttons made by Button are stored by id in _buttons so Refresh and SetState can restyle
 * them later, and every click runs its callback followed by Refresh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using S1API.PhoneApp;
using S1API.UI;
using S1API.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NightlyDealerReports;

// Phone presentation only. Tracking, categorization, durable memory and report delivery remain in NightlyDealerReportsMod.
public sealed partial class DealerReportsPhoneApp : PhoneApp
{
    /// <summary>
    /// Palette shared by all layouts, as RGBA in the 0..1 range; most panel inks have alpha just
    /// under 1 so what lies behind shows faintly.
    /// </summary>
    private static readonly Color Navy = new(0.007f, 0.036f, 0.045f, 0.98f);
    private static readonly Color CardInk = new(0.015f, 0.088f, 0.095f, 0.93f);
    private static readonly Color RowInk = new(0.015f, 0.123f, 0.13f, 0.96f);
    private static readonly Color Teal = new(0.10f, 0.74f, 0.55f, 1f);
    private static readonly Color BrightTeal = new(0.20f, 0.96f, 0.84f, 1f);
    private static readonly Color Gold = new(1f, 0.78f, 0.17f, 1f);
    private static readonly Color White = new(0.97f, 0.985f, 1f, 1f);
    private static readonly Color Muted = new(0.74f, 0.85f, 0.89f, 1f);
    private static readonly Color Off = new(0.035f, 0.17f, 0.235f, 1f);
    private static readonly Color DividerColor = new(0.08f, 0.66f, 0.57f, 0.72f);
    private static readonly Color Lime = new(0.61f, 0.98f, 0.16f, 1f);
    private static readonly Color Violet = new(0.65f, 0.30f, 0.94f, 1f);
    private static readonly Color Alarm = new(1f, 0.31f, 0.35f, 1f);
    /// <summary>
    /// Static caches with case-insensitive keys, so they are shared by every instance and outlive a
    /// single phone session.
    /// </summary>
    private static readonly Dictionary<string, Sprite> Portraits = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Texture2D> PortraitTextures = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Pairs each display name with the file stem of its portrait artwork.
    /// </summary>
    private static readonly (string name, string file)[] PortraitNames =
    {
        ("Benji Coleman", "BenjiColeman"), ("Molly Presley", "MollyPresley"), ("Brad Crosby", "BradCrosby"),
        ("Jane Lucero", "JaneLucero"), ("Wei Long", "WeiLong"), ("Leo Rivers", "LeoRivers")
    };
    private int _customDailyRange = 7;
    /// <summary>
    /// Both start at -1, which no real measured width or height can be.
    /// </summary>
    private float _customWidth = -1f, _customHeight = -1f;
    private readonly Dictionary<string, GameObject> _customObjects = new(StringComparer.Ordinal);
    private readonly Dictionary<CustomTab, (Button Button, Sprite Normal, Sprite Active)> _customNav = new();
    private readonly List<GameObject> _customChartObjects = new();
    private readonly List<Button> _customRangeButtons = new();
    private string _customChartDealer = "";
    private int _customLastRevision = -1;
    private float _finishedWidth = -1f, _finishedHeight = -1f;
    private readonly Dictionary<string, GameObject> _finishedObjects = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Color> _finishedOriginalColors = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Color> _finishedOriginalTextColors = new(StringComparer.Ordinal);
    /// <summary>
    /// Expanded state per key; lookups ignore case, unlike the ordinal-keyed object maps above it.
    /// </summary>
    private readonly Dictionary<string, bool> _finishedExpanded = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<GameObject> _finishedInventoryInstances = new();
    private readonly List<GameObject> _finishedActivityInstances = new();
    private readonly List<GameObject> _finishedExtraBars = new();
    private readonly List<GameObject> _finishedExtraLabels = new();
    private string _finishedInventorySignature = "";
    private string _finishedActivitySignature = "";
    private string _finishedGraphDealer = "";
    private int _finishedInventoryRevision = -1, _finishedActivityRevision = -1, _finishedGraphRevision = -1;
    private string _finishedGraphRange = "";
    private readonly Dictionary<int, Vector2> _finishedAuthoredTimePositions = new();

    /// <summary>
    /// Filled by Button and read by SetState and Refresh. _outlines gets an entry only for buttons
    /// created with a border color, so its lookups may miss.
    /// </summary>
    private readonly Dictionary<string, (Button Button, Text Label)> _buttons = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Outline> _outlines = new(StringComparer.Ordinal);
    /// <summary>
    /// Rebuilt on each fallback Refresh in the order the dashboard returns dealers.
    /// </summary>
    private readonly List<string> _dealerKeys = new();
    private float _transitionDirection = 1f;
    private string _portraitShownFor = "";
    /// <summary>
    /// Set at the end of Refresh and compared against DashboardRevision in RefreshIfChanged, so
    /// nothing redraws until the mod reports a new revision.
    /// </summary>
    private int _lastRenderedRevision = -1;
    private readonly DealerHomeBadge _homeBadge = new();
    private string _selectedDealerKey = "";
    private string _inventorySignature = "";
    private string _summaryInventorySignature = "";
    private readonly List<GameObject> _summaryInventoryRows = new();
    private readonly HashSet<string> _expandedProducts = new(StringComparer.OrdinalIgnoreCase);
    private string _dealerMenuSignature = "";
    private readonly List<string> _dealerMenuButtonIds = new();
    private readonly List<GameObject> _inventoryRows = new();
    private readonly List<GameObject> _soldRows = new();
    private readonly List<GameObject> _summarySoldRows = new();
    private readonly Dictionary<string, Sprite> _knownProductIcons = new(StringComparer.OrdinalIgnoreCase);
    private string _soldSignature = "";
    private string _summarySoldSignature = "";
    private static readonly Dictionary<string, Sprite> _customSprites = new(StringComparer.Ordinal);
    private static readonly List<Texture2D> _customTextures = new();

    /// <summary>
    /// Delegates to the badge helper, passing this app so the badge can attach to it.
    /// </summary>
    public void RefreshHomeBadge(int unreadCount) => _homeBadge.Refresh(this, unreadCount);

    public void RefreshIfChanged()
    {
        // Runs only while the phone is open, a container is waiting and no build has been tried or
        // is running. The attempted flag is set before building, so a build that throws is not
        // retried on every later call.
        if (IsOpen() && _deferredUiContainer != null && !_deferredUiAttempted && !_deferredUiBuilding)
        {
            _deferredUiAttempted = true; _deferredUiBuilding = true;
            // Kept in a local because the finally block clears the field.
            GameObject container = _deferredUiContainer;
            UiStartupStage("FIRST_OPEN_BUILD_BEGIN");
            try {
                MelonLogger.Msg("DealerReports 2.8.10: first phone open; creating finished UI now.");
                BuildPhoneUiOnFirstOpen(container);
                UiStartupStage("FIRST_OPEN_BUILD_COMPLETE");
            } catch (Exception ex) { UiStartupStage($"FIRST_OPEN_BUILD_MANAGED_EXCEPTION_{ex.GetType().Name}"); MelonLogger.Error("DealerReports deferred UI initialization failed: " + ex); }
            finally { _deferredUiBuilding = false; _deferredUiContainer = null; }
        }
        // A closed phone resets _wasOpen, so the next open counts as a fresh open and forces a
        // Refresh.
        if (!IsOpen())
        {
            _wasOpen = false;
            return;
        }
        NightlyDealerReportsMod? m = NightlyDealerReportsMod.Current;
        // Redraws on a fresh open or a changed revision; with no mod instance, nothing is drawn.
        if (m != null && (!_wasOpen || _lastRenderedRevision != m.DashboardRevision)) Refresh();
    }

    public void Refresh()
    {
        // The finished UI takes precedence over the custom UI. Either one ends the method before
        // any fallback control is touched.
        if (_finishedUiReady) { RefreshFinishedUi(); return; }
        if (_customUiReady) { RefreshCustomUi(); return; }
        NightlyDealerReportsMod? m = NightlyDealerReportsMod.Current;
        if (m == null) return;
        bool open = IsOpen();
        // On the closed-to-open transition this verifies state, returns to the Overview tab,
        // collapses the dealer menu and preselects the first dealer with an unread report, if
        // there is one.
        if (open && !_wasOpen) { m.PhoneVerifyOnOpen(); _tab = ActiveTab.Overview; _dealerMenuExpanded = false; if (_tab == ActiveTab.Overview && m.PhoneFirstUnreadDealer.Length > 0) _selectedDealerKey = m.PhoneFirstUnreadDealer; }
        _wasOpen = open;
        // The tracking caption has three states: OFF when disabled, ON once tracking is active,
        // and STARTING while it is enabled but not yet active.
        SetState("NDR.Tracking", m.PhoneTrackingEnabled,
            !m.PhoneTrackingEnabled ? "OFF" : m.IsTrackingActive ? "ON" : "STARTING");
        SetState("NDR.Reports", m.ClockReportsEnabled);
        SetState("NDR.IncludeEmpty", m.IncludeZeroSaleDealers);
        SetState("NDR.Customer", m.IncludeCustomerSales);
        SetState("NDR.Notifications", m.AlertsEnabled);
        SetState("NDR.PhoneSound", m.PhoneSoundEnabled);
        // One button per report cadence in hours. The selected one is gold with a navy label and a
        // check prefix; for example, a cadence of 6 makes NDR.Cadence6 read "✓ 6H".
        foreach (int h in new[] { 1, 6, 12, 24 })
        {
            string id = "NDR.Cadence" + h, state = m.SelectedCadence == h ? "✓ " : "";
            SetState(id, m.SelectedCadence == h, state + h + "H", m.SelectedCadence == h ? Gold : Off);
            if (_buttons.TryGetValue(id, out var cad)) cad.Label.color = m.SelectedCadence == h ? Navy : White;
            if (_outlines.TryGetValue(id, out Outline cadOutline)) cadOutline.effectColor = m.SelectedCadence == h ? Gold : DividerColor;
        }
        if (_timeText != null) _timeText.text = m.SelectedDailyTime;
        if (_stockThresholdText != null) _stockThresholdText.text = m.LowStockThreshold + " units";
        // Stepper glyphs are rewritten on every refresh, so the labels stay correct whatever text
        // the buttons were created with.
        if (_buttons.TryGetValue("NDR.StockMinus", out var sm)) sm.Label.text = "−";
        if (_buttons.TryGetValue("NDR.StockPlus", out var sp)) sp.Label.text = "+";
        if (_buttons.TryGetValue("NDR.StockMinusFive", out var sm5)) sm5.Label.text = "−5";
        if (_buttons.TryGetValue("NDR.StockPlusFive", out var sp5)) sp5.Label.text = "+5";

        // The time-of-day steppers only apply to the 24-hour cadence. For any other cadence they
        // are disabled and drawn in muted colors, and the time panel switches to a darker tint.
        bool daily = m.SelectedCadence == 24;
        if (_timePanel != null && _timePanel.GetComponent<Image>() is Image tp) tp.color = daily ? new Color(0.047f, 0.195f, 0.265f, 0.99f) : new Color(0.045f, 0.12f, 0.18f, 0.93f);
        foreach ((string id, string glyph) in new[] { ("NDR.HourMinus", "-"), ("NDR.HourPlus", "+"), ("NDR.MinuteMinus", "-"), ("NDR.MinutePlus", "+") })
            if (_buttons.TryGetValue(id, out (Button Button, Text Label) tb))
            {
                tb.Button.interactable = daily; tb.Label.text = glyph;
                tb.Label.color = daily ? White : Muted;
                if (tb.Button.image != null) tb.Button.image.color = daily ? Off : CardInk;
            }
        if (_buttons.TryGetValue("NDR.Test", out var test))
        {
            test.Label.text = "REFRESH DASHBOARD NOW";
            if (test.Button.image != null) test.Button.image.color = Teal;
        }
        if (_summary != null) _summary.text = m.PhoneSummary;
        // Status lines are cut to fixed lengths so they fit their rows; see Short for how a cut is
        // made.
        if (_tracking != null) _tracking.text = Short(m.PhoneTrackingStatus, 76);
        if (_callbacks != null) _callbacks.text = Short(m.PhoneDiagnosticCounts, 92);
        if (_schedule != null) _schedule.text = Short(m.PhoneScheduleStatus, 145);
        if (_notice != null) _notice.text = Short(m.PhoneNotice, 100);

        ApplySelectedTab();
        List<DealerDashboardView> dealers = m.PhoneDealerDashboard();
        // If the remembered dealer is missing, the first dealer is selected instead. Viewing
        // Activity or Inventory marks that dealer's report or stock as read, and the dashboard is
        // then fetched again so the rows show the new read state.
        if (open && dealers.Count > 0) { if (dealers.FindIndex(d => d.Key == _selectedDealerKey) < 0) _selectedDealerKey = dealers[0].Key; if (_tab == ActiveTab.Activity) m.PhoneMarkReportRead(_selectedDealerKey); if (_tab == ActiveTab.Inventory) m.PhoneMarkStockRead(_selectedDealerKey); dealers = m.PhoneDealerDashboard(); }
        _dealerKeys.Clear(); _dealerKeys.AddRange(dealers.Select(d => d.Key));
        // The NEW tags follow the mod's global unread counts, not the selected dealer.
        int unreadReports = m.PhoneUnreadReports, unreadStock = m.PhoneUnreadLowStock;
        if (_activityNew != null) _activityNew.text = unreadReports > 0 ? "NEW" : "";
        if (_inventoryNew != null) _inventoryNew.text = unreadStock > 0 ? "NEW" : "";

        // Menus are refreshed first, then each tab. The revision is recorded afterwards, so
        // RefreshIfChanged stays idle until the mod changes something.
        RefreshDealerMenus(dealers);
        RefreshDealerDashboard(m, dealers);
        RefreshInventoryTab(m, dealers);
        RefreshSummaryTab(m, dealers);
        _lastRenderedRevision = m.DashboardRevision;

        // The layout is logged once, the first time the content is taller than 900px and the
        // viewport taller than 200px. Until both hold, the check repeats on every refresh, and any
        // error during measurement is swallowed.
        if (!_layoutLogged && _scrollContent != null && _scrollView != null)
        {
            try
            {
                float contentH = _scrollContent.rect.height, viewH = _scrollView.GetComponent<RectTransform>().rect.height;
                if (contentH > 900f && viewH > 200f) { _layoutLogged = true; MelonLogger.Msg($"DealerReports UI layout: scroll content {contentH:0}px / viewport {viewH:0}px; card count=4."); }
            }
            catch { }
        }
    }

    /// <summary>
    /// Resets open tracking and stops any running transition. It also restores full portrait
    /// opacity and moves the hero back to x = 0 while keeping its y.
    /// </summary>
    protected override void OnPhoneClosed() { _wasOpen = false; _transitionActive = false; if (_portraitFade != null) _portraitFade.alpha = 1f; if (_heroRect != null) { Vector2 p = _heroRect.anchoredPosition; _heroRect.anchoredPosition = new Vector2(0f, p.y); } }

    /// <summary>
    /// Unknown ids are ignored. The caption defaults to ON or OFF, an active tab button gets a navy
    /// label, and the tint defaults to green when active and Off when inactive.
    /// </summary>
    private void SetState(string id, bool active, string? caption = null, Color? tint = null)
    {
        if (!_buttons.TryGetValue(id, out var b)) return;
        b.Label.text = caption ?? (active ? "ON" : "OFF");
        b.Label.color = active && id.StartsWith("NDR.Tab", StringComparison.Ordinal) ? Navy : (active ? White : Muted);
        if (b.Button.image != null) b.Button.image.color = tint ?? (active ? new Color(0.06f, 0.63f, 0.34f, 1f) : Off);
    }

    /// <summary>
    /// Fixed height of 39 and font size 19 for the hour and minute steppers.
    /// </summary>
    private void SmallTimeButton(string id, Transform parent, float x1, float x2, float top, Action callback)
        => Button(id, parent, x1, x2, top, 39, 19, callback);

    /// <summary>
    /// Anchors the object to the parent's top edge, spanning fractions x1..x2 of its width, and
    /// places it top pixels down with the given height. For example, top 10 and height 30 give
    /// offsets of -40 and -10 on y.
    /// </summary>
    private static void Place(GameObject go, float x1, float x2, float top, float height)
    {
        RectTransform r = go.GetComponent<RectTransform>();
        r.anchorMin = new Vector2(x1, 1f); r.anchorMax = new Vector2(x2, 1f); r.pivot = new Vector2(.5f, 1f);
        r.offsetMin = new Vector2(0f, -top - height); r.offsetMax = new Vector2(0f, -top);
    }

    /// <summary>
    /// Builds a label strip 21px tall near the row's top, with the value text filling the row from
    /// 22px down to h. It returns the empty value text for the caller to fill.
    /// </summary>
    private Text DataRow(Transform parent, string label, float top, float h, Color color)
    {
        GameObject row = UIFactory.Panel("DealerReports.DataRow." + label, parent, RowInk);
        Place(row, .04f, .96f, top, h);
        Text("DealerReports.DataLabel." + label, label, row.transform, .035f, .94f, 1f, 21f, 17, BrightTeal, FontStyle.Bold);
        return Text("DealerReports.DataValue." + label, "", row.transform, .035f, .96f, 22f, h - 22f, 19, color);
    }

    /// <summary>
    /// Registering under an existing id overwrites the earlier entry in _buttons.
    /// </summary>
    private void Button(string id, Transform parent, float x1, float x2, float top, float height, int fontSize, Action callback, Color? borderColor = null)
    {
        // The width of 160 passed here is replaced by Place, whose zero horizontal offsets size
        // the button purely from its anchors.
        var (go, b, label) = UIFactory.RoundedButtonWithLabel(id, "", parent, Off, 160, height, fontSize, White);
        Place(go, x1, x2, top, height);
        // Best-fit lets a long caption shrink down to 15pt, but never above the requested font
        // size.
        label.color = White; label.resizeTextForBestFit = true; label.resizeTextMinSize = 15; label.resizeTextMaxSize = fontSize;
        if (borderColor.HasValue) _outlines[id] = Outline(b.gameObject, borderColor.Value);
        // Every click redraws the whole app right after its callback, so callbacks only need to
        // change mod state.
        ButtonUtils.AddListener(b, () => { callback(); Refresh(); });
        _buttons[id] = (b, label);
    }

    /// <summary>
    /// Best-fit text whose minimum size is size - 6, floored at 13. For example, size 17 gives 13
    /// and size 21 gives 15. Raycasts are off so labels never block clicks on the buttons beneath
    /// them.
    /// </summary>
    private static Text Text(string id, string text, Transform parent, float x1, float x2, float top, float height,
        int size, Color color, FontStyle style = FontStyle.Normal, TextAnchor align = TextAnchor.MiddleLeft)
    {
        Text t = UIFactory.Text(id, text, parent, size, align, style);
        Place(t.gameObject, x1, x2, top, height);
        t.color = color; t.resizeTextForBestFit = true; t.resizeTextMinSize = Math.Max(13, size - 6); t.resizeTextMaxSize = size;
        // Text wraps across the width and truncates any lines that don't fit vertically.
        t.horizontalOverflow = HorizontalWrapMode.Wrap; t.verticalOverflow = VerticalWrapMode.Truncate;
        t.raycastTarget = false; return t;
    }

    /// <summary>
    /// Fills the parent minus pixel insets on each side.
    /// </summary>
    private static void Stretch(GameObject go, float left, float right, float top, float bottom)
    {
        RectTransform r = go.GetComponent<RectTransform>();
        r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
        r.offsetMin = new Vector2(left, bottom); r.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>
    /// A full-width band pinned to the top, inset by the same amount on the left and right.
    /// </summary>
    private static void PinTop(GameObject go, float top, float height, float inset)
    {
        RectTransform r = go.GetComponent<RectTransform>();
        r.anchorMin = new Vector2(0f, 1f); r.anchorMax = new Vector2(1f, 1f); r.pivot = new Vector2(.5f, 1f);
        r.offsetMin = new Vector2(inset, -top - height); r.offsetMax = new Vector2(-inset, -top);
    }

    /// <summary>
    /// A full-width band pinned to the bottom with the given height.
    /// </summary>
    private static void PinBottom(GameObject go, float height, float inset)
    {
        RectTransform r = go.GetComponent<RectTransform>();
        r.anchorMin = new Vector2(0f, 0f); r.anchorMax = new Vector2(1f, 0f); r.pivot = new Vector2(.5f, 0f);
        r.offsetMin = new Vector2(inset, 0f); r.offsetMax = new Vector2(-inset, height);
    }

    /// <summary>
    /// Reuses an existing Outline so calling this twice doesn't stack effects.
    /// </summary>
    private static Outline Outline(GameObject go, Color color)
    {
        Outline o = go.GetComponent<Outline>();
        if (o == null) o = go.AddComponent<Outline>();
        o.effectColor = color; o.effectDistance = new Vector2(1.2f, 1.2f); o.useGraphicAlpha = true;
        return o;
    }
    /// <summary>
    /// The divider is a plain panel with raycasts off, so it doesn't intercept input.
    /// </summary>
    private static void Rule(Transform parent, float x1, float x2, float top, Color color, float height)
    {
        GameObject d = UIFactory.Panel("DealerReports.Divider", parent, color);
        Place(d, x1, x2, top, height);
        if (d.GetComponent<Image>() is Image i) i.raycastTarget = false;
    }

    /// <summary>
    /// Reads an embedded resource by its manifest name and decodes it into an RGBA32 texture with
    /// no mipmaps. A missing resource throws FileNotFoundException and undecodable bytes throw
    /// InvalidDataException.
    /// </summary>
    private static Texture2D LoadPng(string resource)
    {
        using Stream? stream = typeof(DealerReportsPhoneApp).Assembly.GetManifestResourceStream(resource)
            ?? throw new FileNotFoundException("Embedded artwork not found", resource);
        using MemoryStream bytes = new();
        stream.CopyTo(bytes);
        // The 2x2 size is only a starting size; LoadImage replaces it with the image's real
        // dimensions.
        Texture2D texture = new(2, 2, TextureFormat.RGBA32, false);
        if (!ImageConversion.LoadImage(texture, new Il2CppStructArray<byte>(bytes.ToArray()), false))
            throw new InvalidDataException("Could not decode embedded artwork: " + resource);
        // Clamp wrapping keeps the opposite edge from bleeding in when the texture is filtered.
        texture.filterMode = FilterMode.Bilinear; texture.wrapMode = TextureWrapMode.Clamp;
        return texture;
    }

    /// <summary>
    /// Covers the whole texture with a centered pivot.
    /// </summary>
    private static Sprite ToSprite(Texture2D texture) => Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f));
    /// <summary>
    /// Null becomes empty. Longer text is cut to limit - 1 characters plus an ellipsis, so the
    /// result is exactly limit long; for example, 80 characters with a limit of 76 become 75
    /// characters plus "…".
    /// </summary>
    private static string Short(string? value, int limit) { value ??= ""; return value.Length > limit ? value.Substring(0, limit - 1) + "…" : value; }

    /// <summary>
    /// Plain data classes for a node tree with lowercase property names; the defaults below apply
    /// whenever a value is not set.
    /// </summary>
    public sealed class SceneDocument
    {
        public List<SceneNode> nodes { get; set; } = new();
    }

    public sealed class SceneNode
    {
        public int parentIndex { get; set; }
        public bool active { get; set; }
        public float rotationZ { get; set; }
        public bool mask { get; set; }
        public SceneImage? image { get; set; }
        public SceneButton? button { get; set; }
        public bool rectMask { get; set; }
        public SceneScroll? scroll { get; set; }
        public SceneScrollbar? scrollbar { get; set; }
        public SceneText? text { get; set; }
        public string name { get; set; } = "";
        /// <summary>
        /// Nodes default to centered anchors and pivot, unit scale, and zero position and size.
        /// </summary>
        public float[] anchorMin { get; set; } = { .5f, .5f };
        public float[] anchorMax { get; set; } = { .5f, .5f };
        public float[] anchoredPosition { get; set; } = new float[2];
        public float[] sizeDelta { get; set; } = new float[2];
        public float[] pivot { get; set; } = { .5f, .5f };
        public float[] localScale { get; set; } = { 1f, 1f, 1f };
    }

    public sealed class SceneImage
    {
        public bool preserveAspect { get; set; }
        public string spritePath { get; set; } = "";
        /// <summary>
        /// An image color defaults to opaque white, as four RGBA components.
        /// </summary>
        public float[] color { get; set; } = { 1f, 1f, 1f, 1f };
    }

    public sealed class SceneButton
    {
        /// <summary>
        /// Buttons are interactable unless this is set false.
        /// </summary>
        public bool interactable { get; set; } = true;
    }

    public sealed class SceneScroll
    {
        public bool horizontal { get; set; }
        public bool vertical { get; set; }
    }

    public sealed class SceneScrollbar
    {
        public int direction { get; set; }
        public float value { get; set; }
    }

    public sealed partial class SceneText
    {
        public int fontStyle { get; set; }
        public bool autoSize { get; set; }
        public bool wrapping { get; set; }
    }
}
