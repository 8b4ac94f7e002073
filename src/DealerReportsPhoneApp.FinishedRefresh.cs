using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using S1API.PhoneApp;
using S1API.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace NightlyDealerReports;

public sealed partial class DealerReportsPhoneApp : PhoneApp
{
    /// <summary>
    /// Shows the panel named after the selected tab (HomePanel, OverviewPanel and so on) and hides
    /// the others. Home is reported as Overview, as in the custom layout.
    /// </summary>
    private void ShowFinishedTab()
    {
        foreach (var tab in Enum.GetValues<CustomTab>())
        {
            Finished(tab + "Panel")?.SetActive(tab == _finishedTab);
            if (tab != CustomTab.Home) SetFinishedButtonState(tab + "Button", tab == _finishedTab);
        }
        // CustomTab is ActiveTab shifted up by one, so Home (0) falls to Overview.
        _tab = (ActiveTab)Math.Max(0, (int)_finishedTab - 1);
        ResetFinishedScrollTop(_finishedInventoryScroll, _finishedInventoryContent);
        ResetFinishedScrollTop(_finishedActivityScroll, _finishedActivityContent);
    }

    private void FitFinishedUi()
    {
        if (_finishedRoot == null || _finishedHost == null) return;
        var width = _finishedHost.rect.width;
        var height = _finishedHost.rect.height;
        // Zero before layout runs, and changes under half a unit, leave the scale as it is.
        if (width <= 0 || height <= 0) return;
        if (Math.Abs(width - _finishedWidth) < .5f && Math.Abs(height - _finishedHeight) < .5f) return;
        _finishedWidth = width;
        _finishedHeight = height;
        // The 640 × 1138 scene is scaled by the tighter axis, so it keeps its aspect ratio.
        _finishedRoot.localScale = Vector3.one * Mathf.Min(width / 640f, height / 1138f);
    }

    private void RefreshFinishedUi()
    {
        var mod = NightlyDealerReportsMod.Current;
        if (mod == null) return;
        var visible = IsOpen();
        // Once per opening: back to Home, on the first dealer with unread items.
        if (visible && !_wasOpen)
        {
            mod.PhoneVerifyOnOpen();
            _finishedTab = CustomTab.Home;
            if (mod.PhoneFirstUnreadDealer.Length > 0)
                _selectedDealerKey = mod.PhoneFirstUnreadDealer;
            ShowFinishedTab();
        }
        _wasOpen = visible;
        FitFinishedUi();

        var dealers = mod.PhoneDealerDashboard();
        if (dealers.Count > 0 && dealers.All(d => d.Key != _selectedDealerKey))
            _selectedDealerKey = dealers[0].Key;
        // Viewing Activity or Inventory marks that dealer read; the list is fetched again so the
        // dots below already reflect it.
        if (visible && _finishedTab is CustomTab.Activity or CustomTab.Inventory)
        {
            if (_finishedTab == CustomTab.Activity) mod.PhoneMarkReportRead(_selectedDealerKey);
            else mod.PhoneMarkStockRead(_selectedDealerKey);
            dealers = mod.PhoneDealerDashboard();
        }
        _dealerKeys.Clear();
        _dealerKeys.AddRange(dealers.Select(d => d.Key));
        var index = dealers.FindIndex(d => d.Key == _selectedDealerKey);
        var dealer = index >= 0 ? dealers[index] : null;
        if (_finishedDealerName != null) _finishedDealerName.text = dealer?.Name ?? "No dealer selected";
        if (_finishedDealerCount != null)
            _finishedDealerCount.text = dealer == null ? "No dealers" : $"Dealer {index + 1} of {dealers.Count}";
        SetFinishedText("HoldingCashValueText", dealer?.CurrentCash ?? "Unavailable");
        // Portraits reload only when the selected name changes. The neighbours wrap around, and a
        // single dealer leaves the side portraits blank.
        if (dealer == null || _portraitShownFor != dealer.Name)
        {
            var sides = dealer != null && dealers.Count > 1;
            SetPortrait(_finishedHeroPortrait, dealer?.Name ?? "", true);
            SetPortrait(_finishedLeftPortrait, sides ? dealers[(index + dealers.Count - 1) % dealers.Count].Name : "", false);
            SetPortrait(_finishedRightPortrait, sides ? dealers[(index + 1) % dealers.Count].Name : "", false);
            _portraitShownFor = dealer?.Name ?? "";
        }
        _finishedUnreadDot?.gameObject.SetActive(dealer != null && dealer.UnreadReports + dealer.UnreadLowStock > 0);
        _finishedActivityUnreadDot?.gameObject.SetActive(mod.PhoneUnreadReports > 0);
        _finishedInventoryUnreadDot?.gameObject.SetActive(mod.PhoneUnreadLowStock > 0);

        UpdateFinishedActivity(mod, dealer);
        UpdateFinishedInventory(mod, dealer);
        UpdateFinishedSettings(mod);
        UpdateFinishedGraph(mod);
        _lastRenderedRevision = mod.DashboardRevision;
    }

