/*
 * Builds the app's finished phone UI at runtime from an embedded JSON scene description. Each
 * serialized node becomes a Unity GameObject with a RectTransform and optional Image, Text,
 * Button, mask, ScrollRect and Scrollbar components. TryCreateFinishedUi creates the nodes in
 * document order, records them by name, checks that required panels and templates exist, links the
 * scroll views through SetupFinishedScroll, adds hidden empty-state labels, and binds buttons
 * through WireFinishedButtons and BindFinished. Any exception during that sequence clears the
 * partly built UI and reports failure. Button handlers call into NightlyDealerReportsMod.Current
 * and then Refresh, and ClickFinishedGraphMax reads hold-state fields to decide whether a click
 * should step the graph maximum.
 */
using MelonLoader;
using UnityEngine;
using S1API.PhoneApp;
using S1API.UI;
using UnityEngine.UI;
using Il2CppInterop.Runtime;
using System;
using System.Text.Json;

namespace NightlyDealerReports
{
    public sealed partial class DealerReportsPhoneApp : PhoneApp
    {
        /// <summary>
        /// Returns true only after every step up to ShowFinishedTab has finished. Any exception,
        /// including the InvalidDataException checks below and indexing errors from malformed node
        /// data, ends in the catch block, which calls ClearFinishedUi and returns false.
        /// </summary>
        private bool TryCreateFinishedUi(GameObject container)
        {
            try
            {
                // GetManifestResourceStream returns null when no resource has that name, so a
                // missing embed is reported by the explicit check below rather than failing later.
                // The using block disposes the stream on every exit path.
                using (var scene = typeof(DealerReportsPhoneApp).Assembly.GetManifestResourceStream(FinishedSceneResource))
                {
                    if (scene == null)
                        throw new System.IO.FileNotFoundException("Finished UI layout resource not embedded");

                    // These UiStartupStage markers bracket each phase, so the last marker reached
                    // shows where a build stopped.
                    UiStartupStage("FINISHED_SCENE_JSON_BEGIN");
                    SceneDocument document = JsonSerializer.Deserialize<SceneDocument>(scene);
                    // A null document, null node list or fewer than 185 nodes all count as an
                    // incomplete scene and are rejected before any GameObject is created.
                    if (document?.nodes == null || document.nodes.Count < 185)
                        throw new System.IO.InvalidDataException("Incomplete finished Unity scene");

                    // All three lookup tables are emptied first, so a rebuild does not keep
                    // entries that point at objects from an earlier attempt.
                    _finishedObjects.Clear();
                    _finishedOriginalColors.Clear();
                    _finishedOriginalTextColors.Clear();

                    // The root has a fixed 640 by 1138 size and is centred in the container.
                    // FitFinishedUi, called at the end, works from this root and the host rect
                    // stored here.
                    GameObject root = new GameObject("DealerReports.FinishedUnity6UI");
                    root.transform.SetParent(container.transform, false);
                    var rootRect = root.AddComponent<RectTransform>();
                    rootRect.anchorMin = rootRect.anchorMax = new Vector2(0.5f, 0.5f);
                    rootRect.pivot = new Vector2(0.5f, 0.5f);
                    rootRect.sizeDelta = new Vector2(640f, 1138f);
                    rootRect.anchoredPosition = Vector2.zero;
                    rootRect.localScale = Vector3.one;
                    _finishedRoot = rootRect;
                    _finishedHost = container.GetComponent<RectTransform>();

                    // This list is indexed in parallel with document.nodes: each node adds exactly
                    // one entry, either root or its new object, so created[i] is the object for
                    // node i and parentIndex can be used directly as an index.
                    var created = new System.Collections.Generic.List<GameObject>(document.nodes.Count);
                    UiStartupStage("FINISHED_SCENE_NODE_CREATION_BEGIN");
                    int createdNodeCount = 0;
                    foreach (var node in document.nodes)
                    {
                        createdNodeCount++;
                        // A marker is emitted on every 32nd node (32, 64, 96 and so on), which
                        // narrows down a stall without logging every node.
                        if ((createdNodeCount % 32) == 0) UiStartupStage("FINISHED_SCENE_NODES_" + createdNodeCount);
                        // Every node with a negative parentIndex maps to the shared root. Its own
                        // transform and component data are ignored, and it is not added to
                        // _finishedObjects.
                        if (node.parentIndex < 0)
                        {
                            created.Add(root);
                            continue;
                        }

                        var gameObject = new GameObject(node.name);
                        // The parent must appear earlier in the list. A forward or out-of-range
                        // parentIndex makes the list indexer throw ArgumentOutOfRangeException,
                        // which the catch turns into a fallback.
                        gameObject.transform.SetParent(created[node.parentIndex].transform, false);
                        var rect = gameObject.AddComponent<RectTransform>();
                        // The vector arrays need at least two elements, and localScale needs
                        // three. A shorter or null array throws and ends the build through the
                        // catch.
                        rect.anchorMin = new Vector2(node.anchorMin[0], node.anchorMin[1]);
                        rect.anchorMax = new Vector2(node.anchorMax[0], node.anchorMax[1]);
                        rect.pivot = new Vector2(node.pivot[0], node.pivot[1]);
                        rect.anchoredPosition = new Vector2(node.anchoredPosition[0], node.anchoredPosition[1]);
                        rect.sizeDelta = new Vector2(node.sizeDelta[0], node.sizeDelta[1]);
                        rect.localScale = new Vector3(node.localScale[0], node.localScale[1], node.localScale[2]);
                        // Only rotation around Z is taken from the scene. X and Y rotation are
                        // always zero.
                        rect.localRotation = Quaternion.Euler(0f, 0f, node.rotationZ);

                        if (node.image != null)
                        {
                            var image = gameObject.AddComponent<Image>();
                            image.sprite = EmbeddedSprite(node.image.spritePath);
                            image.type = Image.Type.Simple;
                            Color color = SceneColor(node.image.color);
                            // The settings panel is made transparent only when it has no sprite
                            // path. A settings panel with a sprite keeps its scene colour.
                            if (node.name == "SettingsPanel" && string.IsNullOrEmpty(node.image.spritePath))
                            {
                                // The settings panel only bounds the setting
                                // rows and is drawn without a frame.
                                color = Color.clear;
                            }
                            if (string.IsNullOrEmpty(node.image.spritePath) &&
                                (node.name == "ProductIcon" || node.name == "BaggieIcon" ||
                                 node.name == "JarIcon" || node.name == "BrickIcon" ||
                                 node.name.StartsWith("StolenItem", StringComparison.Ordinal)))
                            {
                                // Icon placeholders without a sprite stay invisible.
                                color = Color.clear;
                            }
                            image.color = color;
                            image.preserveAspect = node.image.preserveAspect;
                            // Only images on buttons, scrollbars or nodes named Handle receive
                            // raycasts, so purely decorative images do not swallow clicks meant
                            // for controls beneath them.
                            image.raycastTarget = node.button != null || node.scrollbar != null || node.name == "Handle";
                            // Keyed by node name, so a later node with the same name overwrites
                            // the stored colour. This differs from _finishedObjects, which keeps
                            // the first node. The value stored is the colour after the
                            // transparency overrides above.
                            _finishedOriginalColors[node.name] = color;
                        }

                        if (node.text != null)
                        {
                            // The font size is rounded and raised to at least 8, so 7.4 becomes 7
                            // and then 8. The low two bits of fontStyle select the style: 3 is
                            // bold italic, 2 italic, 1 bold and 0 normal. The MiddleCenter anchor
                            // passed here is replaced by the alignment computed below.
                            var text = S1API.UI.UIFactory.Text("LiveText", node.text.value ?? "", gameObject.transform, Mathf.Max(8, Mathf.RoundToInt(node.text.fontSize)), TextAnchor.MiddleCenter,
                                (node.text.fontStyle & 3) switch { 3 => FontStyle.BoldAndItalic, 2 => FontStyle.Italic, 1 => FontStyle.Bold, _ => FontStyle.Normal });
                            // The text child is stretched to fill the node exactly, so the node's
                            // own RectTransform sets the text area.
                            var textRect = text.GetComponent<RectTransform>();
                            textRect.anchorMin = Vector2.zero;
                            textRect.anchorMax = Vector2.one;
                            textRect.offsetMin = Vector2.zero;
                            textRect.offsetMax = Vector2.zero;
                            text.color = SceneColor(node.text.color);
                            text.raycastTarget = false;
                            _finishedOriginalTextColors[node.name] = text.color;
                            text.resizeTextForBestFit = node.text.autoSize;
                            // The minimum best-fit size is at least 9, and the maximum is never
                            // below the minimum. With fontSizeMin 6 and fontSizeMax 8, both become
                            // 9.
                            text.resizeTextMinSize = Mathf.Max(9, Mathf.RoundToInt(node.text.fontSizeMin));
                            text.resizeTextMaxSize = Mathf.Max(text.resizeTextMinSize, Mathf.RoundToInt(node.text.fontSizeMax));
                            text.horizontalOverflow = HorizontalWrapMode.Overflow;
                            text.verticalOverflow = VerticalWrapMode.Overflow;
                            // Horizontal: 1 or 16 left, 4 right.
                            // Vertical: 256 top, 1024 bottom.
                            bool left = node.text.horizontalAlignment is 1 or 16;
                            bool right = node.text.horizontalAlignment == 4;
                            bool top = node.text.verticalAlignment == 256;
                            bool bottom = node.text.verticalAlignment == 1024;
                            // When verticalAlignment is neither 256 nor 1024 the text is centred
                            // vertically. When horizontalAlignment is none of 1, 16 or 4 it is
                            // centred horizontally, so a value such as 2 gives MiddleCenter.
                            text.alignment = top
                                ? (left ? TextAnchor.UpperLeft : right ? TextAnchor.UpperRight : TextAnchor.UpperCenter)
                                : bottom
                                    ? (left ? TextAnchor.LowerLeft : right ? TextAnchor.LowerRight : TextAnchor.LowerCenter)
                                    : (left ? TextAnchor.MiddleLeft : right ? TextAnchor.MiddleRight : TextAnchor.MiddleCenter);
                        }

                        if (node.button != null)
                        {
                            // targetGraphic is the node's Image if the scene gave it one and is
                            // null otherwise, in which case the colour tint has nothing to act on.
                            var button = gameObject.AddComponent<Button>();
                            button.interactable = node.button.interactable;
                            button.targetGraphic = gameObject.GetComponent<Image>();
                            button.transition = Selectable.Transition.ColorTint;
                            // colors returns a ColorBlock struct, so the copy must be edited and
                            // assigned back. Changing button.colors fields directly would not take
                            // effect.
                            var tint = button.colors;
                            tint.normalColor = Color.white;
                            tint.highlightedColor = new Color(.85f,1f,1f,1f);
                            tint.pressedColor = new Color(.55f,.90f,.99f,1f);
                            tint.fadeDuration = .12f;
                            button.colors = tint;
                        }
                        // InventoryScrollView is excluded from RectMask2D. Its viewport gets an
                        // Image and Mask pair in SetupFinishedScroll instead.
                        if (node.rectMask && node.name != "InventoryScrollView") gameObject.AddComponent<RectMask2D>();
                        // Masked nodes get an Image/Mask pair for reliable
                        // clipping, without changing the layout.
                        if (node.mask)
                        {
                            // An existing Image is reused and its colour forced to white. With
                            // showMaskGraphic false that image stops being visible and serves only
                            // as the mask shape.
                            Image maskImage = gameObject.GetComponent<Image>() ?? gameObject.AddComponent<Image>();
                            maskImage.color = Color.white;
                            maskImage.raycastTarget = true;
                            gameObject.AddComponent<Mask>().showMaskGraphic = false;
                        }
                        if (node.scroll != null)
                        {
                            var scrollRect = gameObject.AddComponent<ScrollRect>();
                            scrollRect.horizontal = node.scroll.horizontal;
                            scrollRect.vertical = node.scroll.vertical;
                            // Scroll sensitivity and clamped movement are fixed values here, not
                            // taken from the scene data.
                            scrollRect.scrollSensitivity = 22f;
                            scrollRect.movementType = ScrollRect.MovementType.Clamped;
                            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
                            scrollRect.horizontalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
                        }
                        if (node.scrollbar != null)
                        {
                            var scrollbar = gameObject.AddComponent<Scrollbar>();
                            // Direction 0 gives LeftToRight, 1 RightToLeft and 3 TopToBottom. Any
                            // other value, including 2, gives BottomToTop.
                            scrollbar.direction = node.scrollbar.direction == 0
                                ? Scrollbar.Direction.LeftToRight
                                : node.scrollbar.direction == 1
                                    ? Scrollbar.Direction.RightToLeft
                                    : node.scrollbar.direction == 3
                                        ? Scrollbar.Direction.TopToBottom
                                        : Scrollbar.Direction.BottomToTop;
                            scrollbar.value = node.scrollbar.value;
                            // Same struct copy-and-assign pattern as the button tint above.
                            var tintBar = scrollbar.colors;
                            tintBar.normalColor = new Color(0f, .8862745f, 1f, 1f);
                            tintBar.highlightedColor = new Color(.35f,1f,1f,1f);
                            tintBar.pressedColor = new Color(.06f,.78f,.87f,1f);
                            scrollbar.colors = tintBar;
                            var barImage = gameObject.GetComponent<Image>();
                            // The bar's background colour overrides the scene colour. The entry
                            // already stored in _finishedOriginalColors keeps the earlier value.
                            if (barImage != null) barImage.color = new Color(0f, .12f, .15f, .35f);
                        }
                        // Active state is applied after all components are added, so inactive
                        // nodes are still fully built.
                        gameObject.SetActive(node.active);
                        created.Add(gameObject);
                        // With duplicate names, only the first node is reachable by name through
                        // Finished and the related lookups.
                        if (!_finishedObjects.ContainsKey(node.name)) _finishedObjects.Add(node.name, gameObject);
                    }

                    UiStartupStage("FINISHED_SCENE_NODE_CREATION_DONE");
                    _finishedDealerName = FinishedText("DealerNameText");
                    _finishedDealerCount = FinishedText("DealerCountText");
                    // Dealer faces: BenjiPortrait (center), MollyPortrait (left),
                    // BradPortrait (right).
                    _finishedHeroPortrait = FinishedImage("BenjiPortrait");
                    _finishedLeftPortrait = FinishedImage("MollyPortrait");
                    _finishedRightPortrait = FinishedImage("BradPortrait");
                    // These named objects are required. If any one is missing the build is
                    // abandoned through the catch, and the original UI is used instead.
                    if (Finished("HomeBackground") == null || Finished("TabBackground") == null || Finished("DealerHeaderGroup") == null ||
                        Finished("HoldingCashValueText") == null || Finished("SettingsPanel") == null || Finished("GraphScrollView") == null || Finished("InventoryProductEntry") == null || Finished("ActivityTransactionHeader") == null)
                        throw new System.IO.InvalidDataException("Finished scene is missing critical panels or templates");

                    UiStartupStage("FINISHED_SCENE_SCROLL_SETUP_BEGIN");
                    // Each call throws if the view lacks a ScrollRect, viewport or content object,
                    // or if it has a scrollbar but no handle.
                    SetupFinishedScroll("InventoryScrollView", "InventoryProductEntry", "InventoryScrollBar", out _finishedInventoryScroll, out _finishedInventoryContent);
                    SetupFinishedScroll("ActivityScrollView", "ActivityEntry", "ActivityScrollBar", out _finishedActivityScroll, out _finishedActivityContent);
                    SetupFinishedScroll("GraphScrollView", "Content", "GraphHorizontalScrollBar", out _finishedGraphScroll, out _finishedGraphContent);
                    _finishedGraphBars = FinishedRect("GraphBars");
                    _finishedGraphLabels = FinishedRect("HourLabels");
                    _finishedBarTemplate = FinishedRect("GraphBar01");
                    _finishedTimeTemplate = FinishedRect("GraphTime01");
                    _finishedAuthoredTimePositions.Clear();
                    // The "00" format builds GraphTime01 for t = 0 through GraphTime10 for t = 9.
                    // A missing label leaves no entry for its index rather than failing.
                    for (int t = 0; t < 10; t++)
                    {
                        string timeName = "GraphTime" + (t + 1).ToString("00");
                        RectTransform time = FinishedRect(timeName);
                        if (time != null) _finishedAuthoredTimePositions[t] = time.anchoredPosition;
                    }
                    _finishedInventoryTemplate = Finished("ProductHeader");
                    _finishedActivityTemplate = Finished("ActivityTransactionHeader");
                    _finishedRobberyTemplate = Finished("RobberyHeader");
                    if (_finishedInventoryTemplate == null || _finishedActivityTemplate == null || _finishedRobberyTemplate == null ||
                        _finishedGraphBars == null || _finishedGraphLabels == null || _finishedBarTemplate == null || _finishedTimeTemplate == null)
                        throw new System.IO.InvalidDataException("Revised Inventory, Activity or Graph templates missing");
                    // The three row templates are hidden so they do not show as rows of their own.
                    _finishedInventoryTemplate.SetActive(false); _finishedActivityTemplate.SetActive(false); _finishedRobberyTemplate.SetActive(false);
                    // Without a mod instance the graph starts in hourly mode, since false selects
                    // hourly.
                    _finishedDaily = NightlyDealerReportsMod.Current?.GraphDailyMode ?? false;
                    // Empty-state labels are created hidden under each list's content.
                    // ToggleFinishedEmptyState later shows or hides them by the same names.
                    CreateFinishedEmptyState(_finishedInventoryContent, "DealerReports.InventoryEmptyState", "No products in this dealer's inventory");
                    CreateFinishedEmptyState(_finishedActivityContent, "DealerReports.ActivityEmptyState", "No sales or robberies recorded for this dealer today");
                    UiStartupStage("FINISHED_SCENE_WIRING_BEGIN");
                    // Buttons and unread dots are set up before _finishedUiReady is set. Fitting
                    // and showing the first tab happen after it.
                    WireFinishedButtons();
                    MakeUnreadDot();
                    MakeFinishedTabUnreadDots();
                    _finishedTab = CustomTab.Home;
                    _finishedUiReady = true;
                    UiStartupStage("FINISHED_SCENE_FIT_BEGIN");
                    FitFinishedUi();
                    ShowFinishedTab();
                    UiStartupStage("FINISHED_SCENE_READY");
                    MelonLogger.Msg($"DealerReports 2.8.10: loaded {document.nodes.Count} finished Unity scene nodes and live controls after opening the app.");
                    return true;
                }
            }
            catch (Exception ex)
            {
                // The stage name carries the exception type, for example
                // FINISHED_SCENE_MANAGED_EXCEPTION_InvalidDataException.
                UiStartupStage("FINISHED_SCENE_MANAGED_EXCEPTION_" + ex.GetType().Name);
                MelonLogger.Error("Finished UI import failed; falling back to original UI: " + ex);
                ClearFinishedUi();
                return false;
            }
        }

