/*
 * Switches the hardware mouse cursor between two generated solid-colour textures, one for an
 * available interaction and one for out of range, and uses the system cursor for any other state.
 * Both textures are created in the constructor; Dispose restores the system cursor and destroys
 * them.
 */
using System;
using MMO.ClientCore;
using UnityEngine;

namespace MMO.Client
{
    public sealed class DevelopmentInteractionCursor
    {
        private readonly Texture2D _available;
        private readonly Texture2D _outOfRange;
        /// <summary>
        /// Starts at the enum's default value, so a first SetState with that value changes nothing.
        /// </summary>
        private DevelopmentInteractionCursorState _state;

        public DevelopmentInteractionCursor()
        {
            _available = CreateCursor(new Color(1f, 0.82f, 0.08f, 1f));
            _outOfRange = CreateCursor(new Color(0.48f, 0.5f, 0.54f, 1f));
        }

        public void SetState(DevelopmentInteractionCursorState state)
        {
            // Calling again with the same state skips the cursor call, so it can be called every
            // frame.
            if (_state == state)
            {
                return;
            }

            _state = state;
            Texture2D texture = state switch
            {
                DevelopmentInteractionCursorState.Available => _available,
                DevelopmentInteractionCursorState.OutOfRange => _outOfRange,
                _ => null,
            };
            // A null texture, used for any state other than the two handled above, brings back the
            // system cursor. The hotspot is fixed at pixel (16, 16).
            Cursor.SetCursor(texture, new Vector2(16f, 16f), CursorMode.Auto);
        }

        public void Dispose()
        {
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
            if (_available != null)
            {
                UnityEngine.Object.Destroy(_available);
            }
            if (_outOfRange != null)
            {
                UnityEngine.Object.Destroy(_outOfRange);
            }
        }

        /// <summary>
        /// Builds a square RGBA32 texture at InteractionCursorRgba32.Size and lets
        /// InteractionCursorRgba32.Fill write the pixels in the given colour.
        /// </summary>
        private static Texture2D CreateCursor(Color color)
        {
            const int side = InteractionCursorRgba32.Size;
            var texture = new Texture2D(side, side, TextureFormat.RGBA32, false)
            {
                name = "Development NPC Interaction Cursor",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.DontSave,
            };
            var pixels = new byte[InteractionCursorRgba32.ByteCount];
            Color32 color32 = color;
            InteractionCursorRgba32.Fill(pixels, color32.r, color32.g, color32.b, color32.a);
            texture.SetPixelData(pixels, 0);
            // Kept readable because Cursor.SetCursor reads pixel data from the texture.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            return texture;
        }
    }
}
