/*
 * Builds and refreshes the dealer-report phone screens: the overview summary, a carousel of dealer
 * portraits, pinned toggle controls, a scrolling stack of settings cards, two footers and a basic
 * fallback panel. The Build methods create Unity UI objects and keep references in fields. The
 * Refresh methods later write text and sprites into those fields from a list of
 * DealerDashboardView, using _selectedDealerKey to pick the current dealer. Each field is
 * null-checked first, so a refresh before the matching build does nothing. Portrait sprites are
 * loaded into static dictionaries keyed by dealer name, and drawing code looks them up there.
 * Every control calls the mod through NightlyDealerReportsMod.Current?., so a tap does nothing
 * while no mod instance exists.
 */
using MelonLoader;
using S1API.PhoneApp;
using S1API.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace NightlyDealerReports;

/// <summary>
/// S1API phone application built with native Unity UI.
/// </summary>
public sealed partial class DealerReportsPhoneApp : PhoneApp
{
    /// <summary>
    /// Runs only while the Overview tab is active. Per-dealer text comes from the dealer whose key
    /// matches the selection, while the grand-total line sums every dealer in the list.
    /// </summary>
    private void RefreshSummaryTab(NightlyDealerReportsMod mod, List<DealerDashboardView> dealers)
    {
        if (_tab != ActiveTab.Overview)
            return;
        // FirstOrDefault gives null when no key matches or the list is empty, and every text below
        // treats null as no selection. RefreshPortraitHero instead falls back to the first dealer
        // in that case.
        var selected = dealers.FirstOrDefault(d => d.Key == _selectedDealerKey);
        if (_summarySales != null)
            _summarySales.text = selected == null ? "Hire a dealer to view sales" :
                $"Today's sales:    {selected.Deals} deals\nUnits sold:         {selected.Units} units\n" +
                $"Gross sales:       {selected.Gross}\nAfter dealer cut:  {selected.PlayerShare}";
        if (_summaryPayout != null)
            _summaryPayout.text = selected == null ? "No dealer selected" :
                "DEALER HOLDING     " + selected.CurrentCash;
        if (_summaryGrandTotal != null)
        {
            // Sums across all dealers regardless of selection; an empty list gives 0 units and 0
            // deals.
            int units = dealers.Sum(d => d.Units);
            int deals = dealers.Sum(d => d.Deals);
            _summaryGrandTotal.text = $"{units} products sold    •    {deals} deals\nNet payout:  {mod.PhoneAllDealerPayout}";
        }

        if (_summaryLowStock != null && _summaryStockCard != null)
        {
            // With no selected dealer this becomes an empty list, so the message chain below
            // decides the text.
            List<string> names = selected?.LowStockProductNames ?? new List<string>();
            // Counts low-stock dealers other than the selected one; with no selection the key is
            // compared against null.
            int otherDealers = dealers.Count(d => d.LowStock && d.Key != selected?.Key);
            // The cases are checked in order: listed product names, then no selection, unreliable
            // inventory, empty inventory, other dealers needing attention, and finally no
            // warnings.
            _summaryLowStock.text = names.Count > 0 ? string.Join("\n", names) :
                selected == null ? "No dealer selected" : !selected.InventoryReliable ? "Stock data unavailable" :
                selected.InventoryEntries.Count == 0 ? "Inventory Empty" :
                otherDealers > 0 ? $"{otherDealers} other dealer(s) need attention" : "No low-stock warnings";
            // The card is at least two rows tall. Example: 3 low-stock names plus another
            // low-stock dealer gives 4 rows, so height = 82 + 4 × 32 = 210, and the label gets 150
            // px starting 54 px from the top.
            int rows = Math.Max(2, names.Count + (otherDealers > 0 ? 1 : 0));
            float height = 82f + rows * 32f;
            SetLayoutHeight(_summaryStockCard, height);
            Place(_summaryLowStock.gameObject, 0.055f, 0.81f, 54f, height - 60f);
            // The NEW badge appears only when the selected dealer has unread low-stock items;
            // otherwise it is cleared.
            if (_lowStockNew != null)
                _lowStockNew.text = (selected?.UnreadLowStock ?? 0) > 0 ? "NEW" : "";
        }
    }
    /// <summary>
    /// Each asset is loaded only if not already present, so repeated calls retry only what failed
    /// before. A failure is logged as a warning and leaves that sprite null or its name absent from
    /// Portraits.
    /// </summary>
    private static void LoadPortraitAssets()
    {
        if (_brandSprite == null)
        {
            try { _brandTexture = LoadPng("NightlyDealerReports.Assets.BrandLeaf"); _brandSprite = ToSprite(_brandTexture); }
            catch (Exception ex) { MelonLogger.Warning("DealerReports brand icon: " + ex.Message); }
        }
        if (_ringSprite == null)
        {
            try { _ringTexture = LoadPng("NightlyDealerReports.Assets.PortraitRing"); _ringSprite = ToSprite(_ringTexture); }
            catch (Exception ex) { MelonLogger.Warning("DealerReports portrait ring: " + ex.Message); }
        }
        // Each entry pairs a dealer name, used as the dictionary key, with a file part that
        // completes the embedded resource name.
        foreach (var item in PortraitNames)
        {
            if (Portraits.ContainsKey(item.name))
                continue;
            try
            {
                // The texture is stored before ToSprite runs. If ToSprite throws, Portraits still
                // lacks the name, so the next call tries it again.
                var tex = LoadPng("NightlyDealerReports.Assets.Portrait." + item.file);
                PortraitTextures[item.name] = tex;
                Portraits[item.name] = ToSprite(tex);
            }
            catch (Exception ex) { MelonLogger.Warning($"DealerReports portrait {item.name}: {ex.Message}"); }
        }
    }
    /// <summary>
    /// Creates an outlined frame panel and uses its own Image to show the portrait. The main
    /// portrait gets a greener fill and a Lime outline. When no sprite exists for the name, the
    /// sprite is removed and a dark fill is shown instead. The returned Image is what SetPortrait
    /// later updates.
    /// </summary>
    private static Image DrawPortrait(Transform parent, string id, string name, float x1, float x2, float top, float height, bool main)
    {
        GameObject frame = UIFactory.Panel($"DealerReports.PortraitFrame.{id}", parent, main
            ? new Color(0.075f, 0.20f, 0.14f, 1f) : new Color(0.022f, 0.13f, 0.13f, 0.96f));
        Place(frame, x1, x2, top, height);
        Outline(frame, main ? Lime : DividerColor);
        var img = frame.GetComponent<Image>();
        if (img != null)
        {
            if (Portraits.TryGetValue(name, out var sprite))
            {
                img.sprite = sprite; img.color = Color.white; img.preserveAspect = true;
            }
            else { img.sprite = null; img.color = new Color(0.06f, 0.18f, 0.17f, 0.97f); }
            // Keeps the portrait from taking pointer events.
            img.raycastTarget = false;
        }
        // Only the main portrait gets the ring overlay, and only if the ring sprite loaded;
        // otherwise the frame is left plain.
        if (main && _ringSprite != null)
        {
            // The ring is a child of the frame, placed over the portrait image.
            var holo = UIFactory.Panel($"DealerReports.PortraitHighlight.{id}", frame.transform, Color.clear, null, null, true).GetComponent<Image>();
            if (holo != null) { holo.sprite = _ringSprite; holo.color = Color.white; holo.preserveAspect = true; holo.raycastTarget = false; }
        }
        return img;
    }

