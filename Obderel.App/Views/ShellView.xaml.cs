using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Obderel.App.Views;

/// <summary>
/// The shell's own chrome: top bar, theme cycle, notifications bell. Code-behind only
/// positions the notifications popup; everything bindable lives on the shell
/// view model the window's DataContext already is.
/// </summary>
public partial class ShellView : UserControl
{
    public ShellView()
    {
        InitializeComponent();

        // Under the bell, right edges aligned — not the default left-aligned flyout.
        NotificationsPopup.CustomPopupPlacementCallback = BelowRightAligned;
    }

    /// <summary>
    /// The offsets are relative to the bell's top-left, so X = bell width minus popup width lines
    /// the right edges up; +12 and +4 nudge it right and down from there.
    /// </summary>
    private static CustomPopupPlacement[] BelowRightAligned(Size popupSize, Size targetSize, Point offset)
        => [new CustomPopupPlacement(
            new Point(targetSize.Width - popupSize.Width + 12, targetSize.Height + 4),
            PopupPrimaryAxis.Horizontal)];
}
