/*
 * Hosts the premium page; the constructor only loads its XAML.
 */
using System.Windows.Controls;
using Obderel.App.ViewModels;

namespace Obderel.App.Views;

public partial class PremiumView : UserControl
{
    public PremiumView() { InitializeComponent(); }
}
