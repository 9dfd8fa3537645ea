/*
 * Maps a pointer position over a remote image centred in the viewport to fractions of that image's
 * drawn width and height.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace LorlaTec.Technician;

public static class RemoteViewport
{
    public static bool TryNormalize(Point pointer, Size viewport, Size image, bool fit, out Point normalized)
    {
        normalized = default;
        if (viewport.Width <= 0 || viewport.Height <= 0 || image.Width <= 0 || image.Height <= 0)
        {
            return false;
        }

        // Fit uses the smaller ratio so the whole image shows: a viewport of 800x600 and an image
        // of 1600x900 give 0.5, drawn at 800x450 with a top offset of 75.
        var scale = fit ? Math.Min(viewport.Width / image.Width, viewport.Height / image.Height) : 1;
        var width = image.Width * scale;
        var height = image.Height * scale;
        var left = (viewport.Width - width) / 2;
        var top = (viewport.Height - height) / 2;

        // Points in the empty margins are rejected.
        if (pointer.X < left || pointer.Y < top || pointer.X > left + width || pointer.Y > top + height)
        {
            return false;
        }

        normalized = new((pointer.X - left) / width, (pointer.Y - top) / height);
        return true;
    }
}
