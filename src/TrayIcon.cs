using System;
using System.Drawing;
using System.Windows.Forms;

namespace CalmeFen;

/// <summary>The notification-area icon: a click brings the board back, its menu exits the program.</summary>
internal sealed class TrayIcon : IDisposable
{
    readonly NotifyIcon _icon = new();
    Icon? _image;

    public event EventHandler? Click;
    public event EventHandler? ExitRequested;

    public void Show(string iconFile, string tooltip)
    {
        _image?.Dispose();
        _image = new Icon(iconFile);
        _icon.Icon = _image;
        // The notification area cuts tooltips at 127 characters.
        _icon.Text = tooltip.Length > 127 ? tooltip[..127] : tooltip;
        var menu = new ContextMenuStrip();
        var exit = menu.Items.Add(Localizer.GetString("menu.exit"), null, (_, _) => ExitRequested?.Invoke(this, EventArgs.Empty));
        // The menu follows a language switched since the icon was shown.
        menu.Opening += (_, _) => exit.Text = Localizer.GetString("menu.exit");
        _icon.ContextMenuStrip?.Dispose();
        _icon.ContextMenuStrip = menu;
        _icon.MouseClick -= OnMouseClick;
        _icon.MouseClick += OnMouseClick;
        _icon.Visible = true;
    }

    void OnMouseClick(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Left)
            Click?.Invoke(this, EventArgs.Empty);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
        _image?.Dispose();
    }
}
