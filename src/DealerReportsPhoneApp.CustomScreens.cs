/*
 * Builds and refreshes the phone app's custom dealer screens: the inventory, activity and settings
 * panels, the settings cards, and the financial bar chart with its hourly/daily and range
 * controls. The build methods create the UI objects and keep them in fields. RefreshCustomUi then
 * reads the current mod state on each call and pushes it into those objects. It also redraws the
 * chart only when a signature of revision, mode, range and offset changes. Several handlers set
 * _customChartSignature to -1 to force that redraw, and ClearCustomUi drops every cached reference
 * so the next build starts from empty fields.
 */
using System;
using System.Linq;
using S1API.PhoneApp;

namespace NightlyDealerReports;

public sealed partial class DealerReportsPhoneApp : PhoneApp
{
    /// <summary>
    /// Creates three transparent panels under ContentArea, fills the inventory and activity tabs,
    /// and builds the settings tab as a scroll list of cards; each control calls back into
    /// NightlyDealerReportsMod.Current, so clicks do nothing when no mod instance is current.
    /// </summary>
    private void BuildCustomOtherScreens()
    {
        var parent = ObjectNamed("ContentArea").transform;
        _customInventory = S1API.UI.UIFactory.Panel("DealerReports.CustomInventory", parent, UnityEngine.Color.clear);
        _customActivity = S1API.UI.UIFactory.Panel("DealerReports.CustomActivity", parent, UnityEngine.Color.clear);
        _customSettings = S1API.UI.UIFactory.Panel("DealerReports.CustomSettings", parent, UnityEngine.Color.clear);
        DisableBackgroundRaycast(_customInventory);
        DisableBackgroundRaycast(_customActivity);
        DisableBackgroundRaycast(_customSettings);
        // ApplyCustomTab returns early until this flag is true, and ClearCustomUi sets it back to
        // false.
        _customUiReady = true;

        BuildInventoryTab(_customInventory.transform);
        BuildDealerDashboard(_customActivity.transform);

        // The scroll list's content and view are kept in fields; the view is stretched with
        // all-zero insets and then configured before any card is added to it.
        var scroll = S1API.UI.UIFactory.ScrollableVerticalList(
            "DealerReports.CustomSettingsScroll",
            _customSettings.transform,
            out var scrollView);
        _scrollContent = scroll;
        _scrollView = scrollView;
        Stretch(scrollView.gameObject, 0f, 0f, 0f, 0f);
        ConfigureScroll(scroll, scrollView);

        // Card height 225 holds the heading plus three toggle rows at y 52, 108 and 164, 56 apart.
        // The row IDs must match the names UpdateCustomSettings passes to SetState, or their
        // displayed state never updates.
        var controls = Card("DealerReports.CustomControls", scroll, 225f);
        Heading(controls.transform, "DEALER CONTROLS", "D", 0f);
        ToggleRow(controls.transform, "NDR.Tracking", "Dealer Tracking", 52f,
            () => NightlyDealerReportsMod.Current?.PhoneToggleTracking());
        ToggleRow(controls.transform, "NDR.Reports", "Scheduled Reports", 108f,
            () => NightlyDealerReportsMod.Current?.PhoneToggleReports());
        ToggleRow(controls.transform, "NDR.Notifications", "Low-stock Alerts", 164f,
            () => NightlyDealerReportsMod.Current?.PhoneToggleAlerts());

        // The remaining cards are added to the scroll content in this order, ending with the
        // refresh card that also carries the status notice.
        BuildIntervalCard(scroll);
        BuildLowStockCard(scroll);
        BuildOptionsCard(scroll);
        BuildHistorySettings(scroll);
        BuildDiagnosticsCard(scroll);
        var refresh = Card("DealerReports.RefreshActions", scroll, 105f);
        // The label given here is replaced on every settings update with "REFRESH DASHBOARD NOW".
        Button("NDR.Test", refresh.transform, 0.04f, 0.96f, 10f, 60f, 22, () =>
            NightlyDealerReportsMod.Current?.PhoneRefreshDashboard(), Gold);
        _notice = Text("DealerReports.CustomStatus", "", refresh.transform, 0.04f, 0.96f, 72f, 24f,
            14, Muted);
    }

