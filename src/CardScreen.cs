/*
 * Builds and drives a full-screen overlay where the local player picks one of three upgrade cards,
 * plus a separate bottom-left text readout. Show builds the canvas lazily on first use, fills the
 * three cards from the Card array and passes the clicked index to the callback. Waiting and Hide
 * follow a pick. The cursor state saved by Show is restored by Hide, so the two must pair. Fonts
 * and button styling are copied from existing scene UI when it can be found, and CardArtwork
 * sprites replace them when present. CardHover forwards pointer and selection events to two
 * actions.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace RoguelikeUpgrades
{
    public sealed class CardScreen
    {
        GameObject root; TMP_Text heading, status; Button[] buttons; TMP_Text[] labels;
        Image[] icons;
        Action<int> choose;
        GameObject readoutRoot; TMP_Text readout;
        /// <summary>
        /// Cursor state from before the screen opened, restored by Hide.
        /// </summary>
        CursorLockMode oldLock; bool oldVisible;

        public bool Visible => root != null && root.activeSelf;
        public void Show(Card[] cards, Action<int> select)
        {
            if (root == null) Build();
            // Saved only when the screen is not already open; a second Show would otherwise save
            // the unlocked cursor that Unlock set and Hide could never restore the original.
            if (!Visible) { oldLock = Cursor.lockState; oldVisible = Cursor.visible; }
            root.SetActive(true);
            choose = select;
            heading.text = "CHOOSE YOUR UPGRADE";
            status.text = "One upgrade per run. Your choice lasts for this session.";
            // Reads cards[0] to cards[2]; an array shorter than three throws, and extra entries
            // are ignored.
            for (int i = 0; i < 3; i++)
            {
                buttons[i].gameObject.SetActive(true);
                buttons[i].interactable = true;
                var c = cards[i];
                var art = CardArtwork.Icon(c.Id);
                icons[i].sprite = art;
                icons[i].gameObject.SetActive(art != null);
                // With an icon the label drops 50 and shrinks to 230 tall, spanning y -165 to 65,
                // so it stays below the icon centred at 135 and 125 tall (72.5 to 197.5). This
                // runs on every Show, so it replaces the label layout Build set.
                Place(labels[i].rectTransform, 0, art != null ? -50 : 0, 310, art != null ? 230 : 380);
                // One rarity palette is used over the background template and the other on plain
                // cards.
                bool templated = CardArtwork.Background != null;
                string color = templated
                    ? c.Rarity == Rarity.Common ? "19612A" : c.Rarity == Rarity.Rare ? "124B89" : "64248F"
                    : c.Rarity == Rarity.Common ? "85C98A" : c.Rarity == Rarity.Rare ? "7AB4F4" : "C8A1EE";
                labels[i].text =
                    $"<color=#{color}><size=18>{c.Rarity.ToString().ToUpperInvariant()}</size></color>\n" +
                    $"<b><size=24>{c.Name}</size></b>\n<size=16>{c.Description}</size>\n\n<size=16>SELECT</size>";
            }
            Unlock();
        }

        /// <summary>
        /// Does nothing before the first Show has built the canvas. Hiding the buttons prevents a
        /// second pick until Show turns them back on.
        /// </summary>
        public void Waiting()
        {
            if (root == null) return;
            heading.text = "UPGRADE LOCKED IN";
            status.text = "Waiting for everyone to choose...";
            foreach (var b in buttons) b.gameObject.SetActive(false);
        }

        public void Hide()
        {
            if (!Visible) return;
            root.SetActive(false);
            Cursor.lockState = oldLock;
            Cursor.visible = oldVisible;
        }

        /// <summary>
        /// Re-applies the unlocked, visible cursor on each call while open, so any lock set between
        /// calls is undone.
        /// </summary>
        public void Tick() { if (Visible) Unlock(); }

        /// <summary>
        /// A null or empty string hides the readout, and no canvas is created. Any other text
        /// creates the canvas on first use and shows it.
        /// </summary>
        public void SetReadout(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                if (readoutRoot != null) readoutRoot.SetActive(false);
                return;
            }
            if (readoutRoot == null)
            {
                readoutRoot = new GameObject("RoguelikeUpgradeReadout",
                    typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
                UnityEngine.Object.DontDestroyOnLoad(readoutRoot);
                var canvas = readoutRoot.GetComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                // One below the card canvas at 32000, so the card screen draws over the readout.
                canvas.sortingOrder = 31999;
                var scaler = readoutRoot.GetComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920, 1080);
                scaler.matchWidthOrHeight = 0.5f;
                TMP_Text sample = null;
                var hud = UnityEngine.Object.FindAnyObjectByType<GameUI>();
                if (hud != null) sample = hud.GetComponentInChildren<TMP_Text>(true);
                // heading is still null if Build has never run, so the text may get no sample and
                // falls back to white.
                if (sample == null && heading != null) sample = heading;
                readout = Text("UpgradeStats", readoutRoot.transform, sample);
                readout.fontSize = 20;
                readout.alignment = TextAlignmentOptions.BottomLeft;
                var rt = readout.rectTransform;
                // Anchored at the bottom-left corner, 24 reference pixels in from both edges.
                rt.anchorMin = rt.anchorMax = rt.pivot = Vector2.zero;
                rt.anchoredPosition = new Vector2(24, 24);
                rt.sizeDelta = new Vector2(650, 110);
            }
            readoutRoot.SetActive(true);
            readout.text = text;
        }

        void Unlock()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        void Build()
        {
            TMP_Text sample = null;
            // The HUD's text is the preferred font source. Otherwise the first text in a loaded
            // scene that has a font is used. The scene check skips assets and prefabs, which
            // FindObjectsOfTypeAll also returns.
            var hud = UnityEngine.Object.FindAnyObjectByType<GameUI>();
            if (hud != null) sample = hud.GetComponentInChildren<TMP_Text>(true);
            if (sample == null)
                foreach (var ui in Resources.FindObjectsOfTypeAll<TMP_Text>())
                    if (ui.gameObject.scene.IsValid() && ui.font != null) { sample = ui; break; }

            // The first scene button with a sprite lends its sprite, tint colours and transition
            // to the cards. If none is found, a flat colour is used.
            Button style = null;
            foreach (var b in Resources.FindObjectsOfTypeAll<Button>())
                if (b.gameObject.scene.IsValid() && b.image != null && b.image.sprite != null) { style = b; break; }

            root = new GameObject("RoguelikeUpgradeCanvas",
                typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Kept across scene loads; only Destroy removes it.
            UnityEngine.Object.DontDestroyOnLoad(root);
            var canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 32000;
            var scaler = root.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // At 0.5 the scale blends the width and height ratios against 1920x1080.
            scaler.matchWidthOrHeight = 0.5f;

            var dim = Node("Backdrop", root.transform).AddComponent<Image>();
            dim.color = new Color(0, 0, 0, .88f);
            Stretch(dim.GetComponent<RectTransform>());

            heading = Text("Heading", root.transform, sample);
            Place(heading.rectTransform, 0, 380, 1700, 80);
            heading.fontSize = 44;

            status = Text("Status", root.transform, sample);
            Place(status.rectTransform, 0, -380, 1700, 60);
            status.fontSize = 24;

            buttons = new Button[3]; labels = new TMP_Text[3]; icons = new Image[3];
            for (int i = 0; i < 3; i++)
            {
                var cardRoot = Node("UpgradeCard" + i, root.transform);
                // x is -570, 0 and 570 for i = 0, 1, 2; at 540 wide, adjacent cards leave a
                // 30-unit gap.
                Place(cardRoot.GetComponent<RectTransform>(), (i - 1) * 570, 0, 540, 648);
                var img = cardRoot.AddComponent<Image>();
                img.color = style != null ? style.image.color : new Color(.13f, .16f, .15f, 1);
                if (CardArtwork.Background != null)
                {
                    img.sprite = CardArtwork.Background;
                    img.type = Image.Type.Simple;
                    img.preserveAspect = false;
                    // Set to white so the template sprite shows in its own colours instead of
                    // tinted by the style colour set above.
                    img.color = Color.white;
                }
                else if (style != null)
                {
                    img.sprite = style.image.sprite;
                    img.type = style.image.type;
                }
                var btn = cardRoot.AddComponent<Button>();
                btn.targetGraphic = img;
                if (CardArtwork.Background != null)
                {
                    var colors = btn.colors;
                    colors.normalColor = Color.white;
                    colors.highlightedColor = new Color(1, 1, .9f, 1);
                    colors.pressedColor = new Color(.85f, .8f, .65f, 1);
                    colors.selectedColor = Color.white;
                    colors.disabledColor = new Color(.65f, .65f, .65f, 1);
                    btn.colors = colors;
                }
                else if (style != null)
                {
                    btn.colors = style.colors;
                    btn.transition = Selectable.Transition.ColorTint;
                }

                // Copied because a for loop shares one i across iterations; without the copy,
                // every listener would see 3 after the loop.
                int index = i;
                btn.onClick.AddListener(() =>
                {
                    // All buttons are disabled before the callback so a second click cannot pick
                    // again; Show re-enables them. choose is read at click time, so the callback
                    // from the latest Show is the one called.
                    foreach (var b in buttons) b.interactable = false;
                    choose?.Invoke(index);
                });
                buttons[i] = btn;

                var iconObject = Node("Icon", cardRoot.transform);
                var iconImage = iconObject.AddComponent<Image>();
                Place(iconObject.GetComponent<RectTransform>(), 0, 135, 125, 125);
                iconImage.preserveAspect = true;
                iconImage.color = Color.white;
                // Not a raycast target, so clicks pass through to the card's button.
                iconImage.raycastTarget = false;
                iconObject.SetActive(false);
                icons[i] = iconImage;

                var text = Text("Text", cardRoot.transform, sample);
                if (CardArtwork.Background != null)
                {
                    Place(text.rectTransform, 0, 0, 310, 380);
                    text.color = new Color(.17f, .08f, .025f, 1);
                    // Resets the label to its font's default material instead of the material
                    // copied from the sample.
                    text.fontSharedMaterial = text.font.material;
                }
                else Stretch(text.rectTransform);
                text.margin = new Vector4(8, 8, 8, 8);
                text.fontSize = 24; text.enableAutoSizing = true; text.fontSizeMin = 16; text.fontSizeMax = 24;
                text.raycastTarget = false;
                labels[i] = text;
            }
            // Built hidden; Show activates it.
            root.SetActive(false);
        }

        static GameObject Node(string name, Transform parent)
        {
            var g = new GameObject(name, typeof(RectTransform));
            // false keeps the new node's local position, rotation and scale instead of preserving
            // its world values.
            g.transform.SetParent(parent, false);
            return g;
        }

        static TMP_Text Text(string name, Transform parent, TMP_Text sample)
        {
            var t = Node(name, parent).AddComponent<TextMeshProUGUI>();
            if (sample != null)
            {
                // A sample supplies font, material and colour; without one the game's default TMP
                // font applies with white text.
                t.font = sample.font; t.fontSharedMaterial = sample.fontSharedMaterial; t.color = sample.color;
            }
            else t.color = Color.white;
            t.alignment = TextAlignmentOptions.Center;
            t.richText = true; t.raycastTarget = false;
            return t;
        }

        static void Place(RectTransform r, float x, float y, float w, float h)
        {
            // Centre anchor and pivot, so x and y offset from the parent's centre.
            r.anchorMin = r.anchorMax = r.pivot = new Vector2(.5f, .5f);
            r.anchoredPosition = new Vector2(x, y);
            r.sizeDelta = new Vector2(w, h);
        }

        static void Stretch(RectTransform r)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            // Fills the parent exactly.
            r.offsetMin = r.offsetMax = Vector2.zero;
        }

        public void Destroy()
        {
            // Hide runs first so the cursor is restored. Nulling the fields makes a later Show or
            // SetReadout rebuild from scratch.
            Hide();
            if (root != null) UnityEngine.Object.Destroy(root);
            if (readoutRoot != null) UnityEngine.Object.Destroy(readoutRoot);
            root = null;
            readoutRoot = null;
        }
    }

    /// <summary>
    /// Pointer hover and UI selection, such as keyboard or gamepad navigation, both fire the same
    /// Enter and Exit actions.
    /// </summary>
    public sealed class CardHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public Action Enter, Exit;
        public void OnPointerEnter(PointerEventData e) { Enter?.Invoke(); }
        public void OnPointerExit(PointerEventData e) { Exit?.Invoke(); }
        public void OnSelect(BaseEventData e) { Enter?.Invoke(); }
        public void OnDeselect(BaseEventData e) { Exit?.Invoke(); }
    }
}
