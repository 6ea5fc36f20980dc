// The host's part, and no more: composes the plug-in's parts with the GisCore stand-in's services,
// starts GPS on the NMEA file named on the command line, shows the plug-in's ribbon parts, windows
// and settings page in one window and prints each event the plug-ins publish.
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GisCore;
using GisCore.Configuration;
using GisCore.WindowComponents;
using GpsPlugin;

namespace GpsPluginExample
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var file = args.Length > 0 ? args[0] : "example/sample.nmea";

            var application = new Application();
            var catalog = new AggregateCatalog(
                new AssemblyCatalog(typeof(GpsPlugin.GpsPlugin).Assembly),
                new AssemblyCatalog(typeof(SinglePlugin).Assembly));
            using (var container = new CompositionContainer(catalog))
            {
                container.ComposeExportedValue<IMEFManager>(new MEFManager(container));
                var plugins = container.GetExportedValues<SinglePlugin>().ToArray();
                foreach (var plugin in plugins) plugin.Initialized();

                var properties = container.GetExportedValue<GpsPluginProperties>();
                properties.Configs.Add(new DevConfig
                {
                    Name = "NMEA file",
                    IsActive = true,
                    IsGNSS = true,
                    Configuration = new FileSourceConfig { InputFile = System.IO.Path.GetFullPath(file) }
                });
                properties.RaiseUpdated();

                var events = container.GetExportedValue<IPluginEventManager>();
                events.RaiseEvent(null, new PluginEvent("start"));

                // The ribbon parts in one row; below, a tab for each plug-in window and one for the
                // settings page.
                var menu = new StackPanel { Orientation = Orientation.Horizontal };
                foreach (var part in container.GetExportedValues<MenuControl>()) menu.Children.Add(part.Control);
                var tabs = new TabControl();
                foreach (var window in container.GetExportedValues<IPluginWindow>()) tabs.Items.Add(new TabItem { Header = window.Title, Content = window });
                tabs.Items.Add(new TabItem { Header = "Nastavení", Content = properties.GetControl() });
                var panel = new DockPanel();
                DockPanel.SetDock(menu, Dock.Top);
                panel.Children.Add(menu);
                panel.Children.Add(tabs);

                // The dispatcher runs while GPS does: the plug-in reports through it.
                application.Run(new Window { Title = "GpsPlugin", Content = panel, Width = 900, Height = 600 });

                events.RaiseEvent(null, new PluginEvent("stop"));
            }
        }
    }
}
