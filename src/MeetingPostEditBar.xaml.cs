/*
 * Wraps a toolbar of pen, eraser, undo, redo and done buttons and exposes them to the owning
 * meeting code. The selection setters mark a button by setting Tag to "On" or clearing it, the
 * enable setters toggle IsEnabled, and ApplyLanguage fills the labels from localized strings.
 * Every member guards against a missing named element.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace CalmeFen;

public partial class MeetingPostEditBar : UserControl {
    public MeetingPostEditBar() {
        InitializeComponent();
    }

    internal Button? PenButtonControl => PenButton;
    internal Button? EraserButtonControl => EraserButton;
    internal Button? UndoButtonControl => UndoButton;
    internal Button? RedoButtonControl => RedoButton;
    internal Button? DoneButtonControl => DoneButton;

    /// <summary>
    /// The list order is fixed as pen, eraser, undo, redo, done, and missing buttons are left out,
    /// so its length can be below five.
    /// </summary>
    internal IReadOnlyList<Button> GetToolbarButtons() {
        var list = new List<Button>(5);
        if (PenButton is not null) list.Add(PenButton);
        if (EraserButton is not null) list.Add(EraserButton);
        if (UndoButton is not null) list.Add(UndoButton);
        if (RedoButton is not null) list.Add(RedoButton);
        if (DoneButton is not null) list.Add(DoneButton);
        return list;
    }

    internal void SetPenToolSelected(bool on) {
        // Selection lives only in Tag, so "On" is the exact value that anything keyed on Tag must
        // match.
        if (PenButton is not null) PenButton.Tag = on ? "On" : null;
    }

    internal void SetEraserToolSelected(bool on) {
        if (EraserButton is not null) EraserButton.Tag = on ? "On" : null;
    }

    /// <summary>Tints the PEN toolbar icon with the given color.</summary>
    internal void SetPenIconColor(Color color) {
        if (PenIcon is null) return;
        // A new brush is created on each call, so earlier colors are not shared or mutated.
        PenIcon.Foreground = new SolidColorBrush(color);
    }

    internal void SetUndoEnabled(bool enabled) {
        if (UndoButton is not null) UndoButton.IsEnabled = enabled;
    }

    internal void SetRedoEnabled(bool enabled) {
        if (RedoButton is not null) RedoButton.IsEnabled = enabled;
    }

    internal void ApplyLanguage() {
        // The pen label uses the "meeting.chrome" key, while the other labels use
        // "meeting.post_edit" keys.
        if (PenLabel is not null) PenLabel.Text = Localizer.GetString("meeting.chrome.pen");
        if (EraserLabel is not null) EraserLabel.Text = Localizer.GetString("meeting.post_edit.eraser");
        if (UndoLabel is not null) UndoLabel.Text = Localizer.GetString("meeting.post_edit.undo");
        if (RedoLabel is not null) RedoLabel.Text = Localizer.GetString("meeting.post_edit.redo");
        if (DoneLabel is not null) DoneLabel.Text = Localizer.GetString("meeting.post_edit.done");
    }
}