    /// <summary>
    /// Lays out the carousel: a larger centre portrait for the selected dealer, two smaller
    /// neighbours, arrow buttons that step through dealers, and a picker button whose label shows
    /// the dealer name. Sprites are assigned later by RefreshPortraitHero.
    /// </summary>
    private void BuildPortraitHero(Transform parent)
    {
        _portraitHero = UIFactory.Panel("DealerReports.PortraitHero", parent, new Color(0.010f, 0.045f, 0.043f, 0.33f));
        PinTop(_portraitHero, 195f, 190f, 0f);
        DisableBackgroundRaycast(_portraitHero);
        // Reuses an existing CanvasGroup instead of adding a second one.
        _portraitFade = _portraitHero.GetComponent<CanvasGroup>() ?? _portraitHero.AddComponent<CanvasGroup>();
        _heroRect = _portraitHero.GetComponent<RectTransform>();

        _heroSelectedPortrait = DrawPortrait(_portraitHero.transform, "Current", "", 0.399f, 0.601f, 8f, 102f, true);
        _heroLeftPortrait = DrawPortrait(_portraitHero.transform, "Previous", "", 0.228f, 0.371f, 38f, 72f, false);
        _heroRightPortrait = DrawPortrait(_portraitHero.transform, "Next", "", 0.630f, 0.773f, 38f, 72f, false);

        Button("NDR.DealerPrevious", _portraitHero.transform, 0.025f, 0.125f, 51f, 60f, 34, () => StepDealer(-1), Lime);
        Button("NDR.DealerNext", _portraitHero.transform, 0.875f, 0.975f, 51f, 60f, 34, () => StepDealer(1), Lime);
        if (_buttons.TryGetValue("NDR.DealerPrevious", out var left)) left.Label.text = "‹";
        if (_buttons.TryGetValue("NDR.DealerNext", out var right)) right.Label.text = "›";
        Button("NDR.DealerPicker", _portraitHero.transform, 0.26f, 0.74f, 113f, 43f, 25, ToggleDealerMenu, Lime);
        // Indexed without a check, so Button must already have registered this id.
        // RefreshPortraitHero writes the dealer name and menu arrow into this label.
        _heroName = _buttons["NDR.DealerPicker"].Label;

        _heroIndex = Text("DealerReports.HeroIndex", "", _portraitHero.transform, 0.24f, 0.76f, 152f, 23f, 17, Muted, FontStyle.Normal, TextAnchor.MiddleCenter);
        _heroDots = Text("DealerReports.HeroDots", "", _portraitHero.transform, 0.34f, 0.66f, 176f, 15f, 18, Lime, FontStyle.Bold, TextAnchor.MiddleCenter);
        _heroNew = Text("DealerReports.HeroNew", "", _portraitHero.transform, 0.740f, 0.975f, 155f, 27f, 16, Lime, FontStyle.Bold, TextAnchor.MiddleRight);

    }