    /// <summary>
    /// Adds a card with four retention buttons for 7, 30, 100 and 0 days; UpdateCustomSettings
    /// later labels the 0 button "ALL" and marks the selected one.
    /// </summary>
    private void BuildHistorySettings(UnityEngine.Transform parent)
    {
        var card = Card("DealerReports.HistorySettings", parent, 164f);
        Heading(card.transform, "GRAPH HISTORY RETENTION", "H", 0f);
        Text("DealerReports.HistoryHelp", "Completed-day totals only; unlimited keeps daily summaries",
            card.transform, 0.045f, 0.955f, 46f, 42f, 17, Muted);
        var options = new[] { 7, 30, 100, 0 };
        for (var i = 0; i < options.Length; i++)
        {
            // Copying the value into a per-iteration local gives each lambda its own days;
            // capturing i instead would leave every button reading i after the loop, which is 4
            // and out of range.
            var days = options[i];
            // Buttons start at 0.04 and step 0.2325 with width 0.217, so the fourth spans 0.7375
            // to 0.9545 of the card.
            var x = 0.04f + i * 0.2325f;
            Button("NDR.History" + days, card.transform, x, x + 0.217f, 98f, 53f, 16,
                () => NightlyDealerReportsMod.Current?.PhoneSetHistoryRetention(days), DividerColor);
        }
    }

    /// <summary>
    /// Deactivates each named placeholder graph object; any name not found is skipped by the
    /// null-conditional call.
    /// </summary>
    private void HideSavedPlaceholderGraph()
    {
        foreach (var name in new[]
                 {
                     "YAxisLabels", "HourLabels", "GridLine01", "GridLine02",
                     "GridLine03", "GridLine04", "Bar01", "Bar02", "Bar03",
                     "Bar04", "Bar05", "Bar06"
                 })
            ObjectNamed(name)?.SetActive(false);
    }

    /// <summary>
    /// Adds the graph note, the 7/14/30/100-day range buttons and the older/newer arrows under
    /// GraphContainer. It does nothing until _customPlot exists.
    /// </summary>
    private void BuildGraphAccessories()
    {
        if (_customPlot == null) return;

        _customGraphNote = CustomText("DealerReports.GraphNote", "", ObjectNamed("GraphContainer").transform,
            12, Muted);
        CustomRect(_customGraphNote.gameObject, new UnityEngine.Vector2(0.5f, 1f),
            new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -52f),
            new UnityEngine.Vector2(370f, 24f));

        _customDailyRangeGroup = S1API.UI.UIFactory.Panel("DealerReports.GraphRanges",
            ObjectNamed("GraphContainer").transform, UnityEngine.Color.clear, null, null, false);
        DisableBackgroundRaycast(_customDailyRangeGroup);
        CustomRect(_customDailyRangeGroup, new UnityEngine.Vector2(0.5f, 1f),
            new UnityEngine.Vector2(0.5f, 1f), new UnityEngine.Vector2(0f, -79f),
            new UnityEngine.Vector2(230f, 26f));
        foreach (var range in new[] { 7, 14, 30, 100 })
        {
            // Fixed offsets centre the four 52-wide buttons in the 230-wide group; 100 falls to
            // the default of 83.
            var x = range switch { 7 => -83f, 14 => -28f, 30 => 28f, _ => 83f };
            // A range click resets the page offset to 0 and invalidates the signature, so the next
            // render draws the newest page at the new range.
            var button = SmallCustomButton("NDR.GraphDays" + range, range + "D",
                _customDailyRangeGroup.transform, new UnityEngine.Vector2(x, 0), new UnityEngine.Vector2(52f, 24f),
                () => { _customDailyRange = range; _customHistoryOffset = 0; _customChartSignature = -1; });
            // RenderFinancialGraph highlights these buttons by list index, so they must stay in 7,
            // 14, 30, 100 order.
            _customRangeButtons.Add(button);
        }

