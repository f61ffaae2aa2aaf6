/*
 * Maps a point in a view onto the remote screen drawn centred and scaled to fit inside it,
 * returning false for bad sizes or points on the margins.
 */
namespace TalneNex.Mac.Core;

public static class Viewport
{
    public static bool Map(double x, double y, double viewWidth, double viewHeight,
        int remoteWidth, int remoteHeight, out (int X, int Y) point)
    {
        point = default;
        if (viewWidth <= 0 || viewHeight <= 0 || remoteWidth <= 0 || remoteHeight <= 0 ||
            !double.IsFinite(x) || !double.IsFinite(y)) return false;
        // One scale fits both axes: an 800x600 view of a 1600x900 screen gives scale 0.5 and a top
        // margin of 75.
        double scale = Math.Min(viewWidth / remoteWidth, viewHeight / remoteHeight);
        double left = (viewWidth - remoteWidth * scale) / 2, top = (viewHeight - remoteHeight * scale) / 2;
        if (x < left || x >= left + remoteWidth * scale || y < top || y >= top + remoteHeight * scale)
            return false;
        // The clamp keeps floating-point rounding near the far edge inside the remote bounds.
        point = (Math.Clamp((int)((x - left) / scale), 0, remoteWidth - 1),
            Math.Clamp((int)((y - top) / scale), 0, remoteHeight - 1));
        return true;
    }
}
