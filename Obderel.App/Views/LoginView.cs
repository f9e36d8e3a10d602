/*
 * Code-behind for the login form that keeps the masked PasswordBox, the plain PasswordText and the
 * view model's Password in step. It also moves focus in response to view-model property changes.
 * It listens to PropertyChanged on whichever object is the DataContext, detaching from the
 * previous one.
 */
using System.Windows;
using System.Windows.Controls;
using Obderel.App.ViewModels;

namespace Obderel.App.Views;

public partial class LoginView : UserControl
{
    /// <summary>
    /// Set while one password control copies into the other, so the change event raised by that
    /// copy returns early instead of echoing back.
    /// </summary>
    private bool _syncing;
    public LoginView()
    {
        InitializeComponent();
        Loaded += (_, _) => UsernameBox.Focus();
        DataContextChanged += (_, e) =>
        {
            // Unsubscribing the old DataContext stops a replaced view model from still driving
            // this view.
            if (e.OldValue is System.ComponentModel.INotifyPropertyChanged oldVm)
                oldVm.PropertyChanged -= OnViewModelChanged;
            if (e.NewValue is System.ComponentModel.INotifyPropertyChanged newVm)
                newVm.PropertyChanged += OnViewModelChanged;
        };
    }

    private LoginViewModel? Vm => DataContext as LoginViewModel;

    // Password fields are ours to manage: mode switches must visibly clear them, and the
    // focus follows the field that is in use.
    private void OnViewModelChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(LoginViewModel.Mode):
                PasswordBox.Clear();
                PasswordText.Clear();
                // Reset and register modes focus EmailBox, and every other mode focuses
                // UsernameBox. Focus is deferred until the current change handling has finished.
                Dispatcher.BeginInvoke(() => (Vm?.IsReset ?? false ? EmailBox
                    : Vm?.IsRegister ?? false ? EmailBox : UsernameBox).Focus());
                break;
            case nameof(LoginViewModel.ShowPassword):
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    // Putting the caret at the end lets typing continue after the characters
                    // already entered.
                    if (Vm?.ShowPassword ?? false)
                    {
                        PasswordText.Focus();
                        PasswordText.CaretIndex = PasswordText.Text.Length;
                    }
                    else PasswordBox.Focus();
                }));
                break;
            // Focus moves only when an error is set; clearing it to null leaves focus alone.
            case nameof(LoginViewModel.UsernameError) when Vm?.UsernameError is not null:
                UsernameBox.Focus(); // focus on error: the keyboard user lands in the offending field
                break;
            case nameof(LoginViewModel.EmailError) when Vm?.EmailError is not null:
                EmailBox.Focus();
                break;
        }
    }

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (_syncing || Vm is not { } vm) return;
        _syncing = true;
        // Updating the other control raises its change event, which the flag turns into a no-op.
        vm.Password = PasswordBox.Password;
        PasswordText.Text = PasswordBox.Password;
        _syncing = false;
    }

    private void OnPasswordTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_syncing || Vm is not { } vm) return;
        _syncing = true;
        vm.Password = PasswordText.Text;
        PasswordBox.Password = PasswordText.Text;
        _syncing = false;
    }
}
