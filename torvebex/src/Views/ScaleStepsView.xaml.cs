/*
 * Borderless window: on load its standard frame gives way to chrome with no caption or glass but
 * an 8-pixel resize border, and pressing the left button drags it.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Shell;
using torvebex.Properties;

namespace torvebex.Views;

/// <summary>
/// Window for displaying scale steps.
/// </summary>
public partial class ScaleStepsView : Window
{
    /// <summary>
    /// Initializes the scale steps window and its components.
    /// </summary>
    public ScaleStepsView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        // With caption height zero, no system caption area moves the window; the mouse handler
        // below does.
        WindowChrome.SetWindowChrome(this, new WindowChrome
        {
            CaptionHeight = 0,
            CornerRadius = new CornerRadius(0),
            GlassFrameThickness = new Thickness(0),
            NonClientFrameEdges = NonClientFrameEdges.None,
            ResizeBorderThickness = new Thickness(8),
            UseAeroCaptionButtons = false
        });
    }

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to still be pressed.
        if (e.ButtonState == MouseButtonState.Pressed)
            DragMove();
    }
}
