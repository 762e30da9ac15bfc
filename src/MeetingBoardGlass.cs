/*
 * Sizes the decorative glass layers as fractions of the control's current size, and recomputes
 * them on every size change.
 */
using System.Windows.Controls;

namespace CalmeFen;

public partial class MeetingBoardGlass : UserControl
{
    // MARK: region Initialize

    public MeetingBoardGlass()
    {
        InitializeComponent();
        SizeChanged += (_, _) => LayoutGlass();
    }

    private void LayoutGlass()
    {
        double width = ActualWidth;
        double height = ActualHeight;
        // Sizes under one pixel are skipped. For 1000×500, SpotLarge becomes 340×110 with a
        // left/top margin of 80,25.
        if (width < 1 || height < 1)
        {
            return;
        }

        SpotLarge.Width = width * 0.34;
        SpotLarge.Height = height * 0.22;
        SpotLarge.Margin = new System.Windows.Thickness(width * 0.08, height * 0.05, 0, 0);

        SpotSmall.Width = width * 0.18;
        SpotSmall.Height = height * 0.12;
        SpotSmall.Margin = new System.Windows.Thickness(0, height * 0.08, width * 0.12, 0);

        TopFade.Height = height * 0.16;
        BottomFade.Height = height * 0.22;
        LeftFade.Width = width * 0.08;
    }
}
