using System.Windows.Controls;

namespace CalmeFen;

/// <summary>
/// The transparent layer over the ink canvas that holds the selection chrome (bounds, handles,
/// text editing box) and takes the pointer while a selection is moved, scaled or rotated.
/// </summary>
public class SelectionOverlayCanvas : Canvas
{
}