        /// <summary>
        /// Finds the ScrollRect on the named owner, then a child called Viewport, then the named
        /// content object under the viewport, and links them. The viewport gets a hidden Image and
        /// Mask pair for clipping. The scrollbar is optional, but once it is found its handle is
        /// required.
        /// </summary>
        private void SetupFinishedScroll(string owner, string content, string scrollbar, out ScrollRect scroll, out RectTransform contentRect)
        {
            scroll = Finished(owner)?.GetComponent<ScrollRect>(); contentRect = null;
            if (scroll == null) throw new System.IO.InvalidDataException(owner + " has no ScrollRect");
            RectTransform viewport = scroll.transform.Find("Viewport")?.GetComponent<RectTransform>();
            RectTransform contentObject = viewport?.Find(content)?.GetComponent<RectTransform>();
            if (viewport == null || contentObject == null) throw new System.IO.InvalidDataException(owner + " has no valid viewport/content");
            scroll.viewport = viewport; scroll.content = contentObject; contentRect = contentObject;
            Image viewportImage = viewport.GetComponent<Image>() ?? viewport.gameObject.AddComponent<Image>();
            viewportImage.color = Color.white; viewportImage.raycastTarget = true;
            var viewportMask = viewport.GetComponent<Mask>() ?? viewport.gameObject.AddComponent<Mask>();
            viewportMask.showMaskGraphic = false;
            // The scrollbar is looked up only as a direct child of the scroll view. If it is
            // absent, the ScrollRect keeps working without one.
            Transform barObject = scroll.transform.Find(scrollbar);
            Scrollbar bar = barObject?.GetComponent<Scrollbar>();
            if (bar != null)
            {
                // The handle is searched under the scrollbar first and then under the scroll view
                // itself, covering both places the scene can put Sliding Area.
                RectTransform handle = bar.transform.Find("Sliding Area/Handle")?.GetComponent<RectTransform>();
                if (handle == null) handle = scroll.transform.Find("Sliding Area/Handle")?.GetComponent<RectTransform>();
                if (handle == null) throw new System.IO.InvalidDataException(owner + " scrollbar handle missing");
                bar.handleRect = handle;
                bar.targetGraphic = handle.GetComponent<Image>();
                // When a ScrollRect scrolls both ways, only its horizontal scrollbar slot is
                // filled.
                if (scroll.horizontal) scroll.horizontalScrollbar = bar; else if (scroll.vertical) scroll.verticalScrollbar = bar;
            }
        }