    /// <summary>
    /// Updates the hero texts on every call. Portrait images are reassigned only when the displayed
    /// dealer changes, or when the centre image still has no sprite.
    /// </summary>
    private void RefreshPortraitHero(List<DealerDashboardView> dealers)
    {
        if (_heroName == null) return;
        int idx = dealers.FindIndex(d => d.Key == _selectedDealerKey);
        // An unmatched selection falls back to the first dealer; idx stays -1 only when the list
        // is empty.
        if (idx < 0 && dealers.Count > 0) idx = 0;
        var selected = idx >= 0 ? dealers[idx] : null;
        string selectedName = selected?.Name ?? "No dealer selected";
        // The arrow shows whether the dealer menu is expanded (▲) or collapsed (▼).
        _heroName.text = selectedName + (_dealerMenuExpanded ? " ▲" : " ▼");
        if (_heroIndex != null)
            _heroIndex.text = selected == null ? "Hire a dealer to begin" :
                $"Dealer {idx + 1} of {dealers.Count}  •  Last report {selected.LatestReportTime}";
        // Shows at most 12 dots. Example: 5 dealers with idx 2 gives "• • ● • •". When idx is 12
        // or more, no dot is filled.
        if (_heroDots != null)
            _heroDots.text = selected == null ? "" : string.Join(" ", Enumerable.Range(0, Math.Min(12, dealers.Count))
                .Select(i => i == idx ? "●" : "•"));
        if (_heroNew != null)
            _heroNew.text = selected != null && (selected.UnreadReports + selected.UnreadLowStock) > 0 ? "NEW" : "";

        // Comparing by display name skips needless sprite writes. A centre dealer with no portrait
        // has a null sprite, so this block runs again on each refresh.
        if (_portraitShownFor != selectedName || _heroSelectedPortrait?.sprite == null)
        {
            SetPortrait(_heroSelectedPortrait, selectedName, true);
            if (idx >= 0 && dealers.Count > 1)
            {
                // The neighbours wrap around the list. Example: with 4 dealers and idx 0, the left
                // index is (0 + 4 − 1) % 4 = 3 and the right index is 1. With exactly 2 dealers,
                // both sides show the same dealer.
                SetPortrait(_heroLeftPortrait, dealers[(idx + dealers.Count - 1) % dealers.Count].Name, false);
                SetPortrait(_heroRightPortrait, dealers[(idx + 1) % dealers.Count].Name, false);
            }
            else
            {
                // With one dealer or none, both side portraits get an empty name.
                SetPortrait(_heroLeftPortrait, "", false);
                SetPortrait(_heroRightPortrait, "", false);
            }
            _portraitShownFor = selectedName;
        }
    }

