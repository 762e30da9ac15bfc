using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace CalmeFen.Snipping;

/// <summary>
/// Routes presses on a snipping overlay's action menu to the registered buttons' actions by point,
/// so a press on the menu never starts a selection. Mouse presses run the action at once; touch and
/// HID presses run it when the same contact lifts. Actions are queued on the dispatcher so they run
/// after the input event that triggered them.
/// </summary>
internal sealed class SnippingMenuHitRouter
{
    private readonly FrameworkElement _menu;
    private readonly Dispatcher _dispatcher;
    private readonly List<(FrameworkElement Element, Action Action)> _items = new();
    private readonly Dictionary<int, FrameworkElement?> _pendingTouch = new();
    private readonly Dictionary<int, FrameworkElement?> _pendingHid = new();

    public SnippingMenuHitRouter(FrameworkElement menu, Dispatcher dispatcher)
    {
        _menu = menu;
        _dispatcher = dispatcher;
    }

    public void Register(FrameworkElement element, Action action) => _items.Add((element, action));

    /// <summary>True when the point, in the coordinates of the menu's parent, lies on the visible menu.</summary>
    public bool IsPointOnMenu(Point point) => _menu.IsVisible && Contains(_menu, point);

    /// <summary>
    /// Takes a press on the menu. Returns false off the menu. With a touch device or HID contact id
    /// the hit button is held until that contact lifts; a press on the menu's background is taken
    /// and does nothing.
    /// </summary>
    public bool TryDispatchAtPoint(Point point, TouchDevice? touch = null, int? hidContactId = null)
    {
        if (!IsPointOnMenu(point))
            return false;

        FrameworkElement? hit = null;
        foreach (var (element, _) in _items)
        {
            if (element.IsVisible && element.IsEnabled && Contains(element, point))
            {
                hit = element;
                break;
            }
        }

        if (touch != null)
            _pendingTouch[touch.Id] = hit;
        else if (hidContactId is int id)
            _pendingHid[id] = hit;
        else if (hit != null)
            Run(hit);
        return true;
    }

    /// <summary>Runs the action of the registered button that holds <paramref name="source"/>, if any.</summary>
    public bool TryDispatchMenuSource(FrameworkElement source)
    {
        for (DependencyObject? d = source; d != null; d = VisualTreeHelper.GetParent(d) ?? (d as FrameworkElement)?.Parent)
        {
            if (ReferenceEquals(d, _menu))
                return false;
            if (d is FrameworkElement fe && _items.Exists(i => ReferenceEquals(i.Element, fe)))
            {
                Run(fe);
                return true;
            }
        }

        return false;
    }

    /// <summary>Completes a touch that pressed the menu: runs its button's action. False for other touches.</summary>
    public bool TryCompleteTouchUp(int touchId, out FrameworkElement? element) =>
        TryComplete(_pendingTouch, touchId, out element);

    /// <summary>Completes a HID contact that pressed the menu: runs its button's action. False for other contacts.</summary>
    public bool TryCompleteHidUp(int contactId, out FrameworkElement? element) =>
        TryComplete(_pendingHid, contactId, out element);

    public void Reset()
    {
        _pendingTouch.Clear();
        _pendingHid.Clear();
    }

    private bool TryComplete(Dictionary<int, FrameworkElement?> pending, int id, out FrameworkElement? element)
    {
        if (!pending.Remove(id, out element))
            return false;
        if (element != null)
            Run(element);
        return true;
    }

    private void Run(FrameworkElement element)
    {
        Action action = _items.Find(i => ReferenceEquals(i.Element, element)).Action;
        _dispatcher.BeginInvoke(action);
    }

    private bool Contains(FrameworkElement element, Point point)
    {
        if (_menu.Parent is not UIElement parent)
            return false;
        try
        {
            Point p = parent.TranslatePoint(point, element);
            return p.X >= 0 && p.Y >= 0 && p.X <= element.ActualWidth && p.Y <= element.ActualHeight;
        }
        catch (InvalidOperationException)
        {
            // The element is not in the menu's visual tree (yet).
            return false;
        }
    }
}