        _customOlderButton = SmallCustomButton("NDR.GraphOlder", "‹", ObjectNamed("GraphContainer").transform,
            new UnityEngine.Vector2(-193f, 99f), new UnityEngine.Vector2(35f, 24f), () =>
            {
                // Pages back by one full range, e.g. range 30 moves the offset 0 → 30 → 60;
                // RenderFinancialGraph disables this arrow once no older days remain.
                _customHistoryOffset += _customDailyRange;
                _customChartSignature = -1;
            });
        _customNewerButton = SmallCustomButton("NDR.GraphNewer", "›", ObjectNamed("GraphContainer").transform,
            new UnityEngine.Vector2(193f, 99f), new UnityEngine.Vector2(35f, 24f), () =>
            {
                // Pages forward but never below 0, e.g. offset 30 with range 30 goes to 0 and
                // stays there.
                _customHistoryOffset = System.Math.Max(0, _customHistoryOffset - _customDailyRange);
                _customChartSignature = -1;
            });
        // Applies the current hourly/daily mode to the controls just created.
        CustomGraphMode();
    }

    /// <summary>
    /// Tints HourlyButton (i = 0) or DailyButton (i = 1) green when it matches _customDaily, the
    /// other white. The range group and paging arrows are only shown in daily mode.
    /// </summary>
    private void CustomGraphMode()
    {
        for (var i = 0; i < 2; i++)
        {
            var image = ObjectButton(i == 0 ? "HourlyButton" : "DailyButton")?.GetComponent<UnityEngine.UI.Image>();
            if (image != null) image.color = _customDaily == (i == 1)
                ? new UnityEngine.Color(0.48f, 1f, 0.52f, 1f) : UnityEngine.Color.white;
        }
        _customDailyRangeGroup?.SetActive(_customDaily);
        _customOlderButton?.gameObject.SetActive(_customDaily);
        _customNewerButton?.gameObject.SetActive(_customDaily);
        // Forces the chart to redraw with the new mode on the next render.
        _customChartSignature = -1;
    }

    /// <summary>
    /// Activates only the panel for _customTab; a null panel is skipped. It also maps the tab onto
    /// _tab, where Home and Overview both become ActiveTab.Overview.
    /// </summary>
    private void ApplyCustomTab()
    {
        if (!_customUiReady) return;
        _customHome?.SetActive(_customTab == CustomTab.Home);
        _customOverview?.SetActive(_customTab == CustomTab.Overview);
        _customInventory?.SetActive(_customTab == CustomTab.Inventory);
        _customActivity?.SetActive(_customTab == CustomTab.Activity);
        _customSettings?.SetActive(_customTab == CustomTab.Settings);
        _tab = _customTab switch
        {
            CustomTab.Inventory => ActiveTab.Inventory,
            CustomTab.Activity => ActiveTab.Activity,
            CustomTab.Settings => ActiveTab.Settings,
            _ => ActiveTab.Overview
        };
        foreach (var nav in _customNav)
        {
            var image = nav.Value.Button.GetComponent<UnityEngine.UI.Image>();
            if (image == null) continue;
            var active = nav.Key == _customTab;
            // The active tab uses its Active sprite, or its Normal sprite when none was set, and
            // is tinted white; the others are tinted cyan.
            image.sprite = active ? nav.Value.Active ?? nav.Value.Normal : nav.Value.Normal;
            image.color = active ? UnityEngine.Color.white : new UnityEngine.Color(0f, 0.886f, 1f, 1f);
        }
        // Switching tabs invalidates the chart so a return to Overview rebuilds it.
        _customChartSignature = -1;
    }

    /// <summary>
    /// Scales the custom root uniformly so a 493×900 layout fits the host. A 986×1350 host gives
    /// min(2, 1.5) = 1.5.
    /// </summary>
    private void FitCustomUi()
    {
        if (_customRoot == null || _customHost == null) return;
        var width = _customHost.rect.width;
        var height = _customHost.rect.height;
        // Non-positive sizes are ignored, and changes under half a unit keep the current scale.
        // ClearCustomUi sets the stored size to -1 so the first fit afterwards always applies.
        if (width <= 0 || height <= 0) return;
        if (Math.Abs(width - _customWidth) < .5f && Math.Abs(height - _customHeight) < .5f) return;
        _customWidth = width;
        _customHeight = height;
        var scale = UnityEngine.Mathf.Min(width / 493f, height / 900f);
        _customRoot.localScale = UnityEngine.Vector3.one * scale;
    }

    /// <summary>
    /// Runs a full refresh from the current mod: open handling, dealer selection, read marks,
    /// header, portraits, finance figures, the sub-tabs, settings and the chart.
    /// </summary>
    private void RefreshCustomUi()
    {
        var mod = NightlyDealerReportsMod.Current;
        if (mod == null) return;
        var visible = IsOpen();
        // Only on the closed-to-open transition: verifies state, returns to Home with the dealer
        // menu collapsed, and jumps to the first unread dealer when there is one.
        if (visible && !_wasOpen)
        {
            mod.PhoneVerifyOnOpen();
            _customTab = CustomTab.Home;
            _dealerMenuExpanded = false;
            if (mod.PhoneFirstUnreadDealer.Length > 0)
                _selectedDealerKey = mod.PhoneFirstUnreadDealer;
            ApplyCustomTab();
        }
        // Updated after the check so the open handling runs once per opening, not on every refresh
        // while open.
        _wasOpen = visible;
        FitCustomUi();

        var dealers = mod.PhoneDealerDashboard();
        // If the selected key is no longer in the list, the first dealer is selected; an empty
        // list keeps the old key, which then matches no dealer.
        if (dealers.Count > 0 && dealers.All(d => d.Key != _selectedDealerKey))
            _selectedDealerKey = dealers[0].Key;
        // A different dealer than the chart last drew starts its history paging from the newest
        // page.
        if (_customChartDealer != _selectedDealerKey)
            _customHistoryOffset = 0;
        // Viewing the Activity or Inventory tab while the phone is open marks that dealer's
        // reports or stock as read.
        if (visible && _customTab == CustomTab.Activity) mod.PhoneMarkReportRead(_selectedDealerKey);
        if (visible && _customTab == CustomTab.Inventory) mod.PhoneMarkStockRead(_selectedDealerKey);
        if (_customInventoryNew != null) _customInventoryNew.text = mod.PhoneUnreadLowStock > 0 ? "NEW" : "";
        if (_customActivityNew != null) _customActivityNew.text = mod.PhoneUnreadReports > 0 ? "NEW" : "";

        _dealerKeys.Clear();
        _dealerKeys.AddRange(dealers.Select(d => d.Key));
        // selectedIndex stays -1 when no dealer matches, which leaves dealer null and shows the
        // "No dealer selected" and "No dealers" texts.
        var selectedIndex = dealers.FindIndex(d => d.Key == _selectedDealerKey);
        var dealer = selectedIndex >= 0 ? dealers[selectedIndex] : null;
        if (_customDealerName != null) _customDealerName.text = dealer?.Name ?? "No dealer selected";
        if (_customDealerIndex != null)
            _customDealerIndex.text = dealer == null ? "No dealers" : $"Dealer {selectedIndex + 1} of {dealers.Count}";
        // Portraits reload only when the selected name changes or an empty list cleared them. The
        // neighbours wrap around, so index 0 of 3 shows dealer 2 on the left and dealer 1 on the right.
        if (dealer != null && _portraitShownFor != dealer.Name)
        {
            SetPortrait(_customHeroPortrait, dealer.Name, true);
            if (dealers.Count > 1)
            {
                SetPortrait(_customLeftPortrait,
                    dealers[(selectedIndex + dealers.Count - 1) % dealers.Count].Name, false);
                SetPortrait(_customRightPortrait,
                    dealers[(selectedIndex + 1) % dealers.Count].Name, false);
            }
            _portraitShownFor = dealer.Name;
        }
        else if (dealer == null)
        {
            SetPortrait(_customHeroPortrait, "", true);
            SetPortrait(_customLeftPortrait, "", false);
            SetPortrait(_customRightPortrait, "", false);
            _portraitShownFor = "";
        }

        // An asterisk marks partial earnings on the earnings, gross and net figures; the cut shows
        // "Partial" instead of an amount in that case.
        var finance = mod.PhoneDealerFinance(_selectedDealerKey);
        if (_customEarnings != null)
            _customEarnings.text = AsMoney(finance.FinalResult) + (finance.PartialEarnings ? "*" : "");
        if (_customUnits != null) _customUnits.text = finance.Units.ToString("N0");
        if (_customGross != null) _customGross.text = AsMoney(finance.Gross) + (finance.PartialEarnings ? "*" : "");
        if (_customCut != null) _customCut.text = finance.PartialEarnings ? "Partial" : AsMoney(finance.DealerCut);
        if (_customLoss != null) _customLoss.text = AsMoney(finance.Losses);
        if (_customNet != null) _customNet.text = AsMoney(finance.FinalResult) + (finance.PartialEarnings ? "*" : "");
        RefreshInventoryTab(mod, dealers);
        RefreshDealerDashboard(mod, dealers);

        UpdateCustomSettings(mod);
        // The chart is only rendered while Overview is the selected tab; its own signature check
        // skips unchanged redraws.
        if (_customTab == CustomTab.Overview) RenderFinancialGraph(mod);
        _customLastRevision = mod.DashboardRevision;
        _lastRenderedRevision = mod.DashboardRevision;
    }

    /// <summary>
    /// Puts the sign before the dollar sign and formats with invariant grouping, so -1234.5 becomes
    /// "-$1,234.50".
    /// </summary>
    private static string AsMoney(decimal value) =>
        (value < 0 ? "-$" : "$") +
        Math.Abs(value).ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Pushes the mod's settings into the toggles, cadence and retention buttons, time and
    /// threshold texts, and the status lines.
    /// </summary>
    private void UpdateCustomSettings(NightlyDealerReportsMod mod)
    {
        SetState("NDR.Tracking", mod.PhoneTrackingEnabled,
            mod.PhoneTrackingEnabled ? "ON" : "OFF");
        SetState("NDR.Reports", mod.ClockReportsEnabled);
        SetState("NDR.Notifications", mod.AlertsEnabled);
        SetState("NDR.IncludeEmpty", mod.IncludeZeroSaleDealers);
        SetState("NDR.Customer", mod.IncludeCustomerSales);
        SetState("NDR.PhoneSound", mod.PhoneSoundEnabled);
        // The selected cadence gets a check mark and gold, e.g. cadence 6 shows "✓ 6H" while the
        // others show plain "1H", "12H", "24H".
        foreach (var hours in new[] { 1, 6, 12, 24 })
            SetState("NDR.Cadence" + hours, mod.SelectedCadence == hours,
                (mod.SelectedCadence == hours ? "✓ " : "") + hours + "H",
                mod.SelectedCadence == hours ? Gold : Off);
        foreach (var days in new[] { 7, 30, 100, 0 })
        {
            var selected = mod.GraphHistoryRetention == days;
            SetState("NDR.History" + days, selected, (selected ? "✓ " : "") + (days == 0 ? "ALL" : days + "D"),
                selected ? Lime : Off);
        }
        if (_timeText != null) _timeText.text = mod.SelectedDailyTime;
        if (_stockThresholdText != null) _stockThresholdText.text = mod.LowStockThreshold + " units";
        foreach (var name in new[] { "NDR.StockMinus", "NDR.StockPlus", "NDR.StockMinusFive", "NDR.StockPlusFive",
                     "NDR.HourMinus", "NDR.HourPlus", "NDR.MinuteMinus", "NDR.MinutePlus" })
        {
            if (!_buttons.TryGetValue(name, out var parts)) continue;
            parts.Label.text = name switch
            {
                "NDR.StockMinus" => "−", "NDR.StockPlus" => "+", "NDR.StockMinusFive" => "−5",
                "NDR.StockPlusFive" => "+5", "NDR.HourMinus" => "−", "NDR.HourPlus" => "+",
                "NDR.MinuteMinus" => "−", _ => "+"
            };
            // The hour and minute step buttons can only be pressed when the 24-hour cadence is
            // selected.
            if (name.Contains("Hour") || name.Contains("Minute")) parts.Button.interactable = mod.SelectedCadence == 24;
        }
        if (_summary != null) _summary.text = mod.PhoneSummary;
        // Each status line is passed through Short with its own limit: 76, 92, 145 and 100.
        if (_tracking != null) _tracking.text = Short(mod.PhoneTrackingStatus, 76);
        if (_callbacks != null) _callbacks.text = Short(mod.PhoneDiagnosticCounts, 92);
        if (_schedule != null) _schedule.text = Short(mod.PhoneScheduleStatus, 145);
        if (_notice != null) _notice.text = Short(mod.PhoneNotice, 100);
        if (_buttons.TryGetValue("NDR.Test", out var testButton)) testButton.Label.text = "REFRESH DASHBOARD NOW";
    }

    /// <summary>
    /// Rebuilds the bar chart from scratch for the selected dealer, hourly or daily. It destroys
    /// the previous chart objects first and tracks new ones in _customChartObjects.
    /// </summary>
    private void RenderFinancialGraph(NightlyDealerReportsMod mod)
    {
        if (_customPlot == null) return;
        // Folds the revision, mode, range and offset into one number. Revision 5, hourly, range 7,
        // offset 0 gives 5 ^ (7 << 19) = 3670021.
        var signature = mod.DashboardRevision ^ (_customDaily ? 0x12345 : 0) ^
            (_customDailyRange << 19) ^ (_customHistoryOffset << 7);
        // Unchanged signature and dealer skips the rebuild; handlers that change the view set the
        // signature to -1 to force one.
        if (signature == _customChartSignature && _customChartDealer == _selectedDealerKey) return;
        _customChartSignature = signature;
        _customChartDealer = _selectedDealerKey;
        foreach (var item in _customChartObjects)
            if (item != null) UnityEngine.Object.Destroy(item);
        _customChartObjects.Clear();

        var points = _customDaily
            ? mod.PhoneDailyGraph(_selectedDealerKey, _customDailyRange, _customHistoryOffset)
            : mod.PhoneHourlyGraph(_selectedDealerKey);
        if (_customGraphNote != null)
            _customGraphNote.text = _customDaily
                ? $"COMPLETED DAYS • {_customDailyRange}D • NET AFTER LOSSES"
                : "TODAY • HOURLY • NET AFTER LOSSES";
        if (_customGraphNote != null && points.Any(p => p.Partial)) _customGraphNote.text += " • PARTIAL AMOUNTS";
        if (_customDailyRangeGroup != null) _customDailyRangeGroup.SetActive(_customDaily);
        if (_customOlderButton != null)
        {
            _customOlderButton.gameObject.SetActive(_customDaily);
            // The older arrow is enabled only while more days exist beyond this page: 40 days with
            // range 30 allows offset 0 (40 > 30) but not 30 (40 > 60 fails).
            _customOlderButton.interactable = mod.PhoneDailyHistoryCount(_selectedDealerKey) >
                _customHistoryOffset + _customDailyRange;
        }
        if (_customNewerButton != null)
        {
            _customNewerButton.gameObject.SetActive(_customDaily);
            _customNewerButton.interactable = _customHistoryOffset > 0;
        }
        for (var i = 0; i < _customRangeButtons.Count; i++)
        {
            var image = _customRangeButtons[i].GetComponent<UnityEngine.UI.Image>();
            if (image != null)
                image.color = i == 0 ? (_customDailyRange == 7 ? new UnityEngine.Color(.55f,1,.48f,1) : UnityEngine.Color.white) :
                    i == 1 ? (_customDailyRange == 14 ? new UnityEngine.Color(.55f,1,.48f,1) : UnityEngine.Color.white) :
                    i == 2 ? (_customDailyRange == 30 ? new UnityEngine.Color(.55f,1,.48f,1) : UnityEngine.Color.white) :
                    (_customDailyRange == 100 ? new UnityEngine.Color(.55f,1,.48f,1) : UnityEngine.Color.white);
        }

        var plot = _customPlot;
        var plotWidth = 380f;
        var plotHeight = 137f;
        // Bars are scaled to the largest absolute net value, floored at 1 so an all-zero or tiny
        // series still divides safely.
        var maxMagnitude = points.Count > 0 ? points.Max(p => Math.Abs(p.Net)) : 0m;
        if (maxMagnitude < 1m) maxMagnitude = 1m;
        var scale = (float)maxMagnitude;
        var left = -plotWidth / 2f + 28f;
        var usableWidth = plotWidth - 43f;
        var hasLosses = points.Any(p => p.Net < 0m);
        // With any loss, the baseline sits at -12 with 61 units above it so negative bars can hang
        // below. Without losses, the baseline drops to -69 and 117 units are used.
        var usableHeight = hasLosses ? 61f : plotHeight - 20f;
        var lowest = hasLosses ? -12f : -69f;

        // Five grid lines run from the baseline to the top, e.g. without losses at -69, -39.75,
        // -10.5, 18.75 and 48.
        for (var i = 0; i <= 4; i++)
        {
            var y = lowest + usableHeight * i / 4f;
            var line = S1API.UI.UIFactory.Panel("DealerReports.Graph.Grid" + i, plot,
                new UnityEngine.Color(.17f, .45f, .48f, .29f), null, null, false);
            CustomRect(line, new UnityEngine.Vector2(.5f, .5f), new UnityEngine.Vector2(.5f, .5f),
                new UnityEngine.Vector2(0, y), new UnityEngine.Vector2(usableWidth, 1));
            DisableBackgroundRaycast(line);
            _customChartObjects.Add(line);
        }
        // With no points, only the grid and the "NO COMPLETED DAYS YET" message are drawn, and the
        // maximum label is skipped.
        if (points.Count == 0)
        {
            var empty = CustomText("DealerReports.Graph.NoHistory", "NO COMPLETED DAYS YET", plot, 15, Muted,
                UnityEngine.TextAnchor.MiddleCenter);
            CustomRect(empty.gameObject, new UnityEngine.Vector2(.5f, .5f), new UnityEngine.Vector2(.5f, .5f),
                new UnityEngine.Vector2(0, 0), new UnityEngine.Vector2(300, 40));
            _customChartObjects.Add(empty.gameObject);
            return;
        }

        // The 337-unit width is split evenly, with bar width 57% of a slot clamped to 3–23: 30
        // points give slots of about 11.23 and bars of about 6.4, and 7 points hit the cap of 23.
        var step = usableWidth / points.Count;
        var barWidth = Math.Max(3, Math.Min(23, step * .57f));
        for (var i = 0; i < points.Count; i++)
        {
            var point = points[i];
            var x = left + step * (i + .5f);
            var net = (float)point.Net;
            // Heights have a floor of 3, or 1 for an exact zero. Bars are centred half their
            // height above or below the baseline so they grow up for gains and down for losses.
            var height = Math.Max(net == 0 ? 1 : 3, Math.Abs(net) / scale * usableHeight);
            var bar = S1API.UI.UIFactory.Panel("DealerReports.Graph.Bar" + i, plot,
                net < 0 ? new UnityEngine.Color(.98f, .31f, .35f, 1) : Lime, null, null, false);
            CustomRect(bar, new UnityEngine.Vector2(.5f, .5f), new UnityEngine.Vector2(.5f, .5f),
                new UnityEngine.Vector2(x, lowest + (net < 0 ? -height / 2f : height / 2f)),
                new UnityEngine.Vector2(barWidth, height));
            DisableBackgroundRaycast(bar);
            _customChartObjects.Add(bar);
            // Daily charts label about every count/7 points, at least every one; hourly charts
            // label every third point, and the last point is always labelled.
            var labelEvery = _customDaily ? Math.Max(1, points.Count / 7) : 3;
            if (i % labelEvery == 0 || i == points.Count - 1)
            {
                // Both branches come to -81, since without losses the baseline -69 minus 12 is
                // -81.
                var labelY = hasLosses ? -81f : lowest - 12f;
                var label = _customDaily
                    ? point.Label
                    : (i % 6 == 0 ? point.Label.Replace(":00", "") : ((i + 7) % 24).ToString());
                var tick = CustomText("DealerReports.Graph.Tick" + i, label, plot, 9, Muted,
                    UnityEngine.TextAnchor.MiddleCenter);
                CustomRect(tick.gameObject, new UnityEngine.Vector2(.5f, .5f), new UnityEngine.Vector2(.5f, .5f),
                    new UnityEngine.Vector2(x, labelY), new UnityEngine.Vector2(Math.Max(step * labelEvery, 38f), 19));
                _customChartObjects.Add(tick.gameObject);
            }
        }
        // The top-left label shows the scale maximum, at least $1.00, just above the top grid
        // line.
        var maximum = CustomText("DealerReports.Graph.Max", AsMoney(maxMagnitude), plot, 11, BrightTeal,
            UnityEngine.TextAnchor.MiddleLeft);
        CustomRect(maximum.gameObject, new UnityEngine.Vector2(.5f, .5f), new UnityEngine.Vector2(.5f, .5f),
            new UnityEngine.Vector2(-plotWidth / 2f + 12f, lowest + usableHeight + 9f), new UnityEngine.Vector2(102f, 21));
        _customChartObjects.Add(maximum.gameObject);
    }

    /// <summary>
    /// Drops every cached UI reference and resets paging, size and revision state so a later build
    /// starts fresh. The -1 width and height make the next FitCustomUi apply its scale.
    /// </summary>
    private void ClearCustomUi()
    {
        _customUiReady = false;
        _customRoot = null;
        _customHost = null;
        _customHome = _customOverview = _customInventory = _customActivity = _customSettings = null;
        _customDealerName = _customDealerIndex = _customEarnings = _customUnits = _customGraphNote =
            _customGross = _customCut = _customLoss = _customNet = _customActivityNew =
            _customInventoryNew = null;
        _customLeftPortrait = _customHeroPortrait = _customRightPortrait = null;
        _customPlot = null;
        _customDailyRangeGroup = null;
        _customObjects.Clear();
        _customNav.Clear();
        _customChartObjects.Clear(); _customRangeButtons.Clear(); _customChartDealer = ""; _customWidth = _customHeight = -1;
        _customOlderButton = _customNewerButton = null; _customHistoryOffset = 0;
        _customLastRevision = -1;
    }

    /// <summary>
    /// Looks an object up by name in _finishedObjects, giving null when absent; the typed helpers
    /// below carry that null through.
    /// </summary>
    private UnityEngine.GameObject? Finished(string name) =>
        _finishedObjects.TryGetValue(name, out var value) ? value : null;
    private UnityEngine.RectTransform? FinishedRect(string name) => Finished(name)?.GetComponent<UnityEngine.RectTransform>();
    private UnityEngine.UI.Image? FinishedImage(string name) => Finished(name)?.GetComponent<UnityEngine.UI.Image>();
    private UnityEngine.UI.Button? FinishedButton(string name) => Finished(name)?.GetComponent<UnityEngine.UI.Button>();
    /// <summary>
    /// The text is searched in the object and its children, including inactive ones.
    /// </summary>
    private UnityEngine.UI.Text? FinishedText(string name) => Finished(name)?.GetComponentInChildren<UnityEngine.UI.Text>(true);
}
