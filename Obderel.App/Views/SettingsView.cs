using System.Windows.Controls;

namespace Obderel.App.Views;

public partial class SettingsView : UserControl { public SettingsView() { InitializeComponent(); } }