        /// <summary>
        /// Moves a list back to its top by zeroing the content's y offset and setting the
        /// normalized position to 1, which is the top for a vertical ScrollRect. Null arguments
        /// make it a no-op.
        /// </summary>
        private static void ResetFinishedScrollTop(ScrollRect sc, RectTransform content)
        {
            if (sc == null || content == null) return;
            content.anchoredPosition = new Vector2(content.anchoredPosition.x, 0f);
            sc.verticalNormalizedPosition = 1f;
        }

        /// <summary>
        /// Adds a hidden, 19-point wrapped label 38 units below the top of the given content. It
        /// does nothing when the parent is null or a child with the same name already exists, so
        /// repeated calls create at most one label.
        /// </summary>
        private static void CreateFinishedEmptyState(RectTransform parent, string name, string message)
        {
            if (parent == null || parent.Find(name) != null) return;
            Text label = S1API.UI.UIFactory.Text(name, message, parent,
                19, TextAnchor.MiddleCenter, FontStyle.Normal);
            GameObject obj = label.gameObject;
            RectTransform rt = obj.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(.5f, 1f);
            rt.pivot = new Vector2(.5f, 1f);
            rt.anchoredPosition = new Vector2(0f, -38f);
            rt.sizeDelta = new Vector2(420f, 70f);
            label.color = new Color(.57f, .88f, .90f, .95f);
            label.alignment = TextAnchor.MiddleCenter;
            label.horizontalOverflow = HorizontalWrapMode.Wrap;
            label.verticalOverflow = VerticalWrapMode.Overflow;
            label.raycastTarget = false;
            obj.SetActive(false);
        }

