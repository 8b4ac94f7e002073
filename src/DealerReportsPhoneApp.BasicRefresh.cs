/*
 * Rebuilds and updates the dealer-reports phone screen: a paged dealer menu, the activity tab's
 * sales and customer cards, the inventory tab's grouped stock list, and a portrait fade-and-slide
 * transition. Each rebuild first builds a signature string from the data it will show and returns
 * early when it matches the stored one, so UI objects are recreated only when their content
 * changes. Before a rebuild, old rows are destroyed and stale button ids are removed from
 * `_buttons` and `_outlines`, so later `SetState` and lookup calls never reach destroyed objects.
 * Product icons are cached in `_knownProductIcons` under the dealer key and product name, and the
 * sold-row code reads them from there. Button handlers change state and then clear the matching
 * signature, which makes the next refresh rebuild.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using S1API.PhoneApp;
using S1API.UI;
using UnityEngine;
using UnityEngine.UI;

namespace NightlyDealerReports;

public sealed partial class DealerReportsPhoneApp : PhoneApp
{
    /// <summary>
    /// Layout fitting for the finished and custom screens runs on every call, whether or not a
    /// transition is active; the portrait transition steps follow only when one is running and its
    /// objects exist.
    /// </summary>
    public void TickTransition()
    {
        if (_finishedUiReady) TickFinishedGraphMaxHold();
        if (_finishedUiReady) FitFinishedUi();
        if (_customUiReady) FitCustomUi();
        if (!_transitionActive || _portraitFade == null || _portraitHero == null)
            return;
        // If the app closes mid-transition, the transition stops with the portrait fully opaque,
        // so it never stays half-faded.
        if (!IsOpen())
        {
            _transitionActive = false;
            _portraitFade.alpha = 1f;
            return;
        }
        // Smoothstep easing on progress clamped to 0..1. For example, t=0.25 gives eased 0.15625
        // and alpha about 0.45, and t=0.5 gives eased 0.5 and alpha 0.675.
        float t = Mathf.Clamp01((Time.unscaledTime - _transitionStart) / TransitionSeconds);
        float eased = t * t * (3f - 2f * t);
        _portraitFade.alpha = 0.35f + 0.65f * eased;
        if (_heroRect != null)
        {
            Vector2 p = _heroRect.anchoredPosition;
            // The hero starts 24 units to the side, in the sign of `_transitionDirection`, and
            // slides to x=0; y is kept.
            _heroRect.anchoredPosition = new Vector2((1f - eased) * _transitionDirection * 24f, p.y);
        }
        // The clamp means the last step lands exactly on alpha 1 and offset 0 before the
        // transition stops.
        if (t >= 1f)
            _transitionActive = false;
    }

    /// <summary>
    /// Only the lower bound is enforced here; `RefreshDealerMenus` clamps the upper bound against
    /// the current page count. Clearing the signature forces the menu to rebuild for the new page.
    /// </summary>
    private void ChangeDealerMenuPage(int step)
    {
        _dealerMenuPage = Math.Max(0, _dealerMenuPage + step);
        _dealerMenuSignature = "";
    }

    private void RefreshDealerMenus(List<DealerDashboardView> dealers)
    {
        // Four dealers per page with ceiling division: 9 dealers give 12/4 = 3 pages, and 0
        // dealers still give 1 page.
        int pages = Math.Max(1, (dealers.Count + 3) / 4);
        // Pulls the page back into range when the dealer list shrinks or Next overshoots.
        _dealerMenuPage = Math.Min(_dealerMenuPage, pages - 1);
        int first = _dealerMenuPage * 4;
        var visible = dealers.Skip(first).Take(4).ToList();
        // The signature covers every dealer, not just the visible ones, so any name, key or
        // unread-count change anywhere triggers a rebuild.
        string signature = _dealerMenuPage + "|" + string.Join("|", dealers.Select(d =>
            d.Key + ":" + d.Name + ":" + d.UnreadReports + ":" + d.UnreadLowStock));
        if (signature != _dealerMenuSignature)
        {
            _dealerMenuSignature = signature;
            // Unregisters the old buttons before their GameObjects are destroyed below.
            foreach (var id in _dealerMenuButtonIds)
            {
                _buttons.Remove(id);
                _outlines.Remove(id);
            }
            _dealerMenuButtonIds.Clear();
            foreach (var root in new[] { _heroDealerMenu })
            {
                if (root == null) continue;
                for (int i = root.transform.childCount - 1; i >= 0; i--)
                    UnityEngine.Object.Destroy(root.transform.GetChild(i).gameObject);
                // With 5 visible rows and paging this is 10 + 5*53 + 50 = 325. An empty list still
                // reserves one row for the "No dealers hired" text.
                float boxHeight = 10f + Math.Max(1, visible.Count) * 53f + (pages > 1 ? 50f : 0f);
                PinTop(root, 377f, boxHeight, 28f);
                if (visible.Count == 0)
                    Text("DealerReports.NoDealers." + root.name, "No dealers hired", root.transform, 0.05f, 0.95f, 5f, 48f, 21, Muted, FontStyle.Normal, TextAnchor.MiddleCenter);
                for (int i = 0; i < visible.Count; i++)
                {
                    var dealer = visible[i];
                    // Ids are based on slot index, so the state pass below can recompute them
                    // without the build pass.
                    string id = "NDR.Menu." + root.name + "." + i;
                    // Copied to a local so each click handler captures its own dealer's key.
                    string key = dealer.Key;
                    Button(id, root.transform, 0.21f, 0.975f, 6f + 53f * i, 45f,
                        20, () => SelectDealer(key), BrightTeal);
                    DrawPortrait(root.transform, "Menu." + i, dealer.Name, 0.038f, 0.18f,
                        6f + 53f * i, 45f, false);
                    _dealerMenuButtonIds.Add(id);
                }
                if (pages > 1)
                {
                    // The footer sits under the last row slot; with 4 rows it is at 9 + 212 = 221.
                    float footerY = 9f + Math.Max(1, visible.Count) * 53f;
                    string backId = "NDR.MenuBack." + root.name;
                    string nextId = "NDR.MenuNext." + root.name;
                    Button(backId, root.transform, 0.025f, 0.32f, footerY, 41f, 20,
                        () => ChangeDealerMenuPage(-1), Gold);
                    Button(nextId, root.transform, 0.68f, 0.975f, footerY, 41f, 20,
                        () => ChangeDealerMenuPage(1), Gold);
                    _dealerMenuButtonIds.Add(backId);
                    _dealerMenuButtonIds.Add(nextId);
                    Text("DealerReports.MenuPage", (_dealerMenuPage + 1) + " / " + pages,
                        root.transform, 0.36f, 0.64f, footerY, 40f, 18, White,
                        FontStyle.Bold, TextAnchor.MiddleCenter);
                }
            }
        }
        // Runs on every call, even when nothing was rebuilt, so selection highlights, badges and
        // the paging buttons' enabled state stay current.
        foreach (var root in new[] { _heroDealerMenu })
        {
            if (root == null) continue;
            for (int i = 0; i < visible.Count; i++)
            {
                var dealer = visible[i];
                string id = "NDR.Menu." + root.name + "." + i;
                bool selected = dealer.Key == _selectedDealerKey;
                // The badge appears when the dealer has any unread reports or unread low-stock
                // notices.
                string badge = dealer.UnreadReports + dealer.UnreadLowStock > 0
                    ? "  • NEW" : "";
                SetState(id, selected, Short(dealer.Name, 23) + badge,
                    selected ? Teal : Off);
            }
            if (pages > 1)
            {
                string backId = "NDR.MenuBack." + root.name;
                string nextId = "NDR.MenuNext." + root.name;
                SetState(backId, false, "◀ BACK", Off);
                SetState(nextId, false, "NEXT ▶", Off);
                // Back is disabled on the first page and Next on the last, which keeps clicks from
                // stepping past the page range.
                if (_buttons.TryGetValue(backId, out var back))
                    back.Button.interactable = _dealerMenuPage > 0;
                if (_buttons.TryGetValue(nextId, out var next))
                    next.Button.interactable = _dealerMenuPage < pages - 1;
            }
        }
        UpdateDealerMenuVisibility();
        RefreshPortraitHero(dealers);
    }

    /// <summary>
    /// Skips all work when the joined text is unchanged. The height estimate gives each entry
    /// ceil(length/35) lines, minimum 1: entries of length 10 and 70 give 1 + 2 = 3 lines, so 81 +
    /// 102 = 183 (minimum 166).
    /// </summary>
    private static void RefreshVariableCard(Text? label, GameObject? card, List<string> entries)
    {
        if (label == null || card == null) return;
        string text = string.Join("\n", entries);
        if (label.text == text) return;
        label.text = text;
        int lines = 0;
        foreach (var entry in entries) lines += Math.Max(1, (entry.Length + 34) / 35);
        float height = Math.Max(166f, 81f + lines * 34f);
        SetLayoutHeight(card, height);
        Place(label.gameObject, 0.055f, 0.945f, 62f, height - 80f);
        label.verticalOverflow = VerticalWrapMode.Overflow;
    }

    /// <summary>
    /// The key joins dealer key and product with a unit-separator character. A later icon for the
    /// same pair overwrites the earlier one, and nothing here removes entries.
    /// </summary>
    private void CacheDealerItemIcons(DealerDashboardView dealer)
    {
        foreach (var item in dealer.InventoryEntries)
            if (item.Icon != null)
                _knownProductIcons[dealer.Key + "\x1F" + item.Product] = item.Icon;
    }

    /// <summary>
    /// Serves both the summary sales card and the activity products card; the flag picks the card,
    /// label, signature field and row list, so the two never share state.
    /// </summary>
    private void RefreshSoldProductRows(bool summaryTab, DealerDashboardView? dealer)
    {
        var card = summaryTab ? _summarySalesCard : _productsCard;
        var label = summaryTab ? _summarySales : _dealerProducts;
        if (card == null || label == null) return;
        var entries = dealer?.ProductLines ?? new List<string> { "No dealer selected" };
        // The signature also records whether each line has a cached icon, so rows are rebuilt when
        // an icon becomes available later. Lookups use `_selectedDealerKey`, not the passed
        // dealer's key.
        string signature = _selectedDealerKey + ":" + string.Join("|", entries) + ":" + string.Join("|", entries.Select(line =>
        {
            string product = ExtractProductName(line);
            return _knownProductIcons.ContainsKey(_selectedDealerKey + "\x1F" + product) ? "icon" : "blank";
        }));
        if (signature == (summaryTab ? _summarySoldSignature : _soldSignature)) return;
        if (summaryTab) _summarySoldSignature = signature; else _soldSignature = signature;
        // The label is emptied because the per-row texts created below show the entries instead.
        label.text = "";
        var rows = summaryTab ? _summarySoldRows : _soldRows;
        foreach (var row in rows) if (row != null) UnityEngine.Object.Destroy(row);
        rows.Clear();
        for (int i = 0; i < entries.Count; i++)
        {
            string product = ExtractProductName(entries[i]);
            _knownProductIcons.TryGetValue(_selectedDealerKey + "\x1F" + product, out var icon);
            var soldRow = UIFactory.Panel("DealerReports.SoldRow." + summaryTab + "." + i, card.transform, RowInk);
            // Rows are stacked 57 units apart, starting at 58 below the card top.
            Place(soldRow, 0.045f, 0.955f, 58f + i * 57f, 51f);
            Outline(soldRow, DividerColor);
            DisableBackgroundRaycast(soldRow); rows.Add(soldRow);
            DrawItemIcon(soldRow.transform, "Sold." + summaryTab + "." + i, icon, 0.02f, 0.15f, 4f, 44f);
            Text("DealerReports.SoldText", entries[i], soldRow.transform, 0.18f, 0.98f, 4f, 44f, 21,
                White, FontStyle.Bold, TextAnchor.MiddleLeft);
        }
        // For 3 entries: 60 + 171 = 231. The products card becomes 244 high; on the summary card,
        // the divider goes at 234, the payout at 243, and the card height is 333.
        float dynamicHeight = 60f + entries.Count * 57f;
        if (summaryTab)
        {
            float dividerTop = dynamicHeight + 3f;
            SetLayoutHeight(card, dividerTop + 99f);
            if (_summaryDivider != null)
                Place(_summaryDivider, 0.055f, 0.945f, dividerTop, 2f);
            if (_summaryPayout != null)
                Place(_summaryPayout.gameObject, 0.055f, 0.945f, dividerTop + 9f, 84f);
        }
        else
            SetLayoutHeight(card, dynamicHeight + 13f);
    }

    private static string ExtractProductName(string formattedSale)
    {
        // Splitting at the last ": " keeps product names that themselves contain ": ". With no
        // separator, or a separator at index 0, the whole string is returned.
        int split = formattedSale.LastIndexOf(": ", StringComparison.Ordinal);
        return split <= 0 ? formattedSale : formattedSale.Substring(0, split);
    }

    private void RefreshDealerDashboard(NightlyDealerReportsMod mod, List<DealerDashboardView> dealers)
    {
        // Only updates while the Activity tab is shown.
        if (_tab != ActiveTab.Activity) return;
        var dealer = dealers.FirstOrDefault(x => x.Key == _selectedDealerKey);
        // With no matching selected dealer, every activity card shows a placeholder instead of
        // stale data.
        if (dealer == null)
        {
            if (_dealerOverview != null) _dealerOverview.text = "No dealer selected";
            RefreshSoldProductRows(false, null);
            RefreshVariableCard(_dealerCustomerSales, _customersCard, new List<string> { "No dealer selected" });
            return;
        }
        if (_dealerOverview != null)
            _dealerOverview.text = "Completed deals:  " + dealer.Deals + "\n" + "Units sold:  " + dealer.Units + "\n" +
                "Gross sales:  " + dealer.Gross + "\n" + "After dealer cut:  " + dealer.PlayerShare + "\n" +
                "Dealer holding:  " + dealer.CurrentCash;
        // Icons are cached before the sold rows are built, so the row icon lookups can find them.
        CacheDealerItemIcons(dealer);
        RefreshSoldProductRows(false, dealer);
        RefreshVariableCard(_dealerCustomerSales, _customersCard, dealer.CustomerLines);
    }

    private void RefreshInventoryTab(NightlyDealerReportsMod mod, List<DealerDashboardView> dealers)
    {
        if (_tab != ActiveTab.Inventory) return;
        var dealer = dealers.FirstOrDefault(x => x.Key == _selectedDealerKey);
        if (dealer != null) CacheDealerItemIcons(dealer);
        // With no dealer, an empty list and `reliable` false make the inventory view show its
        // "unavailable" panel.
        RefreshGroupedInventory(false, dealer?.InventoryEntries ?? new List<DealerStockEntry>(), dealer?.InventoryReliable ?? false, mod.LowStockThreshold);
        if (_dealerCash != null) _dealerCash.text = dealer?.CurrentCash ?? "Unavailable";
    }

    private void RefreshGroupedInventory(bool summaryTab, List<DealerStockEntry> entries, bool reliable, int lowStockThreshold)
    {
        var card = summaryTab ? _summaryInventoryCard : _inventoryCard;
        var label = summaryTab ? _summaryInventoryText : _dealerInventory;
        if (card == null || label == null) return;
        // Products are grouped and sorted case-insensitively, so spelling variants in case share
        // one row.
        var groups = entries.GroupBy(e => e.Product, StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();
        int physicalPackages = entries.Sum(e => e.Items);
        // Null when the data is unreliable; otherwise entries with unknown units count as 0 in the
        // total.
        int? totalUnits = reliable ? entries.Sum(e => e.ProductUnits ?? 0) : null;
        // The header text is set before the signature check, so it updates even when the rows are
        // reused.
        label.text = totalUnits == null
            ? "Inventory data incomplete • quantities uncertain"
            : groups.Count + " " + (groups.Count == 1 ? "product" : "products") + "  •  " +
              totalUnits.Value + " units in " + physicalPackages + " packages";
        // Besides entry contents, the signature covers reliability, the low-stock threshold and
        // which listed groups are expanded, since each of these changes the rows.
        string signature = _selectedDealerKey + ":" + reliable + ":" + lowStockThreshold + ":" +
            string.Join("|", entries.Select(e => e.Product + ":" + e.Package + ":" + e.Items + ":" + e.UnitsPerItem + ":" + (e.Icon != null ? "sprite" : "none"))) + ":" +
            string.Join("|", groups.Where(g => _expandedProducts.Contains(g.Key)).Select(g => g.Key));
        if (signature == (summaryTab ? _summaryInventorySignature : _inventorySignature)) return;
        if (summaryTab) _summaryInventorySignature = signature; else _inventorySignature = signature;

        var currentRows = summaryTab ? _summaryInventoryRows : _inventoryRows;
        string prefix = summaryTab ? "NDR.Expand.Summary." : "NDR.Expand.Details.";
        // `ToArray` takes a snapshot of the keys first, because removing from `_buttons` while
        // enumerating its keys would throw.
        foreach (var key in _buttons.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
        {
            _buttons.Remove(key); _outlines.Remove(key);
        }
        foreach (var row in currentRows)
            if (row != null) UnityEngine.Object.Destroy(row);
        currentRows.Clear();
        // Rows start 105 units down, below the header text.
        float y = 105f;
        if (groups.Count == 0)
        {
            // Reliable data with no groups means the dealer truly has no stock; unreliable data
            // means counts could not be read.
            string empty = reliable ? "INVENTORY EMPTY" : "INVENTORY UNAVAILABLE";
            var emptyPanel = UIFactory.Panel("DealerReports.InventoryEmpty." + summaryTab, card.transform,
                reliable ? new Color(0.18f, 0.045f, 0.067f, 0.96f) : RowInk);
            Place(emptyPanel, 0.04f, 0.96f, y, 77f);
            Outline(emptyPanel, reliable ? Alarm : Gold);
            Text("DealerReports.EmptyLabel", empty, emptyPanel.transform, 0.035f, 0.965f, 3f, 39f, 27,
                reliable ? Alarm : Gold, FontStyle.Bold, TextAnchor.MiddleCenter);
            Text("DealerReports.EmptyDetail", reliable ? "0 sellable units  •  0 packages" : "Check the game inventory connection",
                emptyPanel.transform, 0.03f, 0.97f, 44f, 28f, 18, Muted, FontStyle.Normal, TextAnchor.MiddleCenter);
            currentRows.Add(emptyPanel);
            y += 89f;
        }

        foreach (var group in groups)
        {
            string product = group.Key;
            // Packs are sorted by units per item, and entries with unknown size sort last via
            // `int.MaxValue`.
            var packs = group.OrderBy(e => e.UnitsPerItem ?? int.MaxValue).ToList();
            int groupUnits = packs.Sum(e => e.ProductUnits ?? 0);
            bool allKnown = packs.All(e => e.ProductUnits != null);
            bool expanded = _expandedProducts.Contains(product);
            // Low stock is flagged only when the data is reliable and every pack's units are
            // known. For example, threshold 10 and 8 units is low.
            bool low = reliable && allKnown && groupUnits <= lowStockThreshold;
            // An expanded group with 2 packs is 87 + 94 + 32 = 213 high; a collapsed one is 76.
            float rowHeight = expanded ? 87f + packs.Count * 47f + 32f : 76f;
            var accent = low ? Gold : expanded ? Lime : DividerColor;
            var row = UIFactory.Panel("DealerReports.InventoryProduct." + summaryTab + "." + currentRows.Count,
                card.transform, new Color(0.035f, 0.115f, 0.17f, 0.985f));
            Place(row, 0.035f, 0.965f, y, rowHeight);
            Outline(row, accent);
            currentRows.Add(row);

            var icon = packs.Select(e => e.Icon).FirstOrDefault(i => i != null);
            DrawItemIcon(row.transform, "Product." + summaryTab + "." + currentRows.Count, icon, 0.025f, 0.18f, 8f, 58f);
            Text("DealerReports.InventoryName", Short(product, 26), row.transform, 0.21f, 0.9f, 5f, 31f, 23, White,
                FontStyle.Bold, TextAnchor.MiddleLeft);
            Text("DealerReports.InventoryUnits", allKnown ? groupUnits + " units" : "Unknown unit count",
                row.transform, 0.21f, 0.69f, 37f, 27f, 22, low ? Gold : BrightTeal,
                FontStyle.Bold, TextAnchor.MiddleLeft);
            // The index is `currentRows.Count` after this row was added, so ids are numbered from
            // 1 (or from 2 after an empty panel).
            string buttonId = "NDR.Expand." + (summaryTab ? "Summary" : "Details") + "." + currentRows.Count;
            Button(buttonId, row.transform, 0.84f, 0.985f, 11f, 52f, 24, () =>
            {
                // `HashSet.Add` returns false when the product is already present, which turns
                // this into a toggle. Both signatures are cleared so the summary and details views
                // both rebuild.
                if (!_expandedProducts.Add(product)) _expandedProducts.Remove(product);
                _inventorySignature = _summaryInventorySignature = "";
            }, accent);
            if (_buttons.TryGetValue(buttonId, out var toggle))
                toggle.Label.text = expanded ? "▲" : "▼";

            if (expanded)
            {
                for (int i = 0; i < packs.Count; i++)
                {
                    DealerStockEntry detail = packs[i];
                    // Package lines are 47 units apart from 75, and the total line sits at 79 +
                    // 47*count, inside the height reserved above.
                    float childY = 75f + 47f * i;
                    var childRow = UIFactory.Panel("DealerReports.PackageLine." + i, row.transform, RowInk);
                    Place(childRow, 0.025f, 0.975f, childY, 44f);
                    DisableBackgroundRaycast(childRow);
                    DrawItemIcon(childRow.transform, "Package." + i, detail.Icon, 0.018f, 0.14f, 2f, 40f);
                    string units = detail.ProductUnits == null ? "units unknown" : detail.ProductUnits.Value + " units";
                    Text("DealerReports.PackageText", PackageUnits.FormatPackages(detail.Items, detail.Package) + "   •   " + units,
                        childRow.transform, 0.16f, 0.985f, 2f, 40f, 19, White, FontStyle.Normal, TextAnchor.MiddleLeft);
                }
                string groupText = allKnown ? "TOTAL  •  " + groupUnits + " units" : "TOTAL  •  uncertain";
                Text("DealerReports.GroupTotal", groupText, row.transform, 0.08f, 0.93f,
                    79f + 47f * packs.Count, 28f, 20, Gold, FontStyle.Bold, TextAnchor.MiddleCenter);
            }
            y += rowHeight + 12f;
        }
        // The card keeps at least 182 units of height, with 12 units of padding after the last
        // row.
        SetLayoutHeight(card, Math.Max(182f, y + 12f));
    }

    /// <summary>
    /// Draws an outlined tile. The sprite is shown with its aspect kept and a white tint, or a "?"
    /// appears when there is no sprite or no `Image`. Raycasts are turned off on the tile.
    /// </summary>
    private static void DrawItemIcon(Transform parent, string id, Sprite? sprite, float left, float right, float top, float height)
    {
        var frame = UIFactory.Panel("DealerReports.IconTile." + id, parent, new Color(0.10f, 0.08f, 0.21f, 0.99f));
        Place(frame, left, right, top, height);
        Outline(frame, Violet);
        var image = frame.GetComponent<Image>();
        if (image != null && sprite != null)
        {
            image.sprite = sprite;
            image.preserveAspect = true;
            image.color = Color.white;
        }
        else
            Text("DealerReports.MissingIcon." + id, "?", frame.transform, 0f, 1f, 0f, height,
                23, Muted, FontStyle.Bold, TextAnchor.MiddleCenter);
        DisableBackgroundRaycast(frame);
    }
}
