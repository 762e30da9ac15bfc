/*
 * Runs AppSettings.ApplyIsolatedDebugHomeIfRequested before the base startup, so it takes effect
 * before any Startup event handler runs.
 */
using CalmeFen;
using System.Windows;
using System.Windows.Ink;

namespace CalmeFen
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            AppSettings.ApplyIsolatedDebugHomeIfRequested();
            base.OnStartup(e);
        }
    }

}
