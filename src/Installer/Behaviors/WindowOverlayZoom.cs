using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace PriteVik.Installer.Behaviors;

public static class WindowOverlayZoom
{
    private static readonly ConditionalWeakTable<FrameworkElement, HoverState> HoverStates = new();

    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(WindowOverlayZoom),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static readonly DependencyProperty ScaleProperty =
        DependencyProperty.RegisterAttached(
            "Scale",
            typeof(double),
            typeof(WindowOverlayZoom),
            new PropertyMetadata(1.025));

    public static bool GetIsEnabled(DependencyObject element)
        => (bool)element.GetValue(IsEnabledProperty);

    public static void SetIsEnabled(DependencyObject element, bool value)
        => element.SetValue(IsEnabledProperty, value);

    public static double GetScale(DependencyObject element)
        => (double)element.GetValue(ScaleProperty);

    public static void SetScale(DependencyObject element, double value)
        => element.SetValue(ScaleProperty, value);

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not FrameworkElement element)
        {
            return;
        }

        if (e.NewValue is true)
        {
            element.MouseEnter += OnMouseEnter;
            element.MouseLeave += OnMouseLeave;
            element.Unloaded += OnUnloaded;
            if (element.IsMouseOver)
            {
                OnMouseEnter(element, null!);
            }
        }
        else
        {
            element.MouseEnter -= OnMouseEnter;
            element.MouseLeave -= OnMouseLeave;
            element.Unloaded -= OnUnloaded;
            RemoveAdorner(element);
        }
    }

    private static void OnMouseEnter(object sender, MouseEventArgs e)
    {
        if (sender is not FrameworkElement element)
        {
            return;
        }

        if (!HoverStates.TryGetValue(element, out var state) || state.Adorner is null)
        {
            var layer = FindWindowAdornerLayer(element);
            if (layer is null)
            {
                return;
            }

            state = new HoverState
            {
                Layer = layer,
                Adorner = new HoverZoomAdorner(element)
            };
            HoverStates.Remove(element);
            HoverStates.Add(element, state);
            layer.Add(state.Adorner);
        }

        Animate(element, state, Math.Max(1d, GetScale(element)), removeWhenFinished: false);
    }

    private static void OnMouseLeave(object sender, MouseEventArgs e)
    {
        if (sender is FrameworkElement element &&
            HoverStates.TryGetValue(element, out var state))
        {
            Animate(element, state, 1d, removeWhenFinished: true);
        }
    }

    private static void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement element)
        {
            RemoveAdorner(element);
        }
    }

    private static void Animate(
        FrameworkElement element,
        HoverState state,
        double target,
        bool removeWhenFinished)
    {
        if (state.Adorner is null)
        {
            return;
        }

        var generation = ++state.Generation;
        var animation = new DoubleAnimation
        {
            To = target,
            Duration = TimeSpan.FromMilliseconds(removeWhenFinished ? 150 : 180),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };

        if (removeWhenFinished)
        {
            animation.Completed += (_, _) =>
            {
                if (generation == state.Generation && !element.IsMouseOver)
                {
                    RemoveAdorner(element);
                }
            };
        }

        var adorner = state.Adorner;
        adorner.BeginAnimation(
            HoverZoomAdorner.ScaleProperty,
            animation,
            HandoffBehavior.SnapshotAndReplace);
    }

    private static void RemoveAdorner(FrameworkElement element)
    {
        if (!HoverStates.TryGetValue(element, out var state))
        {
            return;
        }

        state.Generation++;
        state.Adorner?.BeginAnimation(HoverZoomAdorner.ScaleProperty, null);
        if (state.Adorner is not null)
        {
            state.Layer?.Remove(state.Adorner);
        }

        state.Adorner = null;
        state.Layer = null;
        HoverStates.Remove(element);
    }

    private static AdornerLayer? FindWindowAdornerLayer(FrameworkElement element)
    {
        var window = Window.GetWindow(element);
        if (window is null)
        {
            return null;
        }

        AdornerLayer? inherited = null;
        DependencyObject? current = element;
        while (current is not null)
        {
            if (current is AdornerDecorator decorator)
            {
                inherited = decorator.AdornerLayer;
            }

            if (ReferenceEquals(current, window))
            {
                break;
            }

            current = GetParent(current);
        }

        return inherited ?? AdornerLayer.GetAdornerLayer(window);
    }

    private static DependencyObject? GetParent(DependencyObject element)
        => element is Visual or System.Windows.Media.Media3D.Visual3D
            ? VisualTreeHelper.GetParent(element)
            : LogicalTreeHelper.GetParent(element);

    private sealed class HoverState
    {
        public AdornerLayer? Layer { get; set; }
        public HoverZoomAdorner? Adorner { get; set; }
        public int Generation { get; set; }
    }

    private sealed class HoverZoomAdorner : Adorner
    {
        public static readonly DependencyProperty ScaleProperty =
            DependencyProperty.Register(
                nameof(Scale),
                typeof(double),
                typeof(HoverZoomAdorner),
                new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.AffectsRender));

        private readonly VisualBrush _elementVisual;

        public double Scale
        {
            get => (double)GetValue(ScaleProperty);
            set => SetValue(ScaleProperty, value);
        }

        public HoverZoomAdorner(UIElement adornedElement) : base(adornedElement)
        {
            IsHitTestVisible = false;
            Focusable = false;
            SnapsToDevicePixels = true;
            _elementVisual = new VisualBrush(adornedElement)
            {
                Stretch = Stretch.Fill,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top
            };
        }

        protected override Geometry? GetLayoutClip(Size layoutSlotSize) => null;

        protected override void OnRender(DrawingContext drawingContext)
        {
            var size = AdornedElement.RenderSize;
            if (size.Width <= 0 || size.Height <= 0)
            {
                return;
            }

            var scale = Math.Max(1d, Scale);
            var offsetX = (1d - scale) * size.Width * 0.5;
            var offsetY = (1d - scale) * size.Height * 0.5;
            drawingContext.PushTransform(new MatrixTransform(
                scale,
                0,
                0,
                scale,
                offsetX,
                offsetY));
            drawingContext.DrawRectangle(
                _elementVisual,
                null,
                new Rect(size));
            drawingContext.Pop();
        }
    }
}
