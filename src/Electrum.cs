/*
 * Draws the store's product art: the pack sigils (age, element, cosmic), the gem pouch and the
 * starter portraits, each a Shop/ texture named by its id. A texture is loaded once, a missing
 * one included, and a missing one draws nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Valrerex
{
    internal static class Electrum
    {
        internal static class Currency
        {
            static readonly Dictionary<string, Texture2D> art = new Dictionary<string, Texture2D>();

            internal static void Art(Rect r, string id)
            {
                if (!art.TryGetValue(id ?? "", out var image)) art[id ?? ""] = image = Resources.Load<Texture2D>("Shop/" + id);
                if (image) MacInterface.DrawTexture(r, image, ScaleMode.ScaleToFit, true);
            }
        }
    }
}