        /// <summary>
        /// Shows or hides the label created by CreateFinishedEmptyState. A null parent or missing
        /// label is ignored.
        /// </summary>
        private static void ToggleFinishedEmptyState(RectTransform parent, string name, bool enabled)
        {
            Transform empty = parent?.Find(name);
            if (empty != null) empty.gameObject.SetActive(enabled);
        }

        /// <summary>
        /// Uses the named Button if one exists. Otherwise it turns a same-named Image into a
        /// clickable button. Every bound action is followed by Refresh, so handlers only change
        /// state and the redraw happens in one place.
        /// </summary>
        private void BindFinished(string name, Action action)
        {
            Button b = FinishedButton(name);
            if (b == null)
            {
                Image image = FinishedImage(name);
                if (image != null) { b = image.gameObject.AddComponent<Button>(); b.targetGraphic = image; image.raycastTarget = true; }
            }
            // A name with neither a button nor an image gets only a warning, so a renamed scene
            // element fails quietly instead of aborting the UI.
            if (b != null) S1API.Utils.ButtonUtils.AddListener(b, () => { action(); Refresh(); });
            else MelonLogger.Warning("DealerReports UI missing button: " + name);
        }

        private void WireFinishedButtons()
        {
            BindFinished("PreviousDealerButton", () => StepDealer(-1));
            BindFinished("NextDealerButton", () => StepDealer(1));
            // Each handler captures its own tab value through the local copy, so each nav button
            // opens its own tab.
            foreach (var nav in new (string, CustomTab)[] { ("OverviewButton", CustomTab.Overview), ("InventoryButton", CustomTab.Inventory), ("ActivityButton", CustomTab.Activity), ("SettingsButton", CustomTab.Settings) })
            { var selected = nav.Item2; BindFinished(nav.Item1, () => { _finishedTab = selected; ShowFinishedTab(); }); }
            // The IconDR mark returns to Home. It is wired directly rather than through
            // BindFinished, so a missing mark logs no warning, and an existing Button on it is
            // reused.
            GameObject homeMark = Finished("IconDR");
            if (homeMark != null)
            {
                Image image = homeMark.GetComponent<Image>();
                if (image != null) image.raycastTarget = true;
                Button b = homeMark.GetComponent<Button>() ?? homeMark.AddComponent<Button>(); b.targetGraphic = image;
                S1API.Utils.ButtonUtils.AddListener(b, () => { _finishedTab = CustomTab.Home; ShowFinishedTab(); Refresh(); });
            }
            // Both graph mode buttons update the local flag and the mod setting together and reset
            // _finishedGraphRevision to -1. Refresh then runs through BindFinished.
            BindFinished("GraphModeHourlyButton", () => { _finishedDaily = false; NightlyDealerReportsMod.Current?.PhoneSetGraphDailyMode(false); _finishedGraphRevision = -1; });
            BindFinished("GraphModeDailyButton", () => { _finishedDaily = true; NightlyDealerReportsMod.Current?.PhoneSetGraphDailyMode(true); _finishedGraphRevision = -1; });
            BindFinished("DealerReportsToggleOnButton", () => EnsureReports(true));
            BindFinished("DealerReportsToggleOffButton", () => EnsureReports(false));
            // The interval buttons pass 1, 6, 12 or 24 hours to PhoneSelectCadence.
            foreach (var cadence in new (int, string)[] { (1, "ReportInterval1HButton"), (6, "ReportInterval6HButton"), (12, "ReportInterval12HRButton"), (24, "ReportInterval24HRButton") })
            { var hrs = cadence.Item1; BindFinished(cadence.Item2, () => NightlyDealerReportsMod.Current?.PhoneSelectCadence(hrs)); }
            // The plus and minus buttons pass the same step of 30 with opposite signs.
            BindFinished("ReportTimeButton+", () => NightlyDealerReportsMod.Current?.PhoneChangeTime(0, 30));
            BindFinished("ReportTimeButton-", () => NightlyDealerReportsMod.Current?.PhoneChangeTime(0, -30));
            BindFinished("LowStockAlertsButton", () => NightlyDealerReportsMod.Current?.PhoneToggleAlerts());
            BindFinished("ThresholdButton+", () => NightlyDealerReportsMod.Current?.PhoneChangeLowStockThreshold(1));
            BindFinished("ThresholdButton-", () => NightlyDealerReportsMod.Current?.PhoneChangeLowStockThreshold(-1));
            // The infinite-retention button passes 0 days. The other buttons pass 7, 14, 30 or
            // 100.
            foreach (var option in new (int, string)[] { (7, "HistoryRetention7D"), (14, "HistoryRetention14DButton"), (30, "HistoryRetention30DButton"), (100, "HistoryRetention100DButton"), (0, "HistoryRetentionInfiniteButton") })
            { var days = option.Item1; BindFinished(option.Item2, () => NightlyDealerReportsMod.Current?.PhoneSetHistoryRetention(days)); }
            BindFinished("ScaleModeAutoButton", () => NightlyDealerReportsMod.Current?.PhoneSetGraphScaleAuto(true));
            BindFinished("ScaleModeManualButton", () => NightlyDealerReportsMod.Current?.PhoneSetGraphScaleAuto(false));
            BindFinished("MaxValueButton+", () => ClickFinishedGraphMax(1));
            BindFinished("MaxValueButton-", () => ClickFinishedGraphMax(-1));
        }

        /// <summary>
        /// Each accepted click changes the graph maximum by 1000 in the given direction, so -1
        /// passes -1000. A click is skipped while a repeating hold in the same direction is active,
        /// or while it falls inside the ignore window for that direction.
        /// </summary>
        private void ClickFinishedGraphMax(int direction)
        {
            // A hold press also produces one click when released; the hold
            // itself is handled in the update path. Ignore only that
            // immediate click, not later intentional clicks, so a hold
            // cannot step twice.
            if ((_finishedMaxHoldRepeated && _finishedMaxHoldDirection == direction) ||
                (_finishedMaxIgnoreClickDirection == direction && Time.unscaledTime <= _finishedMaxIgnoreClickUntil))
            {
                // Clearing the ignore direction makes the window one-shot. A second click in the
                // same window is accepted unless a hold is still repeating in that direction.
                _finishedMaxIgnoreClickDirection = 0;
                return;
            }
            NightlyDealerReportsMod.Current?.PhoneChangeGraphMaximum(direction * 1000);
        }
    }
}
