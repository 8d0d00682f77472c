/*
 * Moves a macOS window's close, minimize and zoom buttons so they sit at a fixed left inset,
 * vertically centred in a title bar of the given height, by sending Objective-C messages through
 * the runtime library. Selectors are registered once in static fields. Align fetches the three
 * standard buttons and requires them to share one superview, recording each frame and the smallest
 * x. It then converts a target point from window coordinates into that superview and shifts every
 * button by the same horizontal offset. GetFrame chooses the struct-return entry point by process
 * architecture.
 */
using System.Runtime.InteropServices;

namespace Scanner.Desktop.Shell;

/// <summary>Keeps the native macOS traffic lights aligned with Avalonia's custom title bar.</summary>
internal static class MacWindowButtons
{
    private const string ObjC = "/usr/lib/libobjc.A.dylib";
    private static readonly nint StandardWindowButton = RegisterSelector("standardWindowButton:");
    private static readonly nint Frame = RegisterSelector("frame");
    private static readonly nint Superview = RegisterSelector("superview");
    private static readonly nint ConvertFromView = RegisterSelector("convertPoint:fromView:");
    private static readonly nint SetFrameOrigin = RegisterSelector("setFrameOrigin:");
    /// <summary>
    /// The leftmost button's x lands this many points from the window's left edge.
    /// </summary>
    private const double LeftInset = 11;

    [DllImport(ObjC, EntryPoint = "sel_registerName")]
    private static extern nint RegisterSelector([MarshalAs(UnmanagedType.LPUTF8Str)] string name);

    /// <summary>
    /// Several externs bind the same objc_msgSend entry with different signatures, each matching
    /// the argument and return types of the selector it is used with.
    /// </summary>
    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint GetWindowButton(nint window, nint selector, nint button);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern nint GetView(nint view, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern NativeRect ReadRect(nint target, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend_stret")]
    private static extern void ReadRectX64(out NativeRect rect, nint target, nint selector);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern NativePoint ConvertPoint(nint view, nint selector, NativePoint point, nint fromView);

    [DllImport(ObjC, EntryPoint = "objc_msgSend")]
    private static extern void SetOrigin(nint view, nint selector, NativePoint origin);

    /// <summary>Positions the close, minimize, and zoom buttons in a single native cluster.</summary>
    public static void Align(nint window, double titleBarHeight)
    {
        Span<nint> buttons = stackalloc nint[3];
        Span<NativeRect> frames = stackalloc NativeRect[3];
        nint superview = 0;
        double minX = double.PositiveInfinity;

        // The nint index is passed as the button kind; AppKit's 0, 1 and 2 select close, minimize
        // and zoom.
        for (nint button = 0; button < buttons.Length; button++)
        {
            var view = GetWindowButton(window, StandardWindowButton, button);
            // Returning here moves no button, since nothing is set until every lookup has
            // succeeded.
            if (view == 0) return;
            var parent = GetView(view, Superview);
            // All three buttons must share one superview, because a single coordinate conversion
            // is applied to all of them.
            if (parent == 0 || button > 0 && parent != superview) return;
            superview = parent;
            buttons[(int)button] = view;
            frames[(int)button] = GetFrame(view);
            minX = System.Math.Min(minX, frames[(int)button].Origin.X);
        }

        // AppKit window coordinates start at the bottom-left, so the title bar's centre is at
        // height minus half the bar; a 600-high window with a 28-point bar gives y 586.
        var target = new NativePoint(LeftInset, GetFrame(window).Height - titleBarHeight / 2);
        // A null fromView converts from the window's own coordinate space into the superview's.
        var local = ConvertPoint(superview, ConvertFromView, target, 0);
        // One shared offset keeps the spacing between buttons; with minX 20 and local.X 11, every
        // button moves 9 points left.
        var offset = local.X - minX;

        for (var i = 0; i < buttons.Length; i++)
        {
            var frame = frames[i];
            // Each button is centred on local.Y using its own height.
            var origin = new NativePoint(frame.Origin.X + offset, local.Y - frame.Height / 2);
            // Record-struct equality compares the coordinates, so only buttons whose origin
            // actually changes receive a native call.
            if (origin != frame.Origin)
                SetOrigin(buttons[i], SetFrameOrigin, origin);
        }
    }

    private static NativeRect GetFrame(nint target)
    {
        // The stret form is reserved for the x64 non-Windows ABI. Apple Silicon
        // uses the regular two-pointer-sized struct return directly.
        if (RuntimeInformation.ProcessArchitecture == Architecture.X64)
        {
            ReadRectX64(out var rect, target, Frame);
            return rect;
        }

        return ReadRect(target, Frame);
    }

    private readonly record struct NativePoint(double X, double Y);

    /// <summary>
    /// The field order, origin then width and height as four doubles, matches CGRect and must stay
    /// in that order for marshalling to work.
    /// </summary>
    private readonly record struct NativeRect(NativePoint Origin, double Width, double Height);
}
