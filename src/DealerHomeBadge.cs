using S1API.UI;
using UnityEngine;
using UnityEngine.UI;

namespace NightlyDealerReports;

/// <summary>
/// The unread count on the app's icon on the phone's home screen. The icon is found once, and the
/// badge is made once on it; Reset forgets both, so a new phone finds its own icon.
/// </summary>
public sealed class DealerHomeBadge
{
    private GameObject? _icon;
    private GameObject? _badge;
    private Text? _count;

    public void Refresh(DealerReportsPhoneApp app, int unreadCount)
    {
        // The icon is null until the phone creates it, so it is looked for again until found.
        if (_icon == null) _icon = app.AppIcon;
        if (_icon == null) return;
        if (_badge == null)
        {
            _badge = UIFactory.Panel("DealerReports.HomeBadge", _icon.transform, new Color(1f, 0.31f, 0.35f, 1f));
            var rect = _badge.GetComponent<RectTransform>();
            // A small disc on the icon's top-right corner.
            rect.anchorMin = rect.anchorMax = Vector2.one; rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = new Vector2(-8f, -8f); rect.sizeDelta = new Vector2(28f, 28f);
            var image = _badge.GetComponent<Image>();
            if (image != null) image.raycastTarget = false;
            _count = UIFactory.Text("DealerReports.HomeBadgeCount", "", _badge.transform, 16, TextAnchor.MiddleCenter, FontStyle.Bold);
            var textRect = _count.GetComponent<RectTransform>();
            textRect.anchorMin = Vector2.zero; textRect.anchorMax = Vector2.one; textRect.offsetMin = Vector2.zero; textRect.offsetMax = Vector2.zero;
            _count.color = Color.white; _count.raycastTarget = false;
        }
        // Hidden at 0, shown with the count otherwise.
        _badge.SetActive(unreadCount > 0);
        if (_count != null) _count.text = unreadCount.ToString();
    }

    public void Reset()
    {
        _icon = null;
        _badge = null;
        _count = null;
    }
}