    /// <summary>
    /// Null images are ignored. Side portraits are tinted a translucent grey-green so the selected
    /// one stands out. Without a matching sprite, the image is cleared to a dark fill.
    /// </summary>
    private static void SetPortrait(Image? img, string name, bool selected)
    {
        if (img == null) return;
        if (Portraits.TryGetValue(name, out var sprite))
        {
            img.sprite = sprite;
            img.color = selected ? Color.white : new Color(0.72f, 0.88f, 0.83f, 0.81f);
            img.preserveAspect = true;
        }
        else
        {
            img.sprite = null; img.color = new Color(0.035f, 0.12f, 0.12f, 0.88f);
        }
    }
    /// <summary>
    /// Three toggle rows are spaced 56 px apart (52, 108, 164), and each tap forwards to a toggle
    /// on the current mod instance.
    /// </summary>
    private void BuildPinnedControls(Transform parent)
    {
        GameObject card = UIFactory.Panel("DealerReports.PinnedControls", parent, CardInk);
        PinTop(card, 195f, 218f, 13f);
        Outline(card, BrightTeal);
        Heading(card.transform, "DEALER CONTROLS", "D", 0f);
        ToggleRow(card.transform, "NDR.Tracking", "Dealer Tracking", 52f, () => NightlyDealerReportsMod.Current?.PhoneToggleTracking());
        ToggleRow(card.transform, "NDR.Reports", "Scheduled App Reports", 108f, () => NightlyDealerReportsMod.Current?.PhoneToggleReports());
        ToggleRow(card.transform, "NDR.Notifications", "Low-stock alerts", 164f, () => NightlyDealerReportsMod.Current?.PhoneToggleAlerts());
    }

    /// <summary>
    /// The vertical layout group sizes each card from the LayoutElement set by SetLayoutHeight. The
    /// ContentSizeFitter then grows the content to the cards' total preferred height, so the scroll
    /// range matches the stack. Cards appear in the order they are added.
    /// </summary>
    private void BuildScrollCards(Transform parent)
    {
        RectTransform content = UIFactory.ScrollableVerticalList("DealerReports.ScrollingSettings", parent, out ScrollRect scroll);
        _scrollContent = content; _scrollView = scroll;
        Stretch(scroll.gameObject, 9f, 9f, 425f, 113f);
        // Scrolling is vertical only and clamped, so content cannot be dragged past its ends.
        scroll.horizontal = false; scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 34f;
        var img = scroll.GetComponent<Image>();
        if (img != null) img.color = Color.clear;

        var layout = content.GetComponent<VerticalLayoutGroup>() ?? content.gameObject.AddComponent<VerticalLayoutGroup>();
        // Spacing and padding add to the content height the fitter computes, including 35 px below
        // the last card.
        layout.spacing = 17f; layout.padding = new RectOffset(10, 10, 12, 35);
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childControlHeight = true; layout.childForceExpandHeight = false;
        layout.childControlWidth = true; layout.childForceExpandWidth = true;
        var fitter = content.GetComponent<ContentSizeFitter>() ?? content.gameObject.AddComponent<ContentSizeFitter>();
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;

        BuildIntervalCard(content);
        BuildLowStockCard(content);
        BuildOptionsCard(content);
        BuildDiagnosticsCard(content);
        // Forces the layout right away. If that throws, the error is only logged and construction
        // carries on.
        try { LayoutRebuilder.ForceRebuildLayoutImmediate(content); } catch (Exception ex) { MelonLogger.Warning($"DealerReports: first scroll layout deferred: {ex.Message}"); }
    }

