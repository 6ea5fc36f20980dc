// The host's part, and no more: composes the plug-in's parts with the GisCore stand-in's services,
// starts GPS on the NMEA file named on the command line and prints each event the plug-ins publish.
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using GisCore;
using GisCore.Configuration;
using GpsPlugin;

namespace GpsPluginExample
{
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            var file = args.Length > 0 ? args[0] : "example/sample.nmea";
            var seconds = args.Length > 1 ? int.Parse(args[1]) : 10;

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

                // The dispatcher runs while GPS does: the plug-in reports through it.
                var frame = new DispatcherFrame();
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
                timer.Tick += (s, e) => { timer.Stop(); frame.Continue = false; };
                timer.Start();
                Dispatcher.PushFrame(frame);

                events.RaiseEvent(null, new PluginEvent("stop"));
            }
        }
    }
}
