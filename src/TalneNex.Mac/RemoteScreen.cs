using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using TalneNex.Mac.Core;
using TalneNex.Shared;

namespace TalneNex.Mac;

/// <summary>
/// Draws the remote screen scaled to fit and centred, as Viewport.Map assumes. Only while AllowInput
/// is true, pointer moves, presses and releases over the image and key presses and releases become
/// Command events, with X and Y in remote pixels.
/// </summary>
internal sealed class RemoteScreen : Control
{
    private Bitmap? _bitmap;
    private int _width, _height;
    public bool AllowInput { get; set; }
    public event Action<InputCommand>? Command;

    public RemoteScreen() { Focusable = true; ClipToBounds = true; }

    /// <summary>Decodes the JPEG (an invalid image throws and keeps the previous one); null clears the screen.</summary>
    public void SetFrame(PeerFrame? frame)
    {
        Bitmap? next = null;
        if (frame is not null) { using var stream = new MemoryStream(frame.Jpeg); next = new Bitmap(stream); }
        var old = _bitmap; _bitmap = next; _width = frame?.Width ?? 0; _height = frame?.Height ?? 0;
        old?.Dispose(); InvalidateVisual();
    }

    public override void Render(DrawingContext context)
    {
        context.FillRectangle(Brushes.Black, new Rect(Bounds.Size));
        if (_bitmap is null) return;
        double scale = Math.Min(Bounds.Width / _width, Bounds.Height / _height), w = _width * scale, h = _height * scale;
        context.DrawImage(_bitmap, new Rect((Bounds.Width - w) / 2, (Bounds.Height - h) / 2, w, h));
    }

    protected override void OnPointerMoved(PointerEventArgs e) { base.OnPointerMoved(e); Pointer(e, InputTypes.Move, null, false); }
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        base.OnPointerPressed(e); Focus();
        Pointer(e, InputTypes.Mouse, e.GetCurrentPoint(this).Properties.PointerUpdateKind switch { PointerUpdateKind.RightButtonPressed => "right", PointerUpdateKind.MiddleButtonPressed => "middle", _ => "left" }, true);
    }
    protected override void OnPointerReleased(PointerReleasedEventArgs e)
    {
        base.OnPointerReleased(e);
        Pointer(e, InputTypes.Mouse, e.InitialPressMouseButton switch { MouseButton.Right => "right", MouseButton.Middle => "middle", _ => "left" }, false);
    }
    protected override void OnKeyDown(KeyEventArgs e) { base.OnKeyDown(e); Key(e, true); }
    protected override void OnKeyUp(KeyEventArgs e) { base.OnKeyUp(e); Key(e, false); }

    private void Pointer(PointerEventArgs e, string type, string? button, bool down)
    {
        var p = e.GetPosition(this);
        if (AllowInput && Viewport.Map(p.X, p.Y, Bounds.Width, Bounds.Height, _width, _height, out var point))
            Command?.Invoke(new InputCommand(type, point.X, point.Y, button, 0, down));
    }

    private void Key(KeyEventArgs e, bool down)
    {
        if (!AllowInput) return;
        e.Handled = true; Command?.Invoke(new InputCommand(InputTypes.Key, KeyCode: (int)e.Key, IsDown: down));
    }
}
