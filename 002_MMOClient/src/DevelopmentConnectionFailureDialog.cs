/*
 * Builds on demand a full-screen UI Toolkit layer holding two dialogs that are never shown
 * together: a connection-failure dialog with quit and retry buttons, and a login-queue dialog
 * showing position, estimated wait and a progress bar. Each public show method first calls
 * EnsureVisualTree, so either dialog can be shown even before OnEnable has run. Showing one dialog
 * hides the other. Button clicks only raise RetryRequested or QuitRequested, and the component
 * takes no action of its own. Panel settings and a theme are created only when the UIDocument has
 * no panel settings, and OnDestroy destroys just those created objects.
 */
using System;
using MMO.Shared.Protocol;
using UnityEngine;
using UnityEngine.UIElements;

namespace MMO.Client
{
    /// <summary>
    /// Small disposable runtime dialog used during staging/development tests.
    /// The production game can replace this with its authored menu UI.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DevelopmentConnectionFailureDialog : MonoBehaviour
    {
        /// <summary>
        /// Names given to the overlays, buttons and queue labels; the title, message and inner
        /// panels stay unnamed.
        /// </summary>
        private const string OverlayName = "connection-failure-dialog";
        private const string RetryButtonName = "connection-retry-button";
        private const string QuitButtonName = "connection-quit-button";
        private const string QueueOverlayName = "login-queue-dialog";
        private const string QueuePositionName = "login-queue-position";
        private const string QueueWaitName = "login-queue-wait";

        private UIDocument _document;
        /// <summary>
        /// Set only when EnsureVisualTree had to create panel settings, which lets OnDestroy tell
        /// created objects from assigned ones.
        /// </summary>
        private PanelSettings _ownedPanelSettings;
        /// <summary>
        /// Set only when the DevelopmentRuntimeTheme resource could not be loaded.
        /// </summary>
        private ThemeStyleSheet _ownedFallbackTheme;
        /// <summary>
        /// Null until EnsureVisualTree runs, and it serves as that method's built-once check.
        /// </summary>
        private VisualElement _overlay;
        private Label _title;
        private Label _message;
        private VisualElement _queueOverlay;
        private Label _queuePosition;
        private Label _queueWait;
        /// <summary>
        /// Fill bar inside the progress track; ShowQueue sets its width as a percentage.
        /// </summary>
        private VisualElement _queueProgress;

        /// <summary>
        /// Raised from the button click callbacks; a click with no subscriber does nothing.
        /// </summary>
        public event Action RetryRequested;
        public event Action QuitRequested;

        /// <summary>
        /// Reads the inline display style that Show and Hide set, not a resolved style, and is
        /// false before the tree exists.
        /// </summary>
        public bool IsVisible => _overlay != null && _overlay.style.display.value == DisplayStyle.Flex;
        public bool IsQueueVisible => _queueOverlay != null && _queueOverlay.style.display.value == DisplayStyle.Flex;

        /// <summary>
        /// Re-enabling hides the failure dialog but leaves the queue dialog's display as it was.
        /// </summary>
        private void OnEnable()
        {
            EnsureVisualTree();
            Hide();
        }

        private void OnDestroy()
        {
            // Only objects created by this component are destroyed here.
            if (_ownedPanelSettings != null)
                Destroy(_ownedPanelSettings);
            if (_ownedFallbackTheme != null)
                Destroy(_ownedFallbackTheme);
        }

        /// <summary>
        /// Hiding the queue first keeps the two dialogs exclusive; BringToFront moves the overlay
        /// to the end of the root's children so it draws above the queue overlay.
        /// </summary>
        public void Show(string title, string message)
        {
            EnsureVisualTree();
            HideQueue();
            _title.text = title;
            _message.text = message;
            _overlay.style.display = DisplayStyle.Flex;
            _overlay.BringToFront();
        }

        /// <summary>
        /// Before the tree is built there is nothing to hide, so the call does nothing.
        /// </summary>
        public void Hide()
        {
            if (_overlay != null)
                _overlay.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Example: position 3, depth 10 gives "Position 3 von 10" and progress 1 - 2/10 = 0.8, a
        /// fill of 80%; position 1 gives a full bar.
        /// </summary>
        public void ShowQueue(in AdmissionStatus admission)
        {
            EnsureVisualTree();
            Hide();
            _queuePosition.text = $"Position {admission.QueuePosition} " +
                                  $"von {admission.QueueDepth}";
            // Below 1000 ms a fixed text is used; 2500 ms gives 2.5 seconds, formatted with one
            // decimal under the current culture.
            _queueWait.text = admission.EstimatedWaitMilliseconds < 1000U
                ? "Voraussichtliche Wartezeit: unter 1 Sekunde"
                : $"Voraussichtliche Wartezeit: " +
                  $"{admission.EstimatedWaitMilliseconds / 1000f:F1} Sekunden";
            // A depth of 0 gives 0 instead of dividing by zero; subtracting 1f works in float, so
            // position 0 yields a value above 1 that Clamp01 caps at 100% rather than wrapping the
            // unsigned value.
            float progress = admission.QueueDepth == 0U
                ? 0f
                : 1f - (admission.QueuePosition - 1f) /
                       admission.QueueDepth;
            _queueProgress.style.width = Length.Percent(
                Mathf.Clamp01(progress) * 100f);
            _queueOverlay.style.display = DisplayStyle.Flex;
            _queueOverlay.BringToFront();
        }

        public void HideQueue()
        {
            if (_queueOverlay != null)
                _queueOverlay.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Runs once; later calls return at once because _overlay is set. A UIDocument is added
        /// when the GameObject has none.
        /// </summary>
        private void EnsureVisualTree()
        {
            if (_overlay != null)
                return;

            _document = GetComponent<UIDocument>();
            if (_document == null)
                _document = gameObject.AddComponent<UIDocument>();
            if (_document.panelSettings == null)
            {
                _ownedPanelSettings = ScriptableObject.CreateInstance<PanelSettings>();
                _ownedPanelSettings.name = "Development Connection Dialog Panel Settings";
                // Scales with screen size against 1920x1080, and match 0.5 below weighs width and
                // height equally.
                _ownedPanelSettings.scaleMode = PanelScaleMode.ScaleWithScreenSize;
                _ownedPanelSettings.referenceResolution = new Vector2Int(1920, 1080);
                // Resources.Load gives null when no such asset exists, and the branch below then
                // assigns an empty created theme instead.
                ThemeStyleSheet theme = Resources.Load<ThemeStyleSheet>("DevelopmentRuntimeTheme");
                if (theme == null)
                {
                    // Use an explicit fallback theme when the Resources asset
                    // is not available.
                    _ownedFallbackTheme = ScriptableObject.CreateInstance<ThemeStyleSheet>();
                    _ownedFallbackTheme.name = "Development Runtime Fallback Theme";
                    theme = _ownedFallbackTheme;
                }
                _ownedPanelSettings.themeStyleSheet = theme;
                _ownedPanelSettings.screenMatchMode = PanelScreenMatchMode.MatchWidthOrHeight;
                _ownedPanelSettings.match = 0.5f;
                _document.panelSettings = _ownedPanelSettings;
            }
            // Sorts this document above documents on the same panel that have a lower
            // sortingOrder.
            _document.sortingOrder = 10000f;

            var root = _document.rootVisualElement;
            // PickingMode.Position makes the overlay take pointer events, so while shown it blocks
            // clicks on elements below it in the panel.
            _overlay = new VisualElement { name = OverlayName, pickingMode = PickingMode.Position };
            _overlay.style.position = Position.Absolute;
            _overlay.style.left = 0;
            _overlay.style.right = 0;
            _overlay.style.top = 0;
            _overlay.style.bottom = 0;
            _overlay.style.alignItems = Align.Center;
            _overlay.style.justifyContent = Justify.Center;
            _overlay.style.backgroundColor = new Color(0.015f, 0.020f, 0.030f, 0.84f);

            var panel = new VisualElement();
            panel.style.width = 560;
            // The fixed width is capped at 92% of the parent so the panel fits on narrow screens.
            panel.style.maxWidth = Length.Percent(92);
            panel.style.paddingLeft = 32;
            panel.style.paddingRight = 32;
            panel.style.paddingTop = 28;
            panel.style.paddingBottom = 28;
            panel.style.backgroundColor = new Color(0.055f, 0.070f, 0.095f, 0.98f);
            panel.style.borderTopWidth = 1;
            panel.style.borderRightWidth = 1;
            panel.style.borderBottomWidth = 1;
            panel.style.borderLeftWidth = 1;
            Color border = new Color(0.16f, 0.50f, 0.72f, 0.85f);
            panel.style.borderTopColor = border;
            panel.style.borderRightColor = border;
            panel.style.borderBottomColor = border;
            panel.style.borderLeftColor = border;
            panel.style.borderTopLeftRadius = 8;
            panel.style.borderTopRightRadius = 8;
            panel.style.borderBottomLeftRadius = 8;
            panel.style.borderBottomRightRadius = 8;

            _title = new Label();
            _title.style.fontSize = 30;
            _title.style.unityFontStyleAndWeight = FontStyle.Bold;
            _title.style.color = new Color(0.90f, 0.96f, 1f, 1f);
            _title.style.marginBottom = 14;

            _message = new Label();
            _message.style.fontSize = 18;
            // Normal white space lets long messages wrap inside the panel.
            _message.style.whiteSpace = WhiteSpace.Normal;
            _message.style.color = new Color(0.78f, 0.83f, 0.89f, 1f);
            _message.style.marginBottom = 26;

            var buttons = new VisualElement();
            buttons.style.flexDirection = FlexDirection.Row;
            buttons.style.justifyContent = Justify.FlexEnd;

            // The lambda reads the event when clicked, so subscribers added after the tree is
            // built still receive it.
            var quitButton = new Button(() => QuitRequested?.Invoke()) { name = QuitButtonName, text = "Spiel beenden" };
            StyleButton(quitButton, new Color(0.18f, 0.20f, 0.24f, 1f));

            var retryButton = new Button(() => RetryRequested?.Invoke()) { name = RetryButtonName, text = "Erneut versuchen" };
            StyleButton(retryButton, new Color(0.08f, 0.42f, 0.68f, 1f));
            retryButton.style.marginLeft = 12;

            // In the right-aligned row, quit comes first and retry ends up rightmost, 12 units
            // apart.
            buttons.Add(quitButton);
            buttons.Add(retryButton);
            panel.Add(_title);
            panel.Add(_message);
            panel.Add(buttons);
            _overlay.Add(panel);
            // The failure overlay is added before the queue overlay; BringToFront in each show
            // method then decides which one draws on top.
            root.Add(_overlay);

            _queueOverlay = new VisualElement { name = QueueOverlayName, pickingMode = PickingMode.Position };
            _queueOverlay.style.position = Position.Absolute;
            _queueOverlay.style.left = 0;
            _queueOverlay.style.right = 0;
            _queueOverlay.style.top = 0;
            _queueOverlay.style.bottom = 0;
            _queueOverlay.style.alignItems = Align.Center;
            _queueOverlay.style.justifyContent = Justify.Center;
            _queueOverlay.style.backgroundColor = new Color(0.015f, 0.020f, 0.030f, 0.78f);

            var queuePanel = new VisualElement();
            queuePanel.style.width = 520;
            queuePanel.style.maxWidth = Length.Percent(92);
            queuePanel.style.paddingLeft = 32;
            queuePanel.style.paddingRight = 32;
            queuePanel.style.paddingTop = 28;
            queuePanel.style.paddingBottom = 30;
            queuePanel.style.backgroundColor = new Color(0.055f, 0.070f, 0.095f, 0.98f);
            queuePanel.style.borderTopWidth = 1;
            queuePanel.style.borderRightWidth = 1;
            queuePanel.style.borderBottomWidth = 1;
            queuePanel.style.borderLeftWidth = 1;
            queuePanel.style.borderTopColor = border;
            queuePanel.style.borderRightColor = border;
            queuePanel.style.borderBottomColor = border;
            queuePanel.style.borderLeftColor = border;
            queuePanel.style.borderTopLeftRadius = 8;
            queuePanel.style.borderTopRightRadius = 8;
            queuePanel.style.borderBottomLeftRadius = 8;
            queuePanel.style.borderBottomRightRadius = 8;

            var queueTitle = new Label("Verbindung zum Spielserver");
            queueTitle.style.fontSize = 28;
            queueTitle.style.unityFontStyleAndWeight = FontStyle.Bold;
            queueTitle.style.color = new Color(0.90f, 0.96f, 1f, 1f);
            queueTitle.style.marginBottom = 12;

            var queueMessage = new Label("Viele Spieler melden sich gleichzeitig an. Dein Platz ist reserviert.");
            queueMessage.style.fontSize = 17;
            queueMessage.style.whiteSpace = WhiteSpace.Normal;
            queueMessage.style.color = new Color(0.78f, 0.83f, 0.89f, 1f);
            queueMessage.style.marginBottom = 20;

            _queuePosition = new Label { name = QueuePositionName };
            _queuePosition.style.fontSize = 22;
            _queuePosition.style.unityFontStyleAndWeight = FontStyle.Bold;
            _queuePosition.style.color = new Color(0.35f, 0.75f, 1f, 1f);
            _queuePosition.style.marginBottom = 10;

            var progressTrack = new VisualElement();
            progressTrack.style.height = 8;
            progressTrack.style.marginBottom = 12;
            progressTrack.style.backgroundColor = new Color(0.12f, 0.15f, 0.19f, 1f);
            progressTrack.style.borderTopLeftRadius = 4;
            progressTrack.style.borderTopRightRadius = 4;
            progressTrack.style.borderBottomLeftRadius = 4;
            progressTrack.style.borderBottomRightRadius = 4;
            // The fill takes the full 8-unit height of the track, and its width stays unset until
            // ShowQueue runs.
            _queueProgress = new VisualElement();
            _queueProgress.style.height = Length.Percent(100);
            _queueProgress.style.backgroundColor = new Color(0.08f, 0.55f, 0.90f, 1f);
            _queueProgress.style.borderTopLeftRadius = 4;
            _queueProgress.style.borderTopRightRadius = 4;
            _queueProgress.style.borderBottomLeftRadius = 4;
            _queueProgress.style.borderBottomRightRadius = 4;
            progressTrack.Add(_queueProgress);

            _queueWait = new Label { name = QueueWaitName };
            _queueWait.style.fontSize = 16;
            _queueWait.style.color = new Color(0.70f, 0.76f, 0.82f, 1f);

            queuePanel.Add(queueTitle);
            queuePanel.Add(queueMessage);
            queuePanel.Add(_queuePosition);
            queuePanel.Add(progressTrack);
            queuePanel.Add(_queueWait);
            _queueOverlay.Add(queuePanel);
            root.Add(_queueOverlay);
            // Only the queue overlay is hidden here; the failure overlay keeps its default display
            // until OnEnable or ShowQueue hides it, or Show keeps it shown.
            HideQueue();
        }

        /// <summary>
        /// Both buttons share this size, font and rounded borderless look and differ only in
        /// background color.
        /// </summary>
        private static void StyleButton(Button button, Color backgroundColor)
        {
            button.style.width = 180;
            button.style.height = 46;
            button.style.fontSize = 17;
            button.style.unityFontStyleAndWeight = FontStyle.Bold;
            button.style.color = Color.white;
            button.style.backgroundColor = backgroundColor;
            button.style.borderTopWidth = 0;
            button.style.borderRightWidth = 0;
            button.style.borderBottomWidth = 0;
            button.style.borderLeftWidth = 0;
            button.style.borderTopLeftRadius = 5;
            button.style.borderTopRightRadius = 5;
            button.style.borderBottomLeftRadius = 5;
            button.style.borderBottomRightRadius = 5;
        }
    }
}
