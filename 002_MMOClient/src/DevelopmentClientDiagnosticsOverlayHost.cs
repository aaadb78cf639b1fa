/*
 * Unity component whose OnGUI forwards to the overlay's Draw. Its enabled flag decides whether
 * Unity calls OnGUI at all.
 */
using System;
using UnityEngine;

namespace MMO.Client
{
    /// <summary>
    /// Separate IMGUI host that draws the diagnostics overlay while enabled.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class DevelopmentClientDiagnosticsOverlayHost : MonoBehaviour
    {
        private DevelopmentClientDiagnosticsOverlay _overlay;

        public void Initialize(DevelopmentClientDiagnosticsOverlay overlay)
        {
            _overlay = overlay ?? throw new ArgumentNullException(nameof(overlay));
            // The host starts enabled only if the overlay is already visible.
            enabled = overlay.IsVisible;
        }

        /// <summary>
        /// Toggles only this component; the overlay's View is left unchanged.
        /// </summary>
        public void SetVisible(bool visible)
        {
            enabled = visible;
        }

        private void OnGUI()
        {
            // If Initialize has not run yet, nothing is drawn.
            _overlay?.Draw();
        }
    }
}
