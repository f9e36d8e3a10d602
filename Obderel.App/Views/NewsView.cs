using System.Windows.Controls;

namespace Obderel.App.Views;

public partial class NewsView : UserControl { public NewsView() { InitializeComponent(); } }