    /// <summary>
    /// Four preset buttons choose a report interval of 1, 6, 12 or 24 hours, each 0.217 wide with
    /// 0.014 gaps. The time panel buttons shift the delivery time by one hour or 30 minutes in
    /// either direction.
    /// </summary>
    private void BuildIntervalCard(Transform parent)
    {
        GameObject card = Card("DealerReports.Interval", parent, 312f);
        Heading(card.transform, "REPORT INTERVAL", "R", 0f);
        Text("DealerReports.IntervalTip", "How often to post in-app reports", card.transform, 0.055f, 0.945f, 52f, 28f, 19, Muted, FontStyle.Normal, TextAnchor.MiddleLeft);
        Preset("NDR.Cadence1", card.transform, 0.045f, 0.262f, 92f, 58f, 1);
        Preset("NDR.Cadence6", card.transform, 0.276f, 0.493f, 92f, 58f, 6);
        Preset("NDR.Cadence12", card.transform, 0.507f, 0.724f, 92f, 58f, 12);
        Preset("NDR.Cadence24", card.transform, 0.738f, 0.955f, 92f, 58f, 24);

        _timePanel = UIFactory.Panel("DealerReports.DeliveryTimePanel", card.transform, new Color(0.047f, 0.195f, 0.265f, 0.98f));
        Place(_timePanel, 0.055f, 0.945f, 166f, 129f);
        Outline(_timePanel, Gold);
        Text("DealerReports.TimeHeading", "DELIVERY TIME  •  24H PRESET", _timePanel.transform, 0.04f, 0.96f, 5f, 29f, 20, White, FontStyle.Bold, TextAnchor.MiddleLeft);
        _timeText = Text("DealerReports.TimeValue", "3 AM", _timePanel.transform, 0.04f, 0.46f, 40f, 69f, 43, White, FontStyle.Bold, TextAnchor.MiddleLeft);
        SmallTimeButton("NDR.HourMinus", _timePanel.transform, 0.48f, 0.59f, 47f, () => NightlyDealerReportsMod.Current?.PhoneChangeTime(-1, 0));
        SmallTimeButton("NDR.HourPlus", _timePanel.transform, 0.60f, 0.71f, 47f, () => NightlyDealerReportsMod.Current?.PhoneChangeTime(1, 0));
        SmallTimeButton("NDR.MinuteMinus", _timePanel.transform, 0.73f, 0.84f, 47f, () => NightlyDealerReportsMod.Current?.PhoneChangeTime(0, -30));
        SmallTimeButton("NDR.MinutePlus", _timePanel.transform, 0.85f, 0.96f, 47f, () => NightlyDealerReportsMod.Current?.PhoneChangeTime(0, 30));
        Text("DealerReports.TimeHelp", "H-     H+       30m-     30m+", _timePanel.transform, 0.47f, 0.985f, 92f, 23f, 17, Muted, FontStyle.Normal, TextAnchor.MiddleLeft);
    }

    private void BuildOptionsCard(Transform parent)
    {
        GameObject card = Card("DealerReports.Options", parent, 235f);
        Heading(card.transform, "REPORT OPTIONS", "O", 0f);
        ToggleRow(card.transform, "NDR.IncludeEmpty", "Dealers with zero sales", 52f, () => NightlyDealerReportsMod.Current?.PhoneToggleZeroSale());
        ToggleRow(card.transform, "NDR.Customer", "Customer sales breakdown", 108f, () => NightlyDealerReportsMod.Current?.PhoneToggleCustomerBreakdown());
        ToggleRow(card.transform, "NDR.PhoneSound", "Phone notification sound", 164f, () => NightlyDealerReportsMod.Current?.PhoneToggleSound());
    }

