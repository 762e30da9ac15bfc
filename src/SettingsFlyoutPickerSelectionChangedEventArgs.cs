/*
 * Event data holding an old and a new value as plain objects, both set once in the constructor.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace CalmeFen;

public sealed class SettingsFlyoutPickerSelectionChangedEventArgs : EventArgs
{
    public SettingsFlyoutPickerSelectionChangedEventArgs(object oldValue, object newValue) => (OldValue, NewValue) = (oldValue, newValue);
    public object OldValue { get; }
    public object NewValue { get; }
}
