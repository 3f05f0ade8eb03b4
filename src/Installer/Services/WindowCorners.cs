using System.Windows;
using System.Windows.Interop;

namespace PriteVik.Installer.Services;

public static class WindowCorners
{
    private const int DwmwaWindowCornerPreference = 33;
    private const int DwmWindowCornerRound = 2;

    public const int DefaultRadius = 12;

    [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        IntPtr hwnd,
        int attribute,
        ref int value,
        int valueSize);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern IntPtr CreateRoundRectRgn(
        int left,
        int top,
        int right,
        int bottom,
        int ellipseWidth,
        int ellipseHeight);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int SetWindowRgn(IntPtr hwnd, IntPtr region, bool redraw);

    [System.Runtime.InteropServices.DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr obj);

    private static readonly Dictionary<Window, int> RadiusByWindow = new();

    public static void Round(Window window, int radius = DefaultRadius)
    {
        try
        {
            RadiusByWindow[window] = radius;
            window.SizeChanged -= OnSizeChanged;
            window.SizeChanged += OnSizeChanged;
            window.StateChanged -= OnStateChanged;
            window.StateChanged += OnStateChanged;
            window.IsVisibleChanged -= OnVisibilityChanged;
            window.IsVisibleChanged += OnVisibilityChanged;
            window.Closed += OnClosed;
            Apply(window, radius);
        }
        catch
        {
            // Intentionally ignored.
        }
    }

    public static void Refresh(Window window)
    {
        try
        {
            if (RadiusByWindow.TryGetValue(window, out var radius))
                Apply(window, radius);
        }
        catch
        {
            // Intentionally ignored.
        }
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is Window window && RadiusByWindow.TryGetValue(window, out var radius))
            Apply(window, radius);
    }

    private static void OnStateChanged(object? sender, EventArgs e)
    {
        if (sender is Window window
            && window.WindowState != WindowState.Minimized
            && window.IsVisible
            && RadiusByWindow.TryGetValue(window, out var radius))
        {
            Apply(window, radius);
        }
    }

    private static void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is Window window
            && window.IsVisible
            && window.WindowState != WindowState.Minimized
            && RadiusByWindow.TryGetValue(window, out var radius))
        {
            Apply(window, radius);
        }
    }

    private static void OnClosed(object? sender, EventArgs e)
    {
        if (sender is Window window)
        {
            window.SizeChanged -= OnSizeChanged;
            window.StateChanged -= OnStateChanged;
            window.IsVisibleChanged -= OnVisibilityChanged;
            window.Closed -= OnClosed;
            RadiusByWindow.Remove(window);
        }
    }

    private static void Apply(Window window, int radius)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero)
            return;

        ApplyCompositorRounding(hwnd);
        ApplyRegionRounding(window, hwnd, radius);
    }

    private static void ApplyCompositorRounding(IntPtr hwnd)
    {
        try
        {
            var preference = DwmWindowCornerRound;
            _ = DwmSetWindowAttribute(
                hwnd,
                DwmwaWindowCornerPreference,
                ref preference,
                sizeof(int));
        }
        catch
        {
            // Older Windows versions do not support this attribute.
        }
    }

    private static void ApplyRegionRounding(Window window, IntPtr hwnd, int radius)
    {
        try
        {
            var dpiScale = 1d;
            if (PresentationSource.FromVisual(window) is HwndSource hwndSource
                && hwndSource.CompositionTarget is not null)
            {
                dpiScale = hwndSource.CompositionTarget.TransformToDevice.M11;
            }

            var width = (int)Math.Round(window.ActualWidth * dpiScale);
            var height = (int)Math.Round(window.ActualHeight * dpiScale);
            if (width <= 0 || height <= 0)
                return;

            var ellipse = Math.Max(1, (int)Math.Round(radius * dpiScale));
            var region = CreateRoundRectRgn(0, 0, width + 1, height + 1, ellipse * 2, ellipse * 2);
            if (region == IntPtr.Zero)
                return;

            if (SetWindowRgn(hwnd, region, redraw: true) == 0)
                _ = DeleteObject(region);
        }
        catch
        {
            // Intentionally ignored.
        }
    }
}
