// Stand-in for S1API: the PhoneApp base class with the host's side (icon on the home screen,
// container panel, open, close, destroy), the UIFactory builders and ButtonUtils, making plain
// UnityEngine stand-in objects.
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;

namespace S1API.PhoneApp
{
    public enum EOrientation { Horizontal, Vertical }

    public abstract class PhoneApp
    {
        private bool _open;

        protected abstract string AppName { get; }
        protected abstract string AppTitle { get; }
        protected abstract string IconLabel { get; }
        protected abstract string IconFileName { get; }
        protected virtual EOrientation Orientation => EOrientation.Horizontal;

        public Sprite IconSprite { get; private set; }
        public GameObject AppIcon { get; private set; }
        public GameObject Container { get; private set; }

        protected virtual void OnCreated() { }
        protected virtual void OnCreatedUI(GameObject container) { }
        protected virtual void OnPhoneClosed() { }
        protected virtual void OnDestroyed() { }

        protected void SetIconSprite(Sprite sprite)
        {
            IconSprite = sprite;
            if (AppIcon != null) AppIcon.GetComponent<Image>().sprite = sprite;
        }

        public bool IsOpen() => _open;

        // Host side: the icon goes under the home screen's icons, the container under the app canvas.
        public void Create(Transform homeScreenIcons, Transform appCanvas)
        {
            AppIcon = new GameObject(IconLabel);
            AppIcon.transform.SetParent(homeScreenIcons, false);
            AppIcon.AddComponent<RectTransform>().sizeDelta = new Vector2(120f, 120f);
            var icon = AppIcon.AddComponent<Image>();
            icon.sprite = IconSprite;
            var button = AppIcon.AddComponent<Button>();
            button.targetGraphic = icon;
            Utils.ButtonUtils.AddListener(button, Open);
            UI.UIFactory.Text("Label", IconLabel, AppIcon.transform, 14, TextAnchor.LowerCenter, FontStyle.Normal);

            Container = new GameObject(AppName);
            Container.transform.SetParent(appCanvas, false);
            var rect = Container.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.sizeDelta = appCanvas is RectTransform ? Vector2.zero : Orientation == EOrientation.Vertical ? new Vector2(900f, 1200f) : new Vector2(1200f, 900f);
            Container.SetActive(false);
            OnCreated();
            OnCreatedUI(Container);
        }

        public void Open() { Container.SetActive(true); _open = true; }

        public void Close()
        {
            Container.SetActive(false);
            _open = false;
            OnPhoneClosed();
        }

        public void Destroy()
        {
            OnDestroyed();
            _open = false;
            UnityEngine.Object.Destroy(AppIcon);
            UnityEngine.Object.Destroy(Container);
        }
    }
}

namespace S1API.UI
{
    public static class UIFactory
    {
        private static RectTransform Child(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rect = go.AddComponent<RectTransform>();
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.sizeDelta = Vector2.zero;
            return rect;
        }

        // A panel of the colour, stretched over the parent unless anchors are given.
        public static GameObject Panel(string name, Transform parent, Color bgColor, Vector2? topLeft = null, Vector2? bottomRight = null, bool fullAnchor = false)
        {
            var rect = Child(name, parent);
            if (!fullAnchor && topLeft.HasValue && bottomRight.HasValue)
            {
                rect.anchorMin = new Vector2(topLeft.Value.x, bottomRight.Value.y);
                rect.anchorMax = new Vector2(bottomRight.Value.x, topLeft.Value.y);
            }
            rect.gameObject.AddComponent<Image>().color = bgColor;
            return rect.gameObject;
        }

        public static Text Text(string name, string content, Transform parent, int fontSize = 14, TextAnchor anchor = TextAnchor.UpperLeft, FontStyle style = FontStyle.Normal)
        {
            var text = Child(name, parent).gameObject.AddComponent<Text>();
            text.text = content; text.fontSize = fontSize; text.alignment = anchor; text.fontStyle = style;
            return text;
        }

        // A scroll view (ScrollRect > Viewport with a Mask > Content with a vertical layout);
        // returns the content.
        public static RectTransform ScrollableVerticalList(string name, Transform parent, out ScrollRect scrollRect)
        {
            var root = Child(name, parent);
            scrollRect = root.gameObject.AddComponent<ScrollRect>();
            var viewport = Child("Viewport", root);
            viewport.gameObject.AddComponent<Image>();
            viewport.gameObject.AddComponent<Mask>().showMaskGraphic = false;
            var content = Child("Content", viewport);
            content.anchorMin = new Vector2(0f, 1f); content.pivot = new Vector2(.5f, 1f);
            content.gameObject.AddComponent<VerticalLayoutGroup>();
            scrollRect.viewport = viewport; scrollRect.content = content;
            scrollRect.horizontal = false; scrollRect.vertical = true;
            return content;
        }

        public static (GameObject, Button, Text) RoundedButtonWithLabel(string name, string label, Transform parent, Color bgColor, float width, float height, int fontSize, Color textColor)
        {
            var go = Panel(name, parent, bgColor);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = new Vector2(.5f, .5f); rect.sizeDelta = new Vector2(width, height);
            var button = go.AddComponent<Button>();
            button.targetGraphic = go.GetComponent<Image>();
            var text = Text("Label", label, go.transform, fontSize, TextAnchor.MiddleCenter);
            text.color = textColor;
            return (go, button, text);
        }
    }
}

namespace S1API.Utils
{
    public static class ButtonUtils
    {
        public static void AddListener(Button button, Action action) => button.onClick.AddListener(new UnityAction(action));
    }
}