    /// <summary>
    /// Rebuilds the selected dealer's products, one row per product, only when the dealer or the
    /// dashboard revision changes.
    /// </summary>
    private void UpdateFinishedInventory(NightlyDealerReportsMod mod, DealerDashboardView? dealer)
    {
        if (_finishedInventoryContent == null || _finishedInventoryTemplate == null) return;
        var signature = $"{_selectedDealerKey}/{mod.DashboardRevision}";
        if (signature == _finishedInventorySignature) return;
        _finishedInventorySignature = signature;
        _finishedInventoryRevision = mod.DashboardRevision;
        foreach (var old in _finishedInventoryInstances)
            if (old != null) UnityEngine.Object.Destroy(old);
        _finishedInventoryInstances.Clear();
        var groups = (dealer?.InventoryEntries ?? new List<DealerStockEntry>())
            .GroupBy(e => e.Product, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
        ToggleFinishedEmptyState(_finishedInventoryContent, "DealerReports.InventoryEmptyState", groups.Count == 0);
        var baseRect = _finishedInventoryTemplate.GetComponent<RectTransform>();
        var y = 0f;
        foreach (var group in groups)
        {
            var row = UnityEngine.Object.Instantiate(_finishedInventoryTemplate, _finishedInventoryContent, false);
            row.name = "DealerReports.Product." + group.Key;
            row.GetComponent<RectTransform>().anchoredPosition =
                new Vector2(baseRect.anchoredPosition.x, baseRect.anchoredPosition.y - y);
            SetChildText(row.transform, "ProductNameText", group.Key);
            foreach (var package in new[] { "Baggie", "Jar", "Brick" })
                SetChildText(row.transform, package + "CountText", group
                    .Where(e => string.Equals(e.Package, package, StringComparison.OrdinalIgnoreCase)).Sum(e => e.Items).ToString());
            // As in the basic layout, a product is low only with reliable data and every package's
            // units known.
            var known = group.All(e => e.ProductUnits != null);
            var units = group.Sum(e => e.ProductUnits ?? 0);
            SetChildText(row.transform, "ProductUnitsText", known ? units + " units" : "Unknown unit count");
            if (known && dealer!.InventoryReliable && units <= mod.LowStockThreshold &&
                DescendantText(row.transform, "ProductUnitsText") is { } low) low.color = Gold;
            var icon = FindFinishedChild(row.transform, "ProductIcon")?.GetComponent<Image>();
            var sprite = group.Select(e => e.Icon).FirstOrDefault(s => s != null);
            if (icon != null && sprite != null) { icon.sprite = sprite; icon.color = Color.white; icon.preserveAspect = true; }
            row.SetActive(true);
            _finishedInventoryInstances.Add(row);
            y += baseRect.sizeDelta.y + 12f;
        }
        _finishedInventoryContent.sizeDelta = new Vector2(_finishedInventoryContent.sizeDelta.x, Mathf.Max(733f, y + 24f));
        if (_finishedInventoryFirstRenderLogged) return;
        _finishedInventoryFirstRenderLogged = true;
        MelonLogger.Msg($"DealerReports: finished Inventory drew {groups.Count} product rows.");
    }

    /// <summary>
    /// Fills the five slots StolenItem1 to StolenItem5 of one details row with the items from
    /// startIndex on: the product's sprite and its count. Slots past the last item are hidden.
    /// </summary>
    private static void ConfigureRobberySlotRow(Transform details, List<ProductRecord> items, int startIndex,
        NightlyDealerReportsMod mod, RobberyRecord robbery)
    {
        for (var slot = 0; slot < 5; slot++)
        {
            var index = startIndex + slot;
            var icon = FindFinishedChild(details, "StolenItem" + (slot + 1));
            if (icon == null) continue;
            icon.gameObject.SetActive(index < items.Count);
            if (index >= items.Count) continue;
            var image = icon.GetComponent<Image>();
            if (image != null)
            {
                image.sprite = mod.PhoneRobberySprite(robbery, items[index].Product);
                // Without a sprite the slot stays invisible, like the scene's placeholders.
                image.color = image.sprite != null ? Color.white : Color.clear;
                image.preserveAspect = true;
            }
            SetChildText(icon, "StolenItemCountText", "x " + items[index].Quantity);
        }
    }

    /// <summary>
    /// While a MaxValueButton stays pressed, its click repeats every 0.12 s after the first 0.5 s.
    /// The pressed button is the one the press selected, for as long as the pointer is down.
    /// </summary>
    private void TickFinishedGraphMaxHold()
    {
        var now = Time.unscaledTime;
        var held = IsOpen() && Input.GetMouseButton(0) ? EventSystem.current?.currentSelectedGameObject : null;
        var direction = held == null ? 0 : held == Finished("MaxValueButton+") ? 1 : held == Finished("MaxValueButton-") ? -1 : 0;
        if (direction != _finishedMaxHoldDirection)
        {
            // Releasing a hold that repeated still sends one click, which ClickFinishedGraphMax
            // drops inside this window.
            if (_finishedMaxHoldRepeated)
            {
                _finishedMaxIgnoreClickDirection = _finishedMaxHoldDirection;
                _finishedMaxIgnoreClickUntil = now + .3f;
            }
            _finishedMaxHoldDirection = direction;
            _finishedMaxHoldRepeated = false;
            _finishedMaxHoldStart = _finishedMaxNextRepeat = now;
            return;
        }
        if (direction == 0 || now - _finishedMaxHoldStart < .5f || now < _finishedMaxNextRepeat) return;
        // The repeated flag is lifted for this call, since it makes ClickFinishedGraphMax drop
        // clicks in the held direction.
        _finishedMaxHoldRepeated = false;
        ClickFinishedGraphMax(direction);
        _finishedMaxHoldRepeated = true;
        _finishedMaxNextRepeat = now + .12f;
    }

    private void MakeUnreadDot() =>
        _finishedUnreadDot = FinishedUnreadDot("DealerReports.DealerUnreadDot", "DealerHeaderGroup");

    private void MakeFinishedTabUnreadDots()
    {
        _finishedInventoryUnreadDot = FinishedUnreadDot("DealerReports.InventoryUnreadDot", "InventoryButton");
        _finishedActivityUnreadDot = FinishedUnreadDot("DealerReports.ActivityUnreadDot", "ActivityButton");
    }

    /// <summary>
    /// A small dot on the top-right corner of the named object, hidden until RefreshFinishedUi
    /// shows it. A missing object gets no dot.
    /// </summary>
    private Image? FinishedUnreadDot(string name, string owner)
    {
        var parent = Finished(owner);
        if (parent == null) return null;
        var dot = UIFactory.Panel(name, parent.transform, Alarm);
        CustomRect(dot, Vector2.one, Vector2.one, new Vector2(-8f, -8f), new Vector2(16f, 16f));
        DisableBackgroundRaycast(dot);
        dot.SetActive(false);
        return dot.GetComponent<Image>();
    }

    /// <summary>
    /// The mod only toggles reports, so it is asked only when the state differs from the wanted one.
    /// </summary>
    private static void EnsureReports(bool on)
    {
        var mod = NightlyDealerReportsMod.Current;
        if (mod != null && mod.ClockReportsEnabled != on) mod.PhoneToggleReports();
    }

    /// <summary>
    /// Depth-first search below root for the first object with this exact name, or null.
    /// </summary>
    private static Transform? FindFinishedChild(Transform root, string name)
    {
        for (var i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            var found = child.name == name ? child : FindFinishedChild(child, name);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>
    /// Scene texts sit on a LiveText child of their node, so the Text is looked up below it.
    /// </summary>
    private static Text? DescendantText(Transform root, string name) =>
        FindFinishedChild(root, name)?.GetComponentInChildren<Text>(true);

    private static void SetChildText(Transform root, string name, string value)
    {
        var text = DescendantText(root, name);
        if (text != null) text.text = value;
    }

    private void SetFinishedText(string name, string value)
    {
        var text = FinishedText(name);
        if (text != null) text.text = value;
    }

    private static string MoneyFinished(decimal value) => AsMoney(value);

    /// <summary>
    /// Reads like the graph's top axis label, so 2,000 gives "$2K".
    /// </summary>
    private static string GraphMaxFinished(int maximum) => CompactFinishedCash(maximum);
}