    /// <summary>
    /// Adjusts the low-stock threshold in steps of 1 or 5 by passing signed deltas to the mod.
    /// </summary>
    private void BuildLowStockCard(Transform parent)
    {
        GameObject card = Card("DealerReports.LowStockSettings", parent, 230f);
        Heading(card.transform, "LOW-STOCK LIMIT", "L", 0f);
        Text("DealerReports.LowStockDescription", "Minimum sellable product units (not packages)", card.transform, 0.060f, 0.940f, 52f, 42f, 19, Muted, FontStyle.Normal, TextAnchor.MiddleLeft);
        _stockThresholdText = Text("DealerReports.StockThreshold", "5 units", card.transform, 0.245f, 0.755f, 105f, 52f, 28, Gold, FontStyle.Bold, TextAnchor.MiddleCenter);
        Button("NDR.StockMinus", card.transform, 0.055f, 0.235f, 105f, 52f, 26, () => NightlyDealerReportsMod.Current?.PhoneChangeLowStockThreshold(-1));
        Button("NDR.StockPlus", card.transform, 0.765f, 0.945f, 105f, 52f, 26, () => NightlyDealerReportsMod.Current?.PhoneChangeLowStockThreshold(1));
        Button("NDR.StockMinusFive", card.transform, 0.055f, 0.475f, 169f, 47f, 22, () => NightlyDealerReportsMod.Current?.PhoneChangeLowStockThreshold(-5));
        Button("NDR.StockPlusFive", card.transform, 0.525f, 0.945f, 169f, 47f, 22, () => NightlyDealerReportsMod.Current?.PhoneChangeLowStockThreshold(5));
    }

    /// <summary>
    /// Keeps the four data rows in fields so status text can be written into them later.
    /// </summary>
    private void BuildDiagnosticsCard(Transform parent)
    {
        GameObject card = Card("DealerReports.Diagnostics", parent, 310f);
        Heading(card.transform, "STATUS & DIAGNOSTICS", "S", 0f);
        _summary = DataRow(card.transform, "CURRENT SALES DAY", 50f, 54f, BrightTeal);
        _tracking = DataRow(card.transform, "TRACKING", 113f, 49f, White);
        _callbacks = DataRow(card.transform, "CALLBACKS", 170f, 49f, Muted);
        _schedule = DataRow(card.transform, "LAST AUTOMATIC ACTION", 228f, 73f, Muted);
    }


    /// <summary>
    /// Sized through SetLayoutHeight, so it takes its height from a layout parent, unlike
    /// BuildTestFooter, which pins itself to the bottom.
    /// </summary>
    private void BuildSmallFooter(Transform parent)
    {
        GameObject footer = UIFactory.Panel("DealerReports.FooterInfo", parent, new Color(0.021f, 0.100f, 0.170f, 0.91f));
        SetLayoutHeight(footer, 70f);
        Text("DealerReports.BusinessDay", "SALES DAY 7 AM–4 AM  •  ONE CLOCK SCHEDULER", footer.transform, 0.045f, 0.955f, 6f, 43f, 17, Muted, FontStyle.Normal, TextAnchor.MiddleLeft);
        Text("DealerReports.ScrollHint", "Swipe vertically to see more settings", footer.transform, 0.045f, 0.955f, 42f, 24f, 15, BrightTeal, FontStyle.Normal, TextAnchor.MiddleLeft);
    }

    private void BuildTestFooter(Transform parent)
    {
        GameObject footer = UIFactory.Panel("DealerReports.BottomActions", parent, new Color(0.014f, 0.089f, 0.152f, 0.98f));
        PinBottom(footer, 108f, 0f);
        Rule(footer.transform, 0.04f, 0.96f, 2f, DividerColor, 2f);
        // In this footer, NDR.Test refreshes the dashboard.
        Button("NDR.Test", footer.transform, 0.045f, 0.955f, 16f, 63f, 27, () => NightlyDealerReportsMod.Current?.PhoneRefreshDashboard(), Gold);
        _notice = Text("DealerReports.ActionHint", "Read-only live data • no dealer texts sent", footer.transform, 0.045f, 0.955f, 84f, 20f, 15, Muted, FontStyle.Normal, TextAnchor.MiddleLeft);
    }

