/*
 * Rebuilds a custom phone-app screen at runtime from an embedded JSON scene description and wires
 * its controls. TryCreateCustomUi reads the node list and recreates a GameObject tree under a
 * fixed-size root, adding an Image, Text or Button to each node as described. It registers every
 * node by name so the hook methods can find buttons, portraits and panels afterward. Clicks on the
 * navigation, graph-mode, dealer-arrow and portrait controls change the shared tab, mode or dealer
 * state, then call ApplyCustomTab, CustomGraphMode or StepDealer and Refresh. If any step throws,
 * the partly built root is destroyed and the method returns false, so the caller can show a
 * different view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using UnityEngine;
using UnityEngine.UI;
using S1API.UI;
using S1API.Utils;
using S1API.PhoneApp;
namespace NightlyDealerReports;
public sealed partial class DealerReportsPhoneApp : PhoneApp
{
    /// <summary>
    /// The tab shown by the custom UI; it starts on Home and is reset to Home after every
    /// successful build.
    /// </summary>
    private CustomTab _customTab = CustomTab.Home;
    private bool _customUiReady;
    private bool _customDaily;
    private int _customHistoryOffset;
    private Button _customOlderButton;
    private Button _customNewerButton;
    private RectTransform _customRoot;
    private RectTransform _customHost;
    private RectTransform _customPlot;
    private GameObject _customHome;
    private GameObject _customOverview;
    private GameObject _customInventory;
    private GameObject _customActivity;
    private GameObject _customSettings;
    private GameObject _customDailyRangeGroup;
    private Text _customDealerName;
    private Text _customDealerIndex;
    private Text _customEarnings;
    private Text _customUnits;
    private Text _customGross;
    private Text _customCut;
    private Text _customLoss;
    private Text _customNet;
    private Text _customGraphNote;
    private Text _customInventoryNew;
    private Text _customActivityNew;
    private Image _customHeroPortrait;
    private Image _customLeftPortrait;
    private Image _customRightPortrait;
    private Button _customLogoButton;
    private int _customChartSignature;
    private const string LayoutResource = "NightlyDealerReports.CustomLayout";
    private bool _finishedUiReady;
    private CustomTab _finishedTab;
    private RectTransform _finishedRoot;
    private RectTransform _finishedHost;
    private GameObject _finishedInventoryTemplate;
    private GameObject _finishedActivityTemplate;
    private GameObject _finishedRobberyTemplate;
    private RectTransform _finishedInventoryContent;
    private RectTransform _finishedActivityContent;
    private RectTransform _finishedGraphContent;
    private RectTransform _finishedGraphBars;
    private RectTransform _finishedGraphLabels;
    private ScrollRect _finishedGraphScroll;
    private RectTransform _finishedBarTemplate;
    private RectTransform _finishedTimeTemplate;
    private ScrollRect _finishedInventoryScroll;
    private ScrollRect _finishedActivityScroll;
    private Text _finishedDealerName;
    private Text _finishedDealerCount;
    private Image _finishedLeftPortrait;
    private Image _finishedHeroPortrait;
    private Image _finishedRightPortrait;
    private Image _finishedUnreadDot;
    private Image _finishedInventoryUnreadDot;
    private Image _finishedActivityUnreadDot;
    private bool _finishedInventoryFirstRenderLogged;
    private bool _finishedDaily;
    private const string FinishedSceneResource = "NightlyDealerReports.FinishedLayout";
    private int _finishedMaxHoldDirection;
    private int _finishedMaxIgnoreClickDirection;
    private bool _finishedMaxHoldRepeated;
    private float _finishedMaxHoldStart;
    private float _finishedMaxNextRepeat;
    private float _finishedMaxIgnoreClickUntil;
    private static Texture2D _iconTexture;
    private static Texture2D _backgroundTexture;
    private static Texture2D _brandTexture;
    private static Texture2D _ringTexture;
    private static Sprite _iconSprite;
    private static Sprite _backgroundSprite;
    private static Sprite _brandSprite;
    private static Sprite _ringSprite;
    private Text _timeText;
    private Text _summary;
    private Text _tracking;
    private Text _callbacks;
    private Text _schedule;
    private Text _notice;
    private Text _stockThresholdText;
    private GameObject _timePanel;
    private RectTransform _scrollContent;
    private ScrollRect _scrollView;
    private bool _layoutLogged;
    private GameObject _settingsTabRoot;
    private GameObject _dashboardTabRoot;
    private GameObject _summaryTabRoot;
    private GameObject _inventoryTabRoot;
    private ActiveTab _tab;
    private GameObject _portraitHero;
    private GameObject _heroDealerMenu;
    private CanvasGroup _portraitFade;
    private RectTransform _heroRect;
    private Image _heroSelectedPortrait;
    private Image _heroLeftPortrait;
    private Image _heroRightPortrait;
    private Text _heroName;
    private Text _heroIndex;
    private Text _heroDots;
    private Text _heroNew;
    private Text _lowStockNew;
    private Text _inventoryNew;
    private Text _activityNew;
    private ScrollRect _inventoryScroller;
    private RectTransform _inventoryScrollContent;
    private bool _transitionActive;
    private float _transitionStart;
    private const float TransitionSeconds = 0.24f;
    private bool _wasOpen;
    private GameObject _deferredUiContainer;
    private bool _deferredUiAttempted;
    private bool _deferredUiBuilding;
    private Text _dealerPosition;
    private Text _dealerOverview;
    private Text _dealerCash;
    private Text _dealerProducts;
    private Text _dealerInventory;
    private Text _dealerCustomerSales;
    private GameObject _summaryInventoryCard;
    private Text _summaryInventoryText;
    private GameObject _summaryDealerMenu;
    private GameObject _detailDealerMenu;
    private bool _dealerMenuExpanded;
    private int _dealerMenuPage;
    private GameObject _productsCard;
    private GameObject _inventoryCard;
    private GameObject _customersCard;
    private RectTransform _dealerScrollContent;
    private ScrollRect _dealerScroller;
    private ScrollRect _summaryScroller;
    private Text _summaryTime;
    private Text _summarySales;
    private Text _summaryPayout;
    private Text _summaryGrandTotal;
    private Text _summaryLowStock;
    private GameObject _summarySalesCard;
    private GameObject _summaryStockCard;
    private GameObject _summaryDivider;
    private RectTransform _summaryScrollContent;

    /// <summary>
    /// Returns true only after the whole tree is built, the required objects are found and every
    /// hook has run; any exception along the way, including a bad parent index or a short
    /// coordinate array, ends in the catch block.
    /// </summary>
    private bool TryCreateCustomUi(GameObject container)
    {
        try
        {
            SceneDocument document;
            // The layout is read from the assembly's manifest resources, and the using block
            // closes the stream once deserialization finishes.
            using (var stream = typeof(DealerReportsPhoneApp).Assembly.GetManifestResourceStream(LayoutResource))
            {
                if (stream == null) throw new FileNotFoundException("Embedded Unity layout JSON missing", LayoutResource);
                document = System.Text.Json.JsonSerializer.Deserialize<SceneDocument>(stream);
            }
            // A missing node list or one with under 50 entries counts as a broken layout, so the
            // custom UI is not attempted.
            if (document?.nodes == null || document.nodes.Count < 50) throw new InvalidDataException("Saved Unity scene contains fewer than 50 nodes");

            // The root is centred in the container with a fixed 450×900 design size; each
            // recreated node is positioned relative to it.
            var root = new GameObject("DealerReports.CustomUnity6Layout");
            root.transform.SetParent(container.transform, false);
            var rootRect = root.AddComponent<RectTransform>();
            rootRect.anchorMin = new Vector2(.5f, .5f); rootRect.anchorMax = new Vector2(.5f, .5f);
            rootRect.pivot = new Vector2(.5f, .5f); rootRect.anchoredPosition = Vector2.zero; rootRect.sizeDelta = new Vector2(450f, 900f);
            rootRect.localScale = Vector3.one;
            _customRoot = rootRect;
            _customHost = container.GetComponent<RectTransform>();
            // Both lookups are cleared so a rebuild does not keep references to objects from an
            // earlier build.
            _customObjects.Clear(); _customNav.Clear();

            // Each entry in created has the same index as its node, which lets parentIndex look up
            // a parent that was built earlier. A parent must come before its children in the list.
            // A forward reference throws, and the catch handles it.
            var created = new List<GameObject>(document.nodes.Count);
            foreach (var node in document.nodes)
            {
                // A node with a negative parentIndex is mapped to the root instead of getting its
                // own object, and it is never added to _customObjects; any later node can use its
                // index as a parent.
                if (node.parentIndex < 0) { created.Add(root); continue; }
                var parent = created[node.parentIndex].transform;
                var obj = new GameObject(node.name);
                obj.transform.SetParent(parent, false);
                var rect = obj.AddComponent<RectTransform>();
                // Each coordinate array needs at least two values; a shorter one throws
                // IndexOutOfRangeException, which the catch handles.
                rect.anchorMin = new Vector2(node.anchorMin[0], node.anchorMin[1]);
                rect.anchorMax = new Vector2(node.anchorMax[0], node.anchorMax[1]);
                rect.pivot = new Vector2(node.pivot[0], node.pivot[1]);
                rect.anchoredPosition = new Vector2(node.anchoredPosition[0], node.anchoredPosition[1]);
                rect.sizeDelta = new Vector2(node.sizeDelta[0], node.sizeDelta[1]);
                rect.localScale = Vector3.one;

                if (node.image is not null)
                {
                    var image = obj.AddComponent<Image>();
                    image.sprite = EmbeddedSprite(node.image.spritePath);
                    image.type = Image.Type.Simple;
                    image.color = SceneColor(node.image.color);
                    image.preserveAspect = node.image.preserveAspect;
                    // An image receives raycasts only when its node also has a button, so
                    // decorative images do not block clicks meant for controls behind them.
                    image.raycastTarget = node.button is not null;
                }
                if (node.text is not null)
                {
                    // Only the low two bits of fontStyle are read: 1 is bold, 2 is italic and 3 is
                    // both. For example, 6 & 3 is 2, which gives Italic.
                    var text = UIFactory.Text(node.name + ".LiveText", node.text.value ?? "", obj.transform, Mathf.RoundToInt(node.text.fontSize), TextAnchor.MiddleCenter, (node.text.fontStyle & 3) switch { 3 => FontStyle.BoldAndItalic, 2 => FontStyle.Italic, 1 => FontStyle.Bold, _ => FontStyle.Normal });
                    var textRect = text.GetComponent<RectTransform>();
                    // Zero offsets with anchors from 0 to 1 make the text fill its node's
                    // rectangle exactly.
                    textRect.anchorMin = Vector2.zero; textRect.anchorMax = Vector2.one; textRect.offsetMin = Vector2.zero; textRect.offsetMax = Vector2.zero;
                    text.color = SceneColor(node.text.color); text.raycastTarget = false; text.resizeTextForBestFit = node.text.autoSize;
                    // Best-fit sizes are clamped so the minimum is at least 11 and the maximum
                    // never falls below the minimum; for example, min 8 and max 10 become 11 and
                    // 11.
                    text.resizeTextMinSize = Math.Max(11, Mathf.RoundToInt(node.text.fontSizeMin)); text.resizeTextMaxSize = Math.Max(text.resizeTextMinSize, Mathf.RoundToInt(node.text.fontSizeMax));
                    text.horizontalOverflow = HorizontalWrapMode.Overflow; text.verticalOverflow = VerticalWrapMode.Truncate;
                    // The six value fields are left-aligned so their numbers start at a fixed
                    // edge, while all other text stays centred.
                    if (node.name is "EarningsValue" or "UnitsValue" or "StatGrossValue" or "StatDealerCutValue" or "StatRobberyValue" or "StatNetEarningsValue") text.alignment = TextAnchor.MiddleLeft;
                    // Selected texts are saved in fields so Refresh-time code can write live
                    // values into them; if two nodes share a name, the later node wins.
                    switch (node.name)
                    {
                        case "DealerNameText": _customDealerName = text; break;
                        case "DealerCountText": _customDealerIndex = text; break;
                        case "EarningsValue": _customEarnings = text; break;
                        case "UnitsValue": _customUnits = text; break;
                        case "StatGrossValue": _customGross = text; break;
                        case "StatDealerCutValue": _customCut = text; break;
                        case "StatRobberyValue": _customLoss = text; break;
                        case "StatNetEarningsValue": _customNet = text; break;
                    }
                }
                if (node.button is not null)
                {
                    var button = obj.AddComponent<Button>();
                    // The button tints the Image on the same node; if the node has no image,
                    // targetGraphic is null and no tint is shown.
                    button.interactable = node.button.interactable; button.targetGraphic = obj.GetComponent<Image>();
                    button.transition = Selectable.Transition.ColorTint;
                    var colors = button.colors;
                    // A colour multiplier of 1.25 makes the highlight and pressed tints brighter
                    // than their listed values.
                    colors.normalColor = Color.white; colors.highlightedColor = new(.79f,.97f,1f,1f); colors.pressedColor = new(.66f,.8f,1f,1f); colors.selectedColor = Color.white; colors.colorMultiplier = 1.25f; colors.fadeDuration = .12f;
                    button.colors = colors;
                }
                // The object is always added to created, even when its name repeats, so indices
                // stay aligned; the name lookup keeps only the last object with that name.
                obj.SetActive(node.active); created.Add(obj); _customObjects[node.name] = obj;
            }

            // ObjectImage returns null for a name the layout lacks, so the three portrait fields
            // can be null without stopping the build.
            _customHeroPortrait = ObjectImage("BenjiPortrait"); _customLeftPortrait = ObjectImage("MollyPortrait"); _customRightPortrait = ObjectImage("BradPortrait");
            _customHome = ObjectNamed("HomePanel"); _customOverview = ObjectNamed("OverviewPanel");
            _customPlot = ObjectNamed("PlotArea")?.GetComponent<RectTransform>();
            // The plot area, Home panel, Overview panel and background sprite are required;
            // without any of them the build is abandoned, and a failed background sprite load
            // counts as missing.
            if (_customPlot == null || _customHome == null || _customOverview == null || ObjectImage("AppBackground")?.sprite == null)
                throw new InvalidDataException("Layout missing background, graph, Home or Overview panel");
            // All of these look objects up by name, so they must run after the node loop has
            // filled _customObjects.
            HookCustomNavigation(); HookCustomGraphMode(); BuildCustomDealerArrows(); BuildCustomOtherScreens(); HideSavedPlaceholderGraph(); BuildGraphAccessories();
            // The ready flag is set before FitCustomUi and ApplyCustomTab run for the first time.
            _customTab = CustomTab.Home; _customDaily = false; _customUiReady = true;
            FitCustomUi(); ApplyCustomTab();
            MelonLoader.MelonLogger.Msg("DealerReports UI 2.6.0: recreated 61 original Unity objects and completed runtime controls.");
            return true;
        }
        catch (Exception ex)
        {
            // Clears the ready flag first so nothing treats the partly built layout as usable.
            _customUiReady = false;
            MelonLoader.MelonLogger.Error("DealerReports custom UI failed, falling back to original v2.3 view: " + ex);
            // Unity's Destroy takes effect at the end of the frame, and the field is cleared at
            // once so later code cannot reach the discarded root.
            if (_customRoot != null) UnityEngine.Object.Destroy(_customRoot.gameObject);
            _customRoot = null;
            return false;
        }
    }

    /// <summary>
    /// Each of these three lookups returns null when the name or component is absent, and callers
    /// check for that.
    /// </summary>
    private GameObject ObjectNamed(string name) => _customObjects.TryGetValue(name, out var obj) ? obj : null;
    private Image ObjectImage(string name) => ObjectNamed(name)?.GetComponent<Image>();
    private Button ObjectButton(string name) => ObjectNamed(name)?.GetComponent<Button>();
    /// <summary>
    /// An array with fewer than four values gives opaque white instead of a partial colour.
    /// </summary>
    private static Color SceneColor(float[] arr) => arr.Length >= 4 ? new Color(arr[0], arr[1], arr[2], arr[3]) : Color.white;
    /// <summary>
    /// Sprites are cached by file name without its extension, so "a/Icon.png" and "Icon.jpg" share
    /// one cache entry and load one resource.
    /// </summary>
    private Sprite EmbeddedSprite(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var name = Path.GetFileNameWithoutExtension(path);
        if (_customSprites.TryGetValue(name, out var cached))
        {
            // A cached sprite whose texture has been destroyed compares equal to null in Unity;
            // this check, or any exception it raises, drops the stale entry so the sprite is
            // reloaded.
            try { if (cached != null && cached.texture != null) return cached; } catch { }
            _customSprites.Remove(name);
        }
        try
        {
            // Each loaded texture is added to _customTextures alongside the sprite cache.
            var texture = LoadPng("NightlyDealerReports.CustomSprites." + name);
            _customTextures.Add(texture);
            var sprite = ToSprite(texture);
            _customSprites[name] = sprite;
            return sprite;
        }
        catch (Exception ex) { MelonLoader.MelonLogger.Warning("DealerReports sprite " + name + ": " + ex.Message); return null; }
    }

/// <summary>
/// Links four named buttons to their tabs and makes the logo a Home button; any button the layout
/// lacks is skipped.
/// </summary>
private void HookCustomNavigation()
{
    var navItems = new[] { ("OverviewButton", CustomTab.Overview), ("InventoryButton", CustomTab.Inventory), ("ActivityButton", CustomTab.Activity), ("SettingsButton", CustomTab.Settings) };
    foreach (var (name, tab) in navItems)
    {
        var button = ObjectButton(name);
        if (button == null) continue;
        // The button's current sprite is stored as its normal look, and a sprite named after the
        // button plus "_Selected" is stored as its selected look, for example
        // OverviewButton_Selected.
        var normal = button.GetComponent<Image>()?.sprite;
        var selected = EmbeddedSprite(name + "_Selected.png");
        _customNav[tab] = (button, normal, selected);
        if (tab is CustomTab.Inventory or CustomTab.Activity)
        {
            // Only the Inventory and Activity tabs get an empty unread label, anchored to the
            // button's top-right corner with an offset of (-7, 8) and a size of 41×18.
            var notice = CustomText("DealerReports.Unread." + tab.ToString(), "", button.transform, 12, Lime, TextAnchor.MiddleCenter);
            CustomRect(notice.gameObject, new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-7f, 8f), new Vector2(41f, 18f));
            if (tab == CustomTab.Inventory) _customInventoryNew = notice; else _customActivityNew = notice;
        }
        // Every tab click sets the tab first, then applies the tab, then refreshes, so Refresh
        // sees the new selection.
        ButtonUtils.AddListener(button, () => { _customTab = tab; ApplyCustomTab(); Refresh(); });
    }
    var logo = ObjectNamed("IconDR");
    if (logo is not null)
    {
        var image = logo.GetComponent<Image>();
        // Raycasts must be enabled on the logo image, or the new Button would never receive
        // clicks.
        if (image != null) image.raycastTarget = true;
        var button = logo.AddComponent<Button>(); button.targetGraphic = image; button.transition = Selectable.Transition.ColorTint;
        _customLogoButton = button;
        ButtonUtils.AddListener(button, () => { _customTab = CustomTab.Home; ApplyCustomTab(); Refresh(); });
        // The HOME caption is anchored to the logo's bottom edge and pushed 9 units below it.
        CustomRect(CustomText("HomeLabel", "HOME", logo.transform, 13, BrightTeal, TextAnchor.MiddleCenter).gameObject, new Vector2(.5f,0), new Vector2(.5f,0), new Vector2(0,-9), new Vector2(90,19));
    }
}

/// <summary>
/// Pins a rectangle with a centred pivot and unit scale; the object must already have a
/// RectTransform.
/// </summary>
private static void CustomRect(GameObject obj, Vector2 anchorMin, Vector2 anchorMax, Vector2 pos, Vector2 size)
{
    var rect = obj.GetComponent<RectTransform>();
    rect.anchorMin = anchorMin; rect.anchorMax = anchorMax; rect.pivot = new Vector2(.5f, .5f);
    rect.anchoredPosition = pos; rect.sizeDelta = size; rect.localScale = Vector3.one;
}

/// <summary>
/// Creates bold text that ignores raycasts and overflows sideways, so labels placed on buttons do
/// not intercept clicks.
/// </summary>
private static Text CustomText(string name, string label, Transform parent, int size, Color tint, TextAnchor anchor = TextAnchor.MiddleCenter)
{
    var text = UIFactory.Text(name, label, parent, size, anchor, FontStyle.Bold);
    text.color = tint; text.raycastTarget = false; text.horizontalOverflow = HorizontalWrapMode.Overflow;
    return text;
}

private Button SmallCustomButton(string name, string title, Transform parent, Vector2 pos, Vector2 size, Action callback, Color? highlight = null)
{
    // The label size scales with button height with a floor of 13; a 44-high button gets (int)(44
    // × 0.47) = 20.
    var (obj, button, text) = UIFactory.RoundedButtonWithLabel(name, title, parent, new Color(.018f,.15f,.18f,.97f), size.x, size.y, Math.Max(13, (int)(size.y * .47f)), White);
    CustomRect(obj, new Vector2(.5f,.5f), new Vector2(.5f,.5f), pos, size);
    button.transition = Selectable.Transition.ColorTint;
    var colors = button.colors; colors.normalColor = Color.white; colors.highlightedColor = highlight ?? new Color(.72f,.95f,1f,1f); colors.pressedColor = new Color(.52f,.89f,.98f,1f); colors.fadeDuration = .12f; button.colors = colors;
    Outline(obj, DividerColor);
    text.color = White;
    // The callback runs before Refresh, so the screen redraws with the state the callback just
    // changed.
    ButtonUtils.AddListener(button, () => { callback(); Refresh(); });
    return button;
}

private void BuildCustomDealerArrows()
{
    var carousel = ObjectNamed("DealerCarousel");
    if (carousel == null) return;
    // The arrows sit 193 units to each side of the carousel centre and 123 units above it, with
    // lime highlight tints.
    SmallCustomButton("DealerReports.PreviousDealer", "‹", carousel.transform, new Vector2(-193, 123), new Vector2(38, 44), () => StepDealer(-1), Lime);
    SmallCustomButton("DealerReports.NextDealer", "›", carousel.transform, new Vector2(193, 123), new Vector2(38, 44), () => StepDealer(1), Lime);
    // The side portraits also become buttons that step the dealer back or forward, enabling
    // raycasts on their images so clicks reach them.
    var left = ObjectNamed("MollyPortrait"); if (left is not null){ var b = left.AddComponent<Button>(); b.targetGraphic = left.GetComponent<Image>(); var img = left.GetComponent<Image>(); if(img!=null) img.raycastTarget=true; ButtonUtils.AddListener(b,()=>{StepDealer(-1);Refresh();});}
    var right = ObjectNamed("BradPortrait"); if (right is not null){ var b = right.AddComponent<Button>(); b.targetGraphic = right.GetComponent<Image>(); var img = right.GetComponent<Image>(); if(img!=null) img.raycastTarget=true; ButtonUtils.AddListener(b,()=>{StepDealer(1);Refresh();});}
}

private void HookCustomGraphMode()
{
    // Each button carries a fixed flag: false for Hourly and true for Daily.
    var items = new[] { ("HourlyButton", false), ("DailyButton", true) };
    foreach (var (name, daily) in items)
    {
        var button = ObjectButton(name);
        // The daily flag is set before CustomGraphMode and Refresh run, so both see the new mode.
        if (button != null) ButtonUtils.AddListener(button, () => { _customDaily = daily; CustomGraphMode(); Refresh(); });
    }
}

}
