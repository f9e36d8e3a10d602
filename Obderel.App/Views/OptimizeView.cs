/*
 * Code-behind for the optimize page. It wires keyboard navigation between the search box and the
 * list, and resets and fades the detail panel whenever its DataContext changes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Obderel.App.ViewModels;

namespace Obderel.App.Views;

public partial class OptimizeView : UserControl
{
    public OptimizeView()
    {
        InitializeComponent();
        InputBindings.Add(new KeyBinding(new RelayKey(() => { SearchBox.Focus(); SearchBox.SelectAll(); }),
            Key.F, ModifierKeys.Control));
        SearchBox.KeyDown += (_, e) =>
        {
            // An empty box leaves Escape unhandled, so it can bubble to outer handlers.
            if (e.Key == Key.Escape && SearchBox.Text.Length > 0) { SearchBox.Clear(); e.Handled = true; }
            else if (e.Key == Key.Down) { List.Focus(); e.Handled = true; }
        };
        // Snap to top and microfade the panel whenever the selection changes.
        DetailHost.DataContextChanged += (_, _) =>
        {
            DetailScroll.ScrollToTop();
            var d = (Duration)FindResource("MotionMedium");
            // A null animation removes any running fade when MotionMedium is zero, so reduced
            // motion shows the panel at full opacity.
            DetailHost.BeginAnimation(OpacityProperty,
                d.TimeSpan == TimeSpan.Zero ? null : new DoubleAnimation(0.4, 1, d));
        };
    }

    /// <summary>
    /// A command that is always executable, so CanExecuteChanged never needs to fire.
    /// </summary>
    private sealed class RelayKey(Action action) : ICommand
    {
        public event EventHandler CanExecuteChanged { add { } remove { } }
        public bool CanExecute(object parameter) => true;
        public void Execute(object parameter) => action();
    }
}