    /// <summary>
    /// Basic screen of four full-width buttons spaced 90 px apart. NDR.Tracking, NDR.Reports and
    /// NDR.Test reuse ids from the main layout, but NDR.Test here sends a test instead of
    /// refreshing. Refresh() runs at the end to fill in the labels.
    /// </summary>
    private void BuildFallback(GameObject container)
    {
        GameObject panel = UIFactory.Panel("DealerReports.Fallback", container.transform, Navy, null, null, true);
        Text("DealerReports.FallbackTitle", "DEALER REPORTS  •  BASIC PHONE CONTROLS", panel.transform, 0.04f, 0.96f, 12f, 75f, 29, White, FontStyle.Bold, TextAnchor.MiddleLeft);
        Button("NDR.Tracking", panel.transform, 0.06f, 0.94f, 115f, 68f, 25, () => NightlyDealerReportsMod.Current?.PhoneToggleTracking());
        Button("NDR.Texts", panel.transform, 0.06f, 0.94f, 205f, 68f, 25, () => NightlyDealerReportsMod.Current?.PhoneRefreshDashboard());
        Button("NDR.Reports", panel.transform, 0.06f, 0.94f, 295f, 68f, 25, () => NightlyDealerReportsMod.Current?.PhoneToggleReports());
        Button("NDR.Test", panel.transform, 0.06f, 0.94f, 385f, 68f, 25, () => NightlyDealerReportsMod.Current?.PhoneSendTest());
        Refresh();
    }
    /// <summary>
    /// Fixed-height settings card with a teal outline and a rule along its top edge. Its background
    /// does not take pointer events.
    /// </summary>
    private static GameObject Card(string id, Transform parent, float height)
    {
        GameObject card = UIFactory.Panel(id, parent, CardInk);
        SetLayoutHeight(card, height);
        Outline(card, new Color(0f, 0.82f, 0.88f, 0.92f));
        Rule(card.transform, 0.04f, 0.96f, 0f, BrightTeal, 2f);
        var img = card.GetComponent<Image>(); if (img != null) img.raycastTarget = false;
        return card;
    }

    /// <summary>
    /// Setting min and preferred height equal, with zero flexible height, means a layout group
    /// neither grows nor shrinks the object vertically, while flexibleWidth 1 lets it fill the
    /// width. sizeDelta is also set so the height holds without a layout group.
    /// </summary>
    private static void SetLayoutHeight(GameObject go, float height)
    {
        var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
        le.minHeight = height; le.preferredHeight = height; le.flexibleHeight = 0f; le.flexibleWidth = 1f;
        var rt = go.GetComponent<RectTransform>(); if (rt != null) rt.sizeDelta = new Vector2(rt.sizeDelta.x, height);
    }

    /// <summary>
    /// All offsets are relative to top. The marker box with its symbol, the title and the gold rule
    /// 44 px below top form one header block.
    /// </summary>
    private static void Heading(Transform parent, string title, string symbol, float top)
    {
        var marker = UIFactory.Panel("DealerReports.SectionMarker." + title, parent, Teal);
        Place(marker, 0.044f, 0.115f, top + 9f, 30f);
        Text("DealerReports.SectionSymbol." + title, symbol, marker.transform, 0.05f, 0.95f, 0f, 30f, 20, White, FontStyle.Bold, TextAnchor.MiddleCenter);
        Text("DealerReports.SectionLabel." + title, title, parent, 0.140f, 0.955f, top + 7f, 36f, 28, White, FontStyle.Bold, TextAnchor.MiddleLeft);
        Rule(parent, 0.045f, 0.955f, top + 44f, Gold, 2.5f);
    }
    /// <summary>
    /// The row uses the same id as its button, so the row name is id + ".Row". The label takes the
    /// left 72% of the row and the button the right part.
    /// </summary>
    private void ToggleRow(Transform parent, string id, string label, float top, Action callback)
    {
        var row = UIFactory.Panel(id + ".Row", parent, RowInk);
        Place(row, 0.04f, 0.96f, top, 50f);
        Outline(row, DividerColor);
        Text(id + ".Name", label, row.transform, 0.04f, 0.72f, 3f, 44f, 23, White, FontStyle.Bold, TextAnchor.MiddleLeft);
        Button(id, row.transform, 0.75f, 0.975f, 4f, 42f, 22, callback);
    }
    /// <summary>
    /// Each preset button captures its own hours value in the closure passed to PhoneSelectCadence.
    /// </summary>
    private void Preset(string id, Transform parent, float x1, float x2, float top, float h, int hours)
    {
        Button(id, parent, x1, x2, top, h, 26, () => NightlyDealerReportsMod.Current?.PhoneSelectCadence(hours), Gold);
    }
}
