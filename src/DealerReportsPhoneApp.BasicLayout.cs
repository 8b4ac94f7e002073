/*
 * Builds and tears down the phone app's screen for the nightly dealer reports. OnCreatedUI only
 * stores the container, and the real build happens in BuildPhoneUiOnFirstOpen. That method tries
 * the finished UI, then the custom UI, then the basic tabbed layout defined here, and stops at the
 * first one that succeeds. Each startup stage is written to a status file. The tab bar, dealer
 * menu and dealer stepping all share the same state fields (_tab, _dealerMenuExpanded,
 * _dealerMenuPage, _selectedDealerKey). OnDestroyed resets those fields and every cached UI
 * reference so the next phone instance starts from scratch.
 */
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.UI;
using S1API.PhoneApp;

namespace NightlyDealerReports;

public sealed partial class DealerReportsPhoneApp : PhoneApp
{
    /// <summary>
    /// Status file under MelonLoader's UserData folder. UiStartupStage overwrites it, so it only
    /// ever holds the latest stage reached.
    /// </summary>
    private static string UiStatusPath => System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "NightlyDealerReports", "ui_startup_status.txt");
    /// <summary>
    /// Only the file's presence is checked, never its contents. If it exists, the finished UI is
    /// skipped and the fallbacks are used.
    /// </summary>
    private static string FinishedUiSafeModePath => System.IO.Path.Combine(MelonEnvironment.UserDataDirectory, "NightlyDealerReports", "disable_finished_ui.flag");
    /// <summary>
    /// WriteAllText replaces the file on every call, so after a crash it names the last stage the
    /// startup reached. All I/O errors are swallowed so that status logging can never interrupt the
    /// UI build.
    /// </summary>
    private static void UiStartupStage(string stage)
    {
        try
        {
            var p = UiStatusPath;
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(p)!);
            // The "O" format gives a round-trip ISO 8601 timestamp in local time, followed by the
            // stage name and a newline.
            System.IO.File.WriteAllText(p, System.DateTime.Now.ToString("O") + " | " + stage + System.Environment.NewLine);
        }
        catch { }
    }
    /// <summary>
    /// These artwork caches are static, so they outlive a single app instance. Clearing them makes
    /// a new phone reload its textures and sprites instead of reusing references held over from the
    /// previous instance.
    /// </summary>
    private static void ResetArtworkReferencesForNewPhone()
    {
        _ringTexture = null;
        _brandTexture = null;
        _backgroundTexture = null;
        _iconTexture = null;
        _ringSprite = null;
        _brandSprite = null;
        _backgroundSprite = null;
        _iconSprite = null;
        Portraits.Clear();
        PortraitTextures.Clear();
        _customSprites.Clear();
        _customTextures.Clear();
    }
    /// <summary>
    /// Runs the reset before anything else, so the null checks below always load the icon fresh.
    /// Active is then pointed at this instance. A failed icon load only logs a warning and leaves
    /// the icon unset by this code.
    /// </summary>
    protected override void OnCreated()
    {
        base.OnCreated();
        ResetArtworkReferencesForNewPhone();
        Active = this;
        try
        {
            if (_iconTexture == null) _iconTexture = LoadPng("NightlyDealerReports.Assets.Icon");
            // ToSprite is skipped when the PNG failed to load, so a missing resource leaves the
            // sprite null rather than throwing here.
            if (_iconSprite == null) _iconSprite = _iconTexture == null ? null : ToSprite(_iconTexture);
            if (_iconSprite != null) SetIconSprite(_iconSprite);
        }
        catch (System.Exception ex) { MelonLogger.Warning("DealerReports: icon fallback: " + ex.Message); }
    }
    /// <summary>
    /// Returns every UI reference to null, empties every row, button and icon collection, and
    /// resets signatures to empty and the menu page to 0. This leaves a later OnCreatedUI and
    /// first-open build with the same starting state as a fresh instance.
    /// </summary>
    protected override void OnDestroyed()
    {
        _deferredUiContainer = null;
        _deferredUiAttempted = false;
        _deferredUiBuilding = false;
        ClearFinishedUi();
        ClearCustomUi();
        _buttons.Clear(); _outlines.Clear();
        _scrollContent = null; _scrollView = null;
        _stockThresholdText = null; _timeText = _summary = _tracking = _callbacks = _schedule = _notice = null;
        _timePanel = null; _layoutLogged = false;
        _summaryTabRoot = _dashboardTabRoot = _inventoryTabRoot = _settingsTabRoot = null;
        _portraitHero = null; _heroDealerMenu = null;
        _heroSelectedPortrait = _heroLeftPortrait = _heroRightPortrait = null;
        _heroName = _heroIndex = _heroDots = _heroNew = _lowStockNew = null;
        _activityNew = _inventoryNew = null;
        _portraitFade = null; _heroRect = null;
        _inventoryScroller = null; _inventoryScrollContent = null;
        _dealerKeys.Clear(); _transitionActive = false; _portraitShownFor = ""; _wasOpen = false; _lastRenderedRevision = -1; _homeBadge.Reset();
        _tab = ActiveTab.Overview;
        _dealerPosition = _dealerOverview = _dealerCash = null;
        _dealerProducts = _dealerInventory = _dealerCustomerSales = null;
        _inventoryRows.Clear(); _inventorySignature = ""; _summaryInventorySignature = "";
        _summaryInventoryRows.Clear();
        _soldRows.Clear(); _summarySoldRows.Clear(); _knownProductIcons.Clear(); _soldSignature = _summarySoldSignature = "";
        _expandedProducts.Clear();
        _summaryInventoryCard = null; _summaryInventoryText = null;
        _summaryDealerMenu = _detailDealerMenu = null; _dealerMenuExpanded = false; _dealerMenuPage = 0; _dealerMenuSignature = ""; _dealerMenuButtonIds.Clear();
        _productsCard = _inventoryCard = _customersCard = null;
        _dealerScrollContent = null; _dealerScroller = _summaryScroller = null;
        _summaryTime = _summarySales = _summaryPayout = _summaryGrandTotal = _summaryLowStock = null;
        _summarySalesCard = _summaryStockCard = _summaryDivider = null;
        _summaryScrollContent = null;
        // Active is cleared only if it still points to this instance, so a newer instance that has
        // already registered keeps its reference.
        if (Active == this) Active = null;
        base.OnDestroyed();
    }
    /// <summary>
    /// Builds nothing here. It stores the container and resets both deferred flags so the first
    /// open triggers a full build.
    /// </summary>
    protected override void OnCreatedUI(GameObject container)
    {
        _deferredUiContainer = container;
        _deferredUiAttempted = false;
        _deferredUiBuilding = false;
        UiStartupStage("REGISTERED_DEFERRED_WAITING_FOR_FIRST_OPEN");
        MelonLogger.Msg("DealerReports 2.8.10: phone registered; finished UI deferred until first open (save-load safeguard).");
    }


    /// <summary>
    /// Attempt order is finished UI (unless the safe-mode flag file exists), then custom UI, then
    /// the basic layout below. A successful attempt calls Refresh and returns, so later fallbacks
    /// never run on top of it.
    /// </summary>
    private void BuildPhoneUiOnFirstOpen(GameObject container)
    {
        UiStartupStage("FIRST_OPEN_PORTRAITS_BEGIN");
        LoadPortraitAssets();
        UiStartupStage("FIRST_OPEN_PORTRAITS_DONE");
        bool safeMode = System.IO.File.Exists(FinishedUiSafeModePath);
        if (safeMode)
            MelonLogger.Warning("DealerReports: disable_finished_ui.flag present; using legacy Unity design for crash isolation.");
        if (!safeMode && TryCreateFinishedUi(container))
        {
            Refresh();
            return;
        }
        UiStartupStage("FIRST_OPEN_V26_FALLBACK_BEGIN");
        if (TryCreateCustomUi(container))
        {
            Refresh();
            return;
        }
        // The basic layout reuses the shared button, outline, row and signature state. Clearing it
        // here discards any entries the failed attempts may have registered before this layout
        // creates its own.
        UiStartupStage("FIRST_OPEN_BASIC_FALLBACK_BEGIN");
        _buttons.Clear(); _outlines.Clear();
        _dealerMenuButtonIds.Clear();
        _dealerMenuSignature = "";
        _dealerMenuExpanded = false;
        _dealerMenuPage = 0;
        _expandedProducts.Clear();
        _inventoryRows.Clear();
        _summaryInventoryRows.Clear();
        _soldRows.Clear();
        _summarySoldRows.Clear();
        _knownProductIcons.Clear();
        _soldSignature = _summarySoldSignature = _inventorySignature = _summaryInventorySignature = "";
        _dealerKeys.Clear(); _transitionActive = false; _portraitShownFor = ""; _layoutLogged = false;
        try
        {
            LoadPortraitAssets();
            // The wallpaper panel is the parent of everything in this layout. Its Navy colour
            // stays visible if the background sprite can't be loaded.
            var wallpaper = S1API.UI.UIFactory.Panel("DealerReports.Wallpaper", container.transform, Navy, null, null, true);
            var wallpaperImage = wallpaper.GetComponent<Image>();
            if (wallpaperImage != null)
            {
                try
                {
                    if (_backgroundTexture == null) _backgroundTexture = LoadPng("NightlyDealerReports.Assets.BackgroundV3");
                    if (_backgroundSprite == null) _backgroundSprite = ToSprite(_backgroundTexture);
                    // White colour shows the sprite untinted, and preserveAspect false stretches
                    // it to fill the whole panel.
                    wallpaperImage.sprite = _backgroundSprite;
                    wallpaperImage.color = Color.white;
                    wallpaperImage.preserveAspect = false;
                }
                catch (System.Exception bgEx) { MelonLogger.Warning("DealerReports: backdrop unavailable: " + bgEx.Message); }
                // Set outside the inner try, so the backdrop never intercepts clicks even when the
                // sprite failed to load.
                wallpaperImage.raycastTarget = false;
            }
            BuildHeader(wallpaper.transform);
            BuildTabBar(wallpaper.transform);

            // Four sibling roots, one per tab. ApplySelectedTab keeps exactly one active. The
            // Settings root holds three sections: pinned controls, scroll cards and the test
            // footer.
            _summaryTabRoot = S1API.UI.UIFactory.Panel("DealerReports.OverviewTab", wallpaper.transform, Color.clear, null, null, true);
            _inventoryTabRoot = S1API.UI.UIFactory.Panel("DealerReports.InventoryTab", wallpaper.transform, Color.clear, null, null, true);
            _dashboardTabRoot = S1API.UI.UIFactory.Panel("DealerReports.ActivityTab", wallpaper.transform, Color.clear, null, null, true);
            _settingsTabRoot = S1API.UI.UIFactory.Panel("DealerReports.SettingsTab", wallpaper.transform, Color.clear, null, null, true);
            foreach (var tabRoot in new[] { _summaryTabRoot, _inventoryTabRoot, _dashboardTabRoot, _settingsTabRoot }) DisableBackgroundRaycast(tabRoot);
            BuildSummaryTab(_summaryTabRoot.transform);
            BuildInventoryTab(_inventoryTabRoot.transform);
            BuildDealerDashboard(_dashboardTabRoot.transform);
            BuildPinnedControls(_settingsTabRoot.transform);
            BuildScrollCards(_settingsTabRoot.transform);
            BuildTestFooter(_settingsTabRoot.transform);
            // Built after the tab roots, so Unity draws the portrait hero above them. The dealer
            // menu is added last and therefore draws over the hero.
            BuildPortraitHero(wallpaper.transform);
            _heroDealerMenu = BuildDealerMenu("DealerReports.DealerListOverlay", wallpaper.transform);
            // The overview and hero share one menu object, and no separate detail menu exists in
            // this layout.
            _summaryDealerMenu = _heroDealerMenu;
            _detailDealerMenu = null;
            ApplySelectedTab();
            Refresh();
            MelonLogger.Msg("DealerReports UI 2.3.0 created: Overview / Inventory / Activity / Settings; local portraits and soft transitions.");
        }
        catch (System.Exception ex)
        {
            // Any exception in the build falls through to BuildFallback. If that also throws, the
            // error is only logged.
            MelonLogger.Error("DealerReports UI 2.3.0: build failed: " + ex);
            try { BuildFallback(container); } catch (System.Exception fb) { MelonLogger.Error("DealerReports fallback failed: " + fb); }
        }
    }

    /// <summary>
    /// The header is pinned at the top with height 110. In the signal loop, bar i spans
    /// 0.882+0.023i to 0.899+0.023i horizontally. Its third and fourth Place arguments are 78-12i
    /// and 13+12i, which always sum to 91. For example, i=0 gives 78 and 13, and i=3 gives 42 and
    /// 49.
    /// </summary>
    private void BuildHeader(Transform parent)
    {
        var header = S1API.UI.UIFactory.Panel("DealerReports.Header", parent, new Color(0.005f, 0.04f, 0.045f, 0.90f));
        PinTop(header, 0, 110, 0f);
        Outline(header, DividerColor);
        var leaf = S1API.UI.UIFactory.Panel("DealerReports.LeafBrand", header.transform, new Color(0.02f, 0.13f, 0.095f, 1f));
        Place(leaf, 0.024f, 0.185f, 9f, 91f);
        var brandImage = leaf.GetComponent<Image>();
        if (brandImage != null)
        {
            // Falls back to the app icon sprite when no brand sprite is cached.
            brandImage.sprite = _brandSprite ?? _iconSprite;
            brandImage.color = Color.white;
            brandImage.preserveAspect = true;
            brandImage.raycastTarget = false;
        }
        Outline(leaf, BrightTeal);
        Text("DealerReports.Header1", "DealerReports", header.transform, 0.205f, 0.87f, 11f, 42f, 36, White, FontStyle.Bold, TextAnchor.MiddleLeft);
        Text("DealerReports.Header2", "SALES DASHBOARD", header.transform, 0.205f, 0.88f, 51f, 37f, 21, BrightTeal, FontStyle.Bold, TextAnchor.MiddleLeft);
        for (int i = 0; i < 4; i++)
        {
            var bar = S1API.UI.UIFactory.Panel("DealerReports.Signal." + i, header.transform, Lime);
            Place(bar, 0.882f + 0.023f * i, 0.899f + 0.023f * i, 78f - i * 12f, 13f + i * 12f);
            DisableBackgroundRaycast(bar);
        }
    }
    /// <summary>
    /// Does nothing for panels without an Image component.
    /// </summary>
    private static void DisableBackgroundRaycast(GameObject panel)
    {
        var image = panel.GetComponent<Image>();
        if (image != null) image.raycastTarget = false;
    }
    /// <summary>
    /// Pinned 117 units down, just under the 110-high header. Tab i spans left = 0.014 + 0.246i
    /// with width 0.232, leaving gaps of 0.014. For example, i=3 covers 0.752 to 0.984.
    /// </summary>
    private void BuildTabBar(Transform parent)
    {
        var bar = S1API.UI.UIFactory.Panel("DealerReports.TabBar", parent, new Color(0.005f, 0.055f, 0.056f, 0.98f));
        PinTop(bar, 117f, 74f, 9f);
        Outline(bar, DividerColor);
        var tabs = new[] {
            ("NDR.TabOverview", ActiveTab.Overview),
            ("NDR.TabInventory", ActiveTab.Inventory),
            ("NDR.TabActivity", ActiveTab.Activity),
            ("NDR.TabSettings", ActiveTab.Settings)
        };
        for (int i = 0; i < tabs.Length; i++)
        {
            // The tab value is a new local on each iteration, so each button's lambda captures its
            // own tab rather than the last one.
            var (id, tab) = tabs[i];
            float left = 0.014f + i * 0.246f;
            float right = left + 0.232f;
            // Clicking a tab also collapses the dealer menu before the tab visibility is
            // reapplied.
            Button(id, bar.transform, left, right, 8f, 57f, 20, () => { _tab = tab; _dealerMenuExpanded = false; ApplySelectedTab(); }, DividerColor);
        }
        // Both indicators start empty. Each sits at the right end of its tab's slot: Inventory
        // spans 0.260–0.492 and Activity spans 0.506–0.738.
        _inventoryNew = Text("DealerReports.InventoryUnreadIndicator", "", bar.transform, 0.438f, 0.492f, 0f, 18, 16, Alarm, FontStyle.Bold, TextAnchor.MiddleCenter);
        _activityNew = Text("DealerReports.ActivityUnreadIndicator", "", bar.transform, 0.681f, 0.736f, 0f, 18, 16, Alarm, FontStyle.Bold, TextAnchor.MiddleCenter);
    }

    /// <summary>
    /// Updates root visibility, hero and dealer menu visibility, and the look of each tab button.
    /// Selection is found by comparing (int)_tab to the array index, so both arrays must follow
    /// ActiveTab's numeric order.
    /// </summary>
    private void ApplySelectedTab()
    {
        if (_summaryTabRoot != null) _summaryTabRoot.SetActive(_tab == ActiveTab.Overview);
        if (_inventoryTabRoot != null) _inventoryTabRoot.SetActive(_tab == ActiveTab.Inventory);
        if (_dashboardTabRoot != null) _dashboardTabRoot.SetActive(_tab == ActiveTab.Activity);
        if (_settingsTabRoot != null) _settingsTabRoot.SetActive(_tab == ActiveTab.Settings);
        // Settings is the only tab that hides the portrait hero. UpdateDealerMenuVisibility hides
        // the menu there as well.
        if (_portraitHero != null) _portraitHero.SetActive(_tab != ActiveTab.Settings);
        UpdateDealerMenuVisibility();
        string[] labels = { "OVERVIEW", "INVENTORY", "ACTIVITY", "SETTINGS" };
        string[] ids = { "NDR.TabOverview", "NDR.TabInventory", "NDR.TabActivity", "NDR.TabSettings" };
        for (int i = 0; i < ids.Length; i++)
        {
            bool selected = (int)_tab == i;
            SetState(ids[i], selected, labels[i], selected ? Lime : Off);
            // TryGetValue skips any id that was never registered as a button or outline, so
            // missing entries don't throw.
            if (_buttons.TryGetValue(ids[i], out var button)) button.Label.color = selected ? Navy : White;
            if (_outlines.TryGetValue(ids[i], out var outline)) outline.effectColor = selected ? Lime : DividerColor;
        }
    }
    /// <summary>
    /// Builds the Overview tab as three cards in a scroll list. In the basic layout, the scroller
    /// starts 390 units from the top with 9-unit side margins.
    /// </summary>
    private void BuildSummaryTab(Transform parent)
    {
        var content = S1API.UI.UIFactory.ScrollableVerticalList("DealerReports.OverviewScroll", parent, out var scroller);
        _summaryScrollContent = content;
        _summaryScroller = scroller;
        Stretch(scroller.gameObject, 9, 9, 390f, 17f);
        ConfigureScroll(content, scroller);
        _summarySalesCard = Card("DealerReports.OverviewSales", content, 278f);
        Heading(_summarySalesCard.transform, "DEALER OVERVIEW", "D", 0);
        _summarySales = Text("DealerReports.OverviewStats", "", _summarySalesCard.transform, 0.065f, 0.94f, 54f, 153f, 25, White, FontStyle.Normal, TextAnchor.MiddleLeft);
        var cashStrip = S1API.UI.UIFactory.Panel("DealerReports.OverviewCashBar", _summarySalesCard.transform, new Color(0.18f, 0.13f, 0.015f, 0.94f));
        Place(cashStrip, 0.055f, 0.945f, 216f, 50f);
        Outline(cashStrip, Gold);
        _summaryPayout = Text("DealerReports.OverviewHolding", "", cashStrip.transform, 0.03f, 0.97f, 1f, 47f, 23, Gold, FontStyle.Bold, TextAnchor.MiddleCenter);
        var allDealersCard = Card("DealerReports.AllDealersTotal", content, 147f);
        Heading(allDealersCard.transform, "ALL DEALERS TODAY", "A", 0);
        _summaryGrandTotal = Text("DealerReports.AllDealersTotalText", "", allDealersCard.transform, 0.055f, 0.945f, 54f, 82f, 24, BrightTeal, FontStyle.Bold, TextAnchor.MiddleLeft);
        _summaryStockCard = Card("DealerReports.OverviewLowStock", content, 160f);
        Heading(_summaryStockCard.transform, "LOW-STOCK ALERTS", "!", 0);
        _summaryLowStock = Text("DealerReports.SummaryLowStockText", "", _summaryStockCard.transform, 0.055f, 0.91f, 55f, 84f, 23, Gold, FontStyle.Bold, TextAnchor.MiddleLeft);
        _lowStockNew = Text("DealerReports.StockNew", "", _summaryStockCard.transform, 0.77f, 0.965f, 11f, 32f, 18, Lime, FontStyle.Bold, TextAnchor.MiddleCenter);
        // The chevron on the low-stock card switches to the Inventory tab and closes the dealer
        // menu, just like clicking the tab itself.
        Button("NDR.OverviewStockOpen", _summaryStockCard.transform, 0.83f, 0.97f, 87f, 52f, 30, () => { _tab = ActiveTab.Inventory; _dealerMenuExpanded = false; ApplySelectedTab(); }, Lime);
        if (_buttons.TryGetValue("NDR.OverviewStockOpen", out var openStock)) openStock.Label.text = "›";
    }
    private void BuildInventoryTab(Transform parent)
    {
        var content = S1API.UI.UIFactory.ScrollableVerticalList("DealerReports.InventoryScroll", parent, out var scroller);
        _inventoryScrollContent = content;
        _inventoryScroller = scroller;
        // When _customUiReady is set, the scroller fills its parent with 5-unit margins. Otherwise
        // it uses the same 390-unit offset as the Overview tab.
        if (_customUiReady) Stretch(scroller.gameObject, 5, 5, 0f, 0f);
        else Stretch(scroller.gameObject, 9, 9, 390f, 17f);
        ConfigureScroll(content, scroller);
        _inventoryCard = Card("DealerReports.CurrentInventory", content, 190f);
        Heading(_inventoryCard.transform, "CURRENT INVENTORY", "I", 0);
        _dealerInventory = Text("DealerReports.CurrentInventoryCount", "", _inventoryCard.transform, 0.05f, 0.95f, 54, 45, 20, BrightTeal, FontStyle.Normal, TextAnchor.MiddleLeft);

        var cashCard = Card("DealerReports.InventoryCash", content, 97f);
        Heading(cashCard.transform, "DEALER HOLDING", "$", 0);
        _dealerCash = Text("DealerReports.InventoryCashValue", "", cashCard.transform, 0.50f, 0.955f, 51, 35, 25, Gold, FontStyle.Bold, TextAnchor.MiddleRight);
    }

    private void BuildDealerDashboard(Transform parent)
    {
        var content = S1API.UI.UIFactory.ScrollableVerticalList("DealerReports.ActivityScroll", parent, out var scroller);
        _dealerScrollContent = content;
        _dealerScroller = scroller;
        if (_customUiReady) Stretch(scroller.gameObject, 5, 5, 0f, 0f);
        else Stretch(scroller.gameObject, 9, 9, 390f, 17f);
        ConfigureScroll(content, scroller);

        var salesCard = Card("DealerReports.TodayOverview", content, 222f);
        Heading(salesCard.transform, "TODAY'S SALES", "S", 0);
        _dealerOverview = Text("DealerReports.TodayOverviewText", "", salesCard.transform, 0.055f, 0.945f, 57, 153, 23, White, FontStyle.Normal, TextAnchor.MiddleLeft);

        _productsCard = Card("DealerReports.TodayProducts", content, 167f);
        Heading(_productsCard.transform, "PRODUCTS SOLD", "P", 0);
        _dealerProducts = Text("DealerReports.TodayProductsText", "", _productsCard.transform, 0.055f, 0.945f, 58, 96, 22, White, FontStyle.Normal, TextAnchor.MiddleLeft);

        _customersCard = Card("DealerReports.TodayCustomerSales", content, 176f);
        Heading(_customersCard.transform, "CUSTOMER DEALS", "C", 0);
        _dealerCustomerSales = Text("DealerReports.TodayCustomerText", "", _customersCard.transform, 0.055f, 0.945f, 59, 104, 20, Muted, FontStyle.Normal, TextAnchor.MiddleLeft);
    }

    /// <summary>
    /// Limits the list to clamped vertical scrolling and reuses existing layout components or adds
    /// them. The layout gives each card its preferred height without stretching, and the fitter
    /// grows the content to the sum of those heights plus spacing and padding. That total is what
    /// sets the scroll range, and the 40-unit bottom padding leaves space after the last card.
    /// </summary>
    private static void ConfigureScroll(RectTransform content, ScrollRect scroller)
    {
        scroller.horizontal = false;
        scroller.vertical = true;
        scroller.movementType = ScrollRect.MovementType.Clamped;
        scroller.scrollSensitivity = 34f;
        DisableBackgroundRaycast(scroller.gameObject);

        var layout = content.GetComponent<VerticalLayoutGroup>() ?? content.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.spacing = 13f;
        layout.padding = new RectOffset(10, 10, 12, 40);
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childControlHeight = true;
        layout.childForceExpandHeight = false;
        layout.childControlWidth = true;
        layout.childForceExpandWidth = true;

        var fitter = content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
    }

    /// <summary>
    /// The menu is created hidden. Only UpdateDealerMenuVisibility shows it again.
    /// </summary>
    private static GameObject BuildDealerMenu(string name, Transform parent)
    {
        var menu = S1API.UI.UIFactory.Panel(name, parent, new Color(0.015f, 0.09f, 0.125f, 1.0f));
        PinTop(menu, 373f, 60f, 28f);
        Outline(menu, Gold);
        menu.SetActive(false);
        return menu;
    }

    /// <summary>
    /// Opening the menu always starts at page 0. Closing it leaves the page value unchanged.
    /// </summary>
    private void ToggleDealerMenu()
    {
        _dealerMenuExpanded = !_dealerMenuExpanded;
        if (_dealerMenuExpanded) _dealerMenuPage = 0;
        UpdateDealerMenuVisibility();
    }

    private void UpdateDealerMenuVisibility()
    {
        // The menu is shown only while it is expanded and the Settings tab is not selected.
        if (_heroDealerMenu != null) _heroDealerMenu.SetActive(_dealerMenuExpanded && _tab != ActiveTab.Settings);
    }

    /// <summary>
    /// Choosing the dealer that is already selected just closes the menu. Otherwise, slide
    /// direction comes from list positions: an unknown current key gives IndexOf = -1, which counts
    /// as forward. For example, moving from index 2 to index 0 gives -1, a backward slide. Expanded
    /// products and inventory signatures are reset so they no longer belong to the previous dealer.
    /// </summary>
    private void SelectDealer(string key)
    {
        if (_selectedDealerKey == key) { _dealerMenuExpanded = false; UpdateDealerMenuVisibility(); return; }
        int currentIndex = _dealerKeys.IndexOf(_selectedDealerKey);
        int nextIndex = _dealerKeys.IndexOf(key);
        _selectedDealerKey = key;
        _dealerMenuExpanded = false;
        _dealerMenuPage = 0;
        _expandedProducts.Clear();
        _inventorySignature = _summaryInventorySignature = "";
        StartDealerTransition(currentIndex <= nextIndex ? 1f : -1f);
        UpdateDealerMenuVisibility();
        // A normalized position of 1 is the top in Unity, so all three scroll lists return to the
        // top for the new dealer.
        if (_summaryScroller != null) _summaryScroller.verticalNormalizedPosition = 1f;
        if (_inventoryScroller != null) _inventoryScroller.verticalNormalizedPosition = 1f;
        if (_dealerScroller != null) _dealerScroller.verticalNormalizedPosition = 1f;
    }
    private void StepDealer(int step)
    {
        // Stepping is pointless with fewer than two dealers. An unknown current key is treated as
        // index 0.
        if (_dealerKeys.Count < 2) return;
        int current = _dealerKeys.IndexOf(_selectedDealerKey);
        if (current < 0) current = 0;
        // Adding Count keeps the result non-negative for a single step back. For example, with 3
        // dealers, current 0 and step -1, (0 - 1 + 3) % 3 = 2, which wraps to the last dealer.
        int next = (current + step + _dealerKeys.Count) % _dealerKeys.Count;
        SelectDealer(_dealerKeys[next]);
        // Written after SelectDealer so the step's sign overrides the index-based direction. This
        // makes wrapping from the last dealer to the first with +1 still slide forward.
        _transitionDirection = step > 0 ? 1f : -1f;
    }
    /// <summary>
    /// Does nothing unless both the fade group and the hero exist. It records the start on unscaled
    /// time, so the timing ignores the game's time scale, and dims the portrait to 0.35 alpha as
    /// the starting point.
    /// </summary>
    private void StartDealerTransition(float direction)
    {
        if (_portraitFade == null || _portraitHero == null) return;
        _transitionDirection = direction;
        _transitionStart = Time.unscaledTime;
        _transitionActive = true;
        _portraitFade.alpha = 0.35f;
    }
}
