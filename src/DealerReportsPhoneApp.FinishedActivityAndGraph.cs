/*
 * Builds and refreshes the Dealer Reports phone screens for the selected dealer: the activity
 * feed, the settings panel and the earnings bar graph. Each update method reads state from the mod
 * and rebuilds its Unity objects from templates cached in fields. Those templates must be found
 * first, and a missing one makes the method do nothing. Cache keys (signatures, revisions, dealer
 * and range strings) let repeated refreshes skip work until the data changes. Row expand toggles
 * and mode switches clear a key and call Refresh to force a rebuild. ClearFinishedUi destroys the
 * built hierarchy and resets every cached reference and key so that the next build starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Economy;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.ItemFramework;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using S1API.PhoneApp;
using S1API.Utils;
using Il2CppScheduleOne.Quests;
using MelonLoader;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NightlyDealerReports;

/// <summary>The game's app icon that opens Dealer Reports.</summary>
public sealed partial class DealerReportsPhoneApp : PhoneApp
{
    public static DealerReportsPhoneApp? Active { get; private set; }

    public static Sprite NotificationSprite => _iconSprite;

    protected override string AppName => "NDR.DealerReports.Settings.v1";

    protected override string AppTitle => "Dealer Reports";

    protected override string IconLabel => "Dealer Reports";

    protected override string IconFileName => string.Empty;

    protected override EOrientation Orientation => EOrientation.Vertical;

    /// <summary>
    /// Rebuilds the activity list for the selected dealer. Sales and robberies are merged into one
    /// list ordered newest first and laid out top to bottom from the template position. Each row
    /// reads its saved expand state, and its height pushes the next row down.
    /// </summary>
    private void UpdateFinishedActivity(
        NightlyDealerReportsMod mod,
        DealerDashboardView dealer)
    {
        // The sale template, the robbery template and the content rect are all needed to build
        // rows, so the method stops here if any of them is missing.
        if (_finishedActivityContent == null ||
            _finishedActivityTemplate == null ||
            _finishedRobberyTemplate == null)
        {
            return;
        }
        // The key combines the dealer and the dashboard revision, so switching dealer or getting
        // new data rebuilds the list. An unchanged key skips the rebuild and keeps the existing
        // rows.
        var signature = $"{_selectedDealerKey}/{mod.DashboardRevision}";
        if (signature == _finishedActivitySignature) return;
        _finishedActivitySignature = signature;
        _finishedActivityRevision = mod.DashboardRevision;
        // Every row from the last build is destroyed before new ones are made, so rows never pile
        // up across refreshes.
        foreach (var old in _finishedActivityInstances)
            if (old != null) UnityEngine.Object.Destroy(old);
        _finishedActivityInstances.Clear();
        // Both sources map to the same tuple shape with one side null, so a single sort can
        // interleave them. OrderByDescending is stable, so a sale and a robbery with the same
        // BusinessMinute keep sales first, as Concat put them.
        var rows = mod.PhoneDealerSales(_selectedDealerKey)
            .Select(x => (x.BusinessMinute, Sale: (SaleRecord?)x, Robbery: (RobberyRecord?)null))
            .Concat(mod.PhoneDealerRobberies(_selectedDealerKey)
                .Select(x => (x.BusinessMinute, Sale: (SaleRecord?)null, Robbery: (RobberyRecord?)x)))
            .OrderByDescending(x => x.BusinessMinute)
            .ToList();
        // The empty state depends on the full row count, but only the first 100 rows are built
        // below.
        ToggleFinishedEmptyState(_finishedActivityContent, "DealerReports.ActivityEmptyState",
            rows.Count == 0);
        // Every row copies the sale template's x and starts from its y, so both row kinds share
        // one column.
        var baseRect = _finishedActivityTemplate.GetComponent<RectTransform>();
        // y is the distance walked down from the template position so far, in UI units.
        var y = 0f;
        foreach (var row in rows.Take(100))
        {
            if (row.Sale != null)
            {
                var sale = row.Sale;
                var instance = UnityEngine.Object.Instantiate(
                    _finishedActivityTemplate, _finishedActivityContent, false);
                instance.name = "DealerReports.Sale." + sale.Key;
                instance.GetComponent<RectTransform>().anchoredPosition =
                    new Vector2(baseRect.anchoredPosition.x,
                        baseRect.anchoredPosition.y - y);
                // Expand keys include the dealer key, so the same sale key under two dealers keeps
                // separate toggle states. A key not found in the dictionary means collapsed.
                var expandKey = "sale|" + _selectedDealerKey + "|" + sale.Key;
                var expanded = _finishedExpanded.TryGetValue(expandKey, out var savedExpanded) &&
                    savedExpanded;
                var saleDetails = FindFinishedChild(
                    instance.transform, "ActivityTransactionDetails");
                if (saleDetails != null) saleDetails.gameObject.SetActive(expanded);
                var collapsed = FindFinishedChild(
                    instance.transform, "ActivityExpandIndicatorDown");
                var expandedIndicator = FindFinishedChild(
                    instance.transform, "ActivityExpandIndicatorUp");
                if (collapsed != null) collapsed.gameObject.SetActive(!expanded);
                if (expandedIndicator != null) expandedIndicator.gameObject.SetActive(expanded);
                SetChildText(instance.transform, "CustomerNameText", sale.Customer);
                // Time is an HHMM integer, so for example 1435 splits into hour 14 and minute 35.
                SetChildText(instance.transform, "TransactionTimeText",
                    ClockDisplay.FormatHourMinute(sale.Time / 100, sale.Time % 100));
                // Product names are de-duplicated and joined. A null or empty product list gives
                // an empty string, which falls back to the sale description.
                var productText = string.Join(", ", (sale.Products ?? new List<ProductRecord>())
                    .Select(x => x.Product).Distinct());
                SetChildText(instance.transform, "ProductNameText",
                    productText.Length > 0 ? productText : sale.Description);
                SetChildText(instance.transform, "ProductQuantityText", "x " + sale.Quantity);
                SetChildText(instance.transform, "TransactionAmountText", sale.GrossKnown
                    ? MoneyFinished(sale.Gross) : "Unknown");
                // Reuses a Button already on the clone or adds one. The row image becomes the
                // click target and must receive raycasts to take clicks.
                var button = instance.GetComponent<Button>() ?? instance.AddComponent<Button>();
                button.targetGraphic = instance.GetComponent<Image>();
                if (button.targetGraphic != null) button.targetGraphic.raycastTarget = true;
                // The key is copied into a local so the lambda captures this sale's key. The
                // dealer key is read again at click time.
                var saleKey = sale.Key;
                ButtonUtils.AddListener(button, () =>
                {
                    var next = "sale|" + _selectedDealerKey + "|" + saleKey;
                    // Flips the stored state, treating a missing entry as collapsed. Clearing the
                    // signature makes the next Refresh pass the cache check and rebuild with the
                    // new heights.
                    _finishedExpanded[next] = !(
                        _finishedExpanded.TryGetValue(next, out var current) && current);
                    _finishedActivitySignature = "";
                    Refresh();
                });
                instance.SetActive(true);
                _finishedActivityInstances.Add(instance);
                // A collapsed sale row takes 135 units and an expanded one 240, which matches the
                // details block being shown.
                y += expanded ? 240f : 135f;
            }
            else if (row.Robbery != null)
            {
                var robbery = row.Robbery;
                var instance = UnityEngine.Object.Instantiate(
                    _finishedRobberyTemplate, _finishedActivityContent, false);
                instance.name = "DealerReports.Robbery." + robbery.Id;
                instance.GetComponent<RectTransform>().anchoredPosition =
                    new Vector2(baseRect.anchoredPosition.x,
                        baseRect.anchoredPosition.y - y);
                // A robbery can only expand when it has stolen items. Without items the saved
                // toggle is ignored and both arrow indicators stay hidden.
                var expandKey = "robbery|" + _selectedDealerKey + "|" + robbery.Id;
                var hasItems = robbery.Items != null && robbery.Items.Count > 0;
                var expanded = hasItems &&
                    _finishedExpanded.TryGetValue(expandKey, out var savedExpanded) &&
                    savedExpanded;
                var details = FindFinishedChild(
                    instance.transform, "RobberyDetails");
                if (details != null) details.gameObject.SetActive(expanded);
                var down = FindFinishedChild(
                    instance.transform, "RobberyExpandIndicatorDown");
                var up = FindFinishedChild(
                    instance.transform, "RobberyExpandIndicatorUp");
                if (down != null) down.gameObject.SetActive(hasItems && !expanded);
                if (up != null) up.gameObject.SetActive(hasItems && expanded);
                SetChildText(instance.transform, "RobberyText", "Robbery");
                SetChildText(instance.transform, "RobberyTimeText",
                    ClockDisplay.FormatHourMinute(
                        robbery.Time / 100, robbery.Time % 100));
                SetChildText(instance.transform, "RobberyAmountText",
                    MoneyFinished(robbery.CashStolen));
                var amount = DescendantText(instance.transform,
                    "RobberyAmountText");
                // The stolen amount is tinted with a fixed colour after its text is set.
                if (amount != null)
                    amount.color = new Color(1f, 0.22745f,
                        0.21176f, 1f);

                // Items fill rows of five, so this is a ceiling division. For example, 12 items
                // give (12 + 4) / 5 = 3 rows and 5 items give 1 row.
                var detailsRowCount = hasItems
                    ? (robbery.Items!.Count + 4) / 5
                    : 0;
                if (details != null && hasItems)
                {
                    // The authored details block is filled in place with items 0 to 4. Further
                    // rows are cloned from it.
                    ConfigureRobberySlotRow(
                        details, robbery.Items, 0, mod, robbery);
                    for (var detailsRow = 1; detailsRow < detailsRowCount; detailsRow++)
                    {
                        // Clones are parented to the row instance and placed 130 units below the
                        // first block for each extra row. Row 2 gets items 10 to 14, for example.
                        var detailsRowObject = UnityEngine.Object.Instantiate(
                            details.gameObject, instance.transform, false);
                        detailsRowObject.name =
                            "DealerReports.RobberyDetailsRow" +
                            (detailsRow + 1).ToString();
                        var detailsRowRect =
                            detailsRowObject.GetComponent<RectTransform>();
                        var first = details.GetComponent<RectTransform>()
                            .anchoredPosition;
                        detailsRowRect.anchoredPosition = new Vector2(
                            first.x,
                            first.y - 130f * detailsRow);
                        // Only the first block keeps the stolen-items heading, so it is hidden on
                        // each clone.
                        var oldLabel = FindFinishedChild(
                            detailsRowObject.transform, "StolenItemsText");
                        if (oldLabel != null)
                            oldLabel.gameObject.SetActive(false);
                        ConfigureRobberySlotRow(
                            detailsRowObject.transform,
                            robbery.Items,
                            detailsRow * 5,
                            mod,
                            robbery);
                        // Clones follow the same expand state as the first block, so collapsing
                        // hides every row.
                        detailsRowObject.SetActive(expanded);
                    }
                }

                // A robbery without items gets no click handler and stays fixed at its collapsed
                // height.
                if (hasItems)
                {
                    var button = instance.GetComponent<Button>() ??
                        instance.AddComponent<Button>();
                    button.targetGraphic = instance.GetComponent<Image>();
                    if (button.targetGraphic != null)
                        button.targetGraphic.raycastTarget = true;
                    var robberyId = robbery.Id;
                    ButtonUtils.AddListener(button, () =>
                    {
                        var next =
                            "robbery|" + _selectedDealerKey + "|" +
                            robberyId;
                        _finishedExpanded[next] =
                            !(_finishedExpanded.TryGetValue(next, out var current) &&
                              current);
                        _finishedActivitySignature = "";
                        Refresh();
                    });
                }
                instance.SetActive(true);
                _finishedActivityInstances.Add(instance);
                // Expanded height grows by 130 for each row after the first. For example, 12 items
                // (3 rows) take 240 + 260 = 500 units, and a collapsed row takes 135.
                y += expanded
                    ? 240f + 130f * (detailsRowCount - 1)
                    : 135f;
            }
        }
        // The scroll content keeps its width and is at least 733 tall. Otherwise it is the stacked
        // rows plus 24 units of bottom padding.
        _finishedActivityContent.sizeDelta = new Vector2(
            _finishedActivityContent.sizeDelta.x,
            Mathf.Max(
                733f,
                y + 24f));
    }
    /// <summary>
    /// Pushes the mod's current settings into the settings screen: it highlights the selected
    /// option buttons, writes the value labels and enables the adjust buttons only where they
    /// apply.
    /// </summary>
    private void UpdateFinishedSettings(NightlyDealerReportsMod mod)
    {
        // Each pair is a button name and whether it is the selected option. A
        // GraphHistoryRetention of 0 selects the infinite retention button.
        foreach (var selected in new[]
        {
            ("DealerReportsToggleOnButton", mod.ClockReportsEnabled),
            ("DealerReportsToggleOffButton", !mod.ClockReportsEnabled),
            ("ReportInterval1HButton", mod.SelectedCadence == 1),
            ("ReportInterval6HButton", mod.SelectedCadence == 6),
            ("ReportInterval12HRButton", mod.SelectedCadence == 12),
            ("ReportInterval24HRButton", mod.SelectedCadence == 24),
            ("HistoryRetention7D", mod.GraphHistoryRetention == 7),
            ("HistoryRetention14DButton", mod.GraphHistoryRetention == 14),
            ("HistoryRetention30DButton", mod.GraphHistoryRetention == 30),
            ("HistoryRetention100DButton", mod.GraphHistoryRetention == 100),
            ("HistoryRetentionInfiniteButton", mod.GraphHistoryRetention == 0),
            ("ScaleModeAutoButton", mod.GraphScaleAuto),
            ("ScaleModeManualButton", !mod.GraphScaleAuto)
        }) SetFinishedButtonState(selected.Item1, selected.Item2);
        SetFinishedText("DealerReportsToggleOnButtonText", "ON");
        SetFinishedText("DealerReportsToggleOffButtonText", "OFF");
        SetFinishedButtonState("LowStockAlertsButton",
            mod.AlertsEnabled);
        SetFinishedText("LowStockAlertsButtonText",
            mod.AlertsEnabled ? "ON" : "OFF");
        SetFinishedText("ReportTimeValueText",
            mod.SelectedDailyTime);
        SetFinishedText("ThresholdValueText",
            mod.LowStockThreshold.ToString());
        SetFinishedText("MaxValueButton(s)ValueText",
            GraphMaxFinished(mod.GraphScaleMaximum));
        // The report time can only be adjusted when the cadence is 24 hours. Other cadences leave
        // the plus and minus buttons disabled.
        foreach (var name in new[] { "ReportTimeButton+", "ReportTimeButton-" })
        {
            var button = FinishedButton(name);
            if (button != null) button.interactable =
                mod.SelectedCadence == 24;
        }
        // The manual maximum buttons are disabled while the graph scale is automatic.
        foreach (var name in new[]
        {
            "MaxValueButton+",
            "MaxValueButton-"
        })
        {
            var button = FinishedButton(name);
            if (button != null) button.interactable =
                !mod.GraphScaleAuto;
        }
        SetFinishedButtonState(
            "GraphModeHourlyButton",
            !mod.GraphDailyMode);
        SetFinishedButtonState(
            "GraphModeDailyButton",
            mod.GraphDailyMode);
    }

    /// <summary>
    /// Marks a settings button as selected or not by recolouring its image. A name with no image is
    /// ignored.
    /// </summary>
    private void SetFinishedButtonState(string name, bool selected)
    {
        var image = FinishedImage(name);
        if (image == null) return;
        // The colour saved for this button is used as the unselected look. A button with no saved
        // colour falls back to white.
        var baseColor =
            _finishedOriginalColors.TryGetValue(name, out var color)
                ? color
                : Color.white;
        // The selected colour is fixed, but it keeps the base alpha, so buttons authored as
        // translucent stay translucent.
        image.color = selected
            ? new Color(0.05f, 0.96f, 0.07f, baseColor.a)
            : baseColor;
    }

    /// <summary>
    /// Formats a cash amount for the graph axis with B, M or K suffixes, using invariant culture so
    /// the decimal point never varies. The sign is split off first and the thresholds are checked
    /// on the absolute value.
    /// </summary>
    private static string CompactFinishedCash(decimal amount)
    {
        var sign = amount < 0 ? "-" : string.Empty;
        amount = Math.Abs(amount);
        // Billions and millions keep up to two decimals, so 1234567 gives "$1.23M".
        if (amount >= 1_000_000_000m)
            return sign + "$" +
                (amount / 1_000_000_000m).ToString(
                    "0.##",
                    CultureInfo.InvariantCulture) + "B";
        if (amount >= 1_000_000m)
            return sign + "$" +
                (amount / 1_000_000m).ToString(
                    "0.##",
                    CultureInfo.InvariantCulture) + "M";
        // Thousands keep up to one decimal, so -1500 gives "-$1.5K".
        if (amount >= 1_000m)
            return sign + "$" +
                (amount / 1_000m).ToString(
                    "0.#",
                    CultureInfo.InvariantCulture) + "K";
        // Values under a thousand are whole dollars with grouping, so 999.6 gives "$1,000" through
        // rounding rather than switching to K.
        return sign + "$" + amount.ToString(
            "#,##0",
            CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Makes sure there are enough graph bars and time labels beyond the ten authored ones. Extra
    /// bars are made only when needed and never destroyed here; ones beyond the current count are
    /// hidden.
    /// </summary>
    private void EnsureFinishedGraphBars(int count)
    {
        if (_finishedBarTemplate == null || _finishedTimeTemplate == null ||
            _finishedGraphBars == null || _finishedGraphLabels == null) return;
        // The first ten bars are authored, so a count of 14 needs 4 extras and any count of 10 or
        // less needs none.
        var needed = Math.Max(0, count - 10);
        while (_finishedExtraBars.Count < needed)
        {
            // Extra bar i sits at graph index i + 10 and is spaced 50 units apart from x = 30. For
            // example, graph index 10 sits at 530 and index 13 at 680.
            var index = _finishedExtraBars.Count + 10;
            var bar = UnityEngine.Object.Instantiate(
                _finishedBarTemplate.gameObject,
                _finishedGraphBars,
                false);
            bar.name = "DealerReports.DynamicGraphBar" +
                (index + 1).ToString("00");
            var barRect = bar.GetComponent<RectTransform>();
            barRect.anchoredPosition = new Vector2(
                30f + index * 50f,
                _finishedBarTemplate.anchoredPosition.y);
            bar.SetActive(true);
            _finishedExtraBars.Add(bar);
            var label = UnityEngine.Object.Instantiate(
                _finishedTimeTemplate.gameObject,
                _finishedGraphLabels,
                false);
            label.name = "DealerReports.DynamicGraphTime" +
                (index + 1).ToString("00");
            // Labels start at x = 0. UpdateFinishedGraph later moves each one under its bar's
            // centre.
            label.GetComponent<RectTransform>().anchoredPosition =
                new Vector2(
                    0f,
                    _finishedTimeTemplate.anchoredPosition.y);
            label.SetActive(true);
            _finishedExtraLabels.Add(label);
        }
        // Bars and labels are added in pairs, so both lists always have the same length and one
        // index serves both.
        for (var index = 0; index < _finishedExtraBars.Count; index++)
        {
            var active = index < needed;
            _finishedExtraBars[index].SetActive(active);
            _finishedExtraLabels[index].SetActive(active);
        }
    }

    /// <summary>
    /// Redraws the earnings graph in hourly or daily mode. It picks bar values and labels, sizes
    /// the scroll content to fit, scales the bars to the axis maximum and positions the labels.
    /// Redrawing is skipped when revision, dealer and range have not changed.
    /// </summary>
    private void UpdateFinishedGraph(NightlyDealerReportsMod mod)
    {
        if (_finishedGraphContent == null || _finishedGraphScroll == null ||
            _finishedBarTemplate == null || _finishedTimeTemplate == null) return;
        _finishedDaily = mod.GraphDailyMode;
        // In daily mode the range key is the retention setting, and hourly mode uses a fixed key.
        // A change to either dealer or range counts as a range change.
        var range = _finishedDaily
            ? mod.GraphHistoryRetention.ToString()
            : "hourly";
        // The XOR folds the graph mode and the scale setting into the data revision. Switching
        // mode, toggling auto scale or changing the manual maximum then changes the value and
        // forces a redraw.
        var revision = mod.DashboardRevision ^
            (_finishedDaily ? 0x10000 : 0) ^
            (mod.GraphScaleAuto ? 0x1000 : mod.GraphScaleMaximum);
        if (_finishedGraphRevision == revision &&
            _finishedGraphDealer == _selectedDealerKey &&
            _finishedGraphRange == range) return;
        var rangeChanged =
            _finishedGraphDealer != _selectedDealerKey ||
            _finishedGraphRange != range;
        // The scroll position is read before anything changes so that a plain data refresh can put
        // the view back where the user left it.
        var previousScroll =
            _finishedGraphScroll.horizontalNormalizedPosition;
        _finishedGraphRevision = revision;
        _finishedGraphDealer = _selectedDealerKey;
        _finishedGraphRange = range;
        var bars = 10;
        decimal[] values;
        string[] labels;
        bool[] tracked;
        if (_finishedDaily)
        {
            // Infinite retention (0) shows one day more than the current business day, kept
            // between 7 and 100. For example, day 3 gives 7 bars and day 40 gives 41.
            var days = mod.GraphHistoryRetention == 0
                ? Math.Min(100, Math.Max(7, mod.PhoneCurrentBusinessDay + 1))
                : mod.GraphHistoryRetention;
            var points = mod.PhoneDailyGraph(
                _selectedDealerKey, days);
            // The bar count comes from the points actually returned, which can differ from the
            // number of days asked for.
            bars = points.Count;
            values = points.Select(x => x.PositiveNet).ToArray();
            labels = points.Select(x => x.Label).ToArray();
            tracked = points.Select(x => x.HasData).ToArray();
        }
        else
        {
            var hourly = mod.PhoneHourlyGraph(_selectedDealerKey);
            values = new decimal[bars];
            labels = new[]
            {
                "7AM",
                "9AM",
                "11AM",
                "1PM",
                "3PM",
                "5PM",
                "7PM",
                "9PM",
                "11PM",
                "1AM"
            };
            tracked = Enumerable.Repeat(true, bars).ToArray();
            // Each hourly bar adds up two consecutive hourly entries, and the last bar takes
            // three. For example, bar 0 covers entries 0 to 1 and bar 9 covers entries 18 to 20.
            for (var bar = 0; bar < bars; bar++)
            {
                var first = bar * 2;
                var exclusiveEnd = bar == 9 ? 21 : first + 2;
                values[bar] = hourly.Skip(first).Take(exclusiveEnd - first)
                    .Sum(x => x.PositiveNet);
            }
        }
        // Extra bars must exist before the loop below looks them up by index - 10.
        EnsureFinishedGraphBars(bars);
        // Authored bars and labels past the bar count are hidden, such as when daily mode returns
        // fewer than ten points.
        for (var index = 0; index < 10; index++)
        {
            FinishedRect($"GraphBar{index + 1:00}")?.gameObject.SetActive(
                index < bars);
            FinishedRect($"GraphTime{index + 1:00}")?.gameObject.SetActive(
                index < bars);
        }
        var content = _finishedGraphContent!;
        // Anchoring the content to the top left makes widening it grow to the right, which keeps
        // bar x positions steady.
        content.anchorMin = content.anchorMax = new Vector2(0f, 1f);
        content.pivot = new Vector2(0f, 1f);
        var viewport = _finishedGraphScroll.viewport;
        var barSpacing = 50f;
        // The content is at least as wide as the viewport. Otherwise it is 50 units per bar plus a
        // 30 unit margin, so 30 daily bars need 1530.
        var contentWidth = Mathf.Max(
            viewport.rect.width,
            barSpacing * bars + 30f);
        content.sizeDelta = new Vector2(contentWidth, content.sizeDelta.y);
        if (_finishedGraphBars != null)
        {
            var rect = _finishedGraphBars;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
        // With no values the highest value counts as 0, which the scale rules below lift to the
        // minimum axis.
        var highestAbsolute = values.Length == 0 ? 0 : values.Max();
        // Auto scale rounds up to the next multiple of 500, at least 500. The clamp then keeps any
        // maximum between 1000 and 1000000. For example, 1234 rounds to 1500, and 200 becomes 500
        // and then 1000.
        var max = mod.GraphScaleAuto
            ? Math.Max(500m, Math.Ceiling(highestAbsolute / 500m) * 500m)
            : mod.GraphScaleMaximum;
        max = Math.Clamp(
            max, 1000m, 1000000m);
        // The five axis labels mark equal fifths of the maximum. A maximum of 1500 gives $300,
        // $600, $900, $1.2K and $1.5K.
        for (var labelIndex = 0; labelIndex < 5; labelIndex++)
        {
            SetFinishedText(
                $"GraphValue{labelIndex + 1:00}",
                CompactFinishedCash(
                    max * (labelIndex + 1) / 5m));
        }
        for (var index = 0; index < bars; index++)
        {
            // Indices under 10 use the authored bars found by name, and higher indices use the
            // extras in creation order.
            var builtIn = index < 10;
            var bar = builtIn
                ? FinishedRect($"GraphBar{index + 1:00}")
                : _finishedExtraBars[index - 10]
                    .GetComponent<RectTransform>();
            var label = builtIn
                ? FinishedText($"GraphTime{index + 1:00}")
                : _finishedExtraLabels[index - 10]
                    .GetComponentInChildren<Text>(true);
            if (bar != null)
            {
                // Only days with tracked data and a positive value show a bar. A hidden bar is
                // still sized.
                bar.gameObject.SetActive(tracked[index] && values[index] > 0m);
                // Negative values count as zero and values over the maximum are capped, so a bar
                // is at most 270 units tall and at least 1.
                var value = Math.Min(
                    1m,
                    Math.Max(0, values[index]) / max);
                bar.sizeDelta = new Vector2(
                    bar.sizeDelta.x,
                    Mathf.Max(
                        1f,
                        270f *
                            (float)value));
                var image = bar.GetComponent<Image>();
                if (image != null)
                    image.color = new Color(
                        0.10f,
                        0.86f,
                        0.93f,
                        1f);
            }
            if (label != null)
            {
                label.text = labels[index];
                // Labels of tracked points use the original colour of the first authored time
                // label, or white if none was saved. Untracked points get a dimmed colour.
                label.color = tracked[index]
                    ? _finishedOriginalTextColors.TryGetValue(
                        "GraphTime01",
                        out var baseColor)
                        ? baseColor
                        : Color.white
                    : new Color(0.52f, 0.61f, 0.65f, 0.55f);
                // The label's parent rect is moved, not the text itself, and is anchored bottom
                // left and pivoted bottom centre.
                var labelRect = label.transform.parent
                    ?.GetComponent<RectTransform>();
                if (labelRect != null && bar != null &&
                    _finishedGraphLabels != null)
                {
                    labelRect.anchorMin = labelRect.anchorMax =
                        Vector2.zero;
                    labelRect.pivot = new Vector2(0.5f, 0f);
                    // The centre is taken from the bar's anchored x plus half its width, then
                    // converted into the label container's space by subtracting the container's x.
                    var barCenter = bar.anchoredPosition.x +
                        bar.sizeDelta.x * 0.5f;
                    var containerX = _finishedGraphLabels.anchoredPosition.x;
                    // Labels use the y of the first authored time position when it was saved, and
                    // 10 otherwise.
                    var labelY = _finishedAuthoredTimePositions.TryGetValue(
                        0, out var basePosition) ? basePosition.y : 10f;
                    labelRect.anchoredPosition = new Vector2(
                        barCenter - containerX, labelY);
                }
            }
        }
        // Horizontal scrolling is enabled only in daily mode with retention of 14 days or more, or
        // infinite. Hourly and 7-day views stay fixed.
        var scrollable = _finishedDaily &&
            (mod.GraphHistoryRetention == 0 ||
                mod.GraphHistoryRetention >= 14);
        _finishedGraphScroll.horizontalScrollbarVisibility =
            scrollable
                ? ScrollRect.ScrollbarVisibility.Permanent
                : ScrollRect.ScrollbarVisibility.AutoHide;
        var scrollbar = _finishedGraphScroll.horizontalScrollbar;
        if (scrollbar != null) scrollbar.gameObject.SetActive(scrollable);
        _finishedGraphScroll.horizontal = scrollable;
        // After a dealer or range change the view jumps to the right end when scrollable, or to
        // the start otherwise. A data-only refresh restores the earlier position.
        if (rangeChanged) _finishedGraphScroll.horizontalNormalizedPosition =
            scrollable ? 1f : 0f;
        else _finishedGraphScroll.horizontalNormalizedPosition =
            previousScroll;
        SetFinishedButtonState(
            "GraphModeHourlyButton",
            !_finishedDaily);
        SetFinishedButtonState(
            "GraphModeDailyButton",
            _finishedDaily);
    }
    /// <summary>
    /// Tears down the built screen and resets every cached reference, template, list and cache key,
    /// so the next build starts from nothing.
    /// </summary>
    private void ClearFinishedUi()
    {
        _finishedUiReady = false;
        _finishedInventoryFirstRenderLogged = false;
        // Destroying the root also destroys all of its children in Unity. The lists below are only
        // cleared, without destroying their elements one by one.
        if (_finishedRoot != null) UnityEngine.Object.Destroy(_finishedRoot.gameObject);
        _finishedRoot = null;
        _finishedHost = null;
        _finishedObjects.Clear();
        _finishedOriginalColors.Clear();
        _finishedOriginalTextColors.Clear();
        _finishedExpanded.Clear();
        _finishedInventoryInstances.Clear();
        _finishedActivityInstances.Clear();
        _finishedInventoryTemplate = _finishedActivityTemplate = _finishedRobberyTemplate = null;
        _finishedInventoryContent = _finishedActivityContent = null;
        _finishedGraphContent = null;
        _finishedGraphBars = null;
        _finishedGraphLabels = null;
        _finishedGraphScroll = null;
        _finishedBarTemplate = _finishedTimeTemplate = null;
        _finishedExtraBars.Clear();
        _finishedExtraLabels.Clear();
        _finishedInventoryScroll = _finishedActivityScroll = null;
        _finishedUnreadDot = _finishedInventoryUnreadDot =
            _finishedActivityUnreadDot = null;
        _finishedDealerName = _finishedDealerCount = null;
        _finishedHeroPortrait = _finishedLeftPortrait = _finishedRightPortrait = null;
        // Revisions of -1 and empty signatures, dealer and range strings do not match real cached
        // state. The next update of each section therefore rebuilds in full.
        _finishedInventoryRevision = _finishedActivityRevision =
            _finishedGraphRevision = -1;
        _finishedInventorySignature = _finishedActivitySignature =
            _finishedGraphDealer = _finishedGraphRange = "";
        _finishedAuthoredTimePositions.Clear();
        // The width and height sentinels and the maximum-hold fields are reset along with the rest
        // of the UI state.
        _finishedWidth = _finishedHeight = -1f;
        _finishedMaxHoldDirection = 0;
        _finishedMaxHoldRepeated = false;
        _finishedMaxIgnoreClickDirection = 0;
    }
}
