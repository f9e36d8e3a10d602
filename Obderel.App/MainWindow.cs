using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using Obderel.App.ViewModels;

namespace Obderel.App;

public partial class MainWindow : Window
{
    private IInputElement _focusBeforeDialog;

    public MainWindow()
    {
        InitializeComponent();
        StateChanged += (_, _) => OnStateChanged();
        DataContextChanged += (_, e) =>
        {
            if (e.NewValue is System.ComponentModel.INotifyPropertyChanged npc)
                npc.PropertyChanged += OnMainPropertyChanged;
        };
    }

    private void OnStateChanged()
    {
        var max = WindowState == WindowState.Maximized;
        // Insetting Root by the resize border keeps the content on screen when the window is
        // maximized.
        Root.Margin = max ? SystemParameters.WindowResizeBorderThickness : new Thickness(0);
        MaxButton.Content = FindResource(max ? "I.Restore" : "I.Maximize");
        MaxButton.ToolTip = max ? "Restore" : "Maximize";
        AutomationProperties.SetName(MaxButton, max ? "Restore" : "Maximize");
    }

    private void OnMainPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(MainViewModel.Dialog)) return;
        // Focus does not follow the modal overlay by itself — without this, a keyboard
        // or screen-reader user's focus stays behind the obscured view until Tab.
        if (DataContext is MainViewModel { Dialog: not null })
        {
            // Focus is captured before it moves into the dialog, so closing can return it to the
            // same element.
            _focusBeforeDialog = Keyboard.FocusedElement;
            // Focusing is deferred until the overlay has been laid out; focusing synchronously can
            // hit a control that is not visible yet.
            Dispatcher.BeginInvoke(() => DialogConfirm.Focus());
        }
        else if (_focusBeforeDialog is UIElement el && el.IsVisible)
        {
            // Defer like the open path: restoring focus synchronously, while the overlay
            // card is still collapsing, can land nowhere and strand focus at window level.
            Dispatcher.BeginInvoke(() => el.Focus());
        }
    }

    private void Minimize(object sender, RoutedEventArgs e) => SystemCommands.MinimizeWindow(this);
    private void Maximize(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
        else SystemCommands.MaximizeWindow(this);
    }
    private void CloseWindow(object sender, RoutedEventArgs e) => SystemCommands.CloseWindow(this);
}
