// Stand-in for the host application's core (GisCore): plain host services, exported for MEF, and
// the settings and window contracts. The real host has a map, a ribbon and a settings dialog.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.Linq;
using System.Windows.Controls;

namespace GisCore.Properties
{
    /// <summary>A plug-in's settings; the host raises Updated once it has loaded or changed them.</summary>
    public abstract class APluginProperties
    {
        public event EventHandler Updated;

        public void RaiseUpdated()
        {
            var handler = Updated;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        public abstract IPluginInfo GetPluginInfo();

        public abstract UserControl GetControl();
    }
}

namespace GisCore.PluginProperties
{
    public abstract class APluginProperties<T> : GisCore.Properties.APluginProperties where T : APluginProperties<T>
    {
    }
}

namespace GisCore.PluginInterfaces
{
    public interface IMapPlugin { }
}

namespace GisCore.WindowComponents
{
    public interface IPluginWindow
    {
        string Title { get; }
    }
}

namespace GisCore.Plugins
{
    /// <summary>The host's map: this stand-in draws nothing.</summary>
    [Export(typeof(GisCore.PluginInterfaces.IMapPlugin))]
    public class MapPlugin : GisCore.PluginInterfaces.IMapPlugin { }
}

namespace GisCore.EventManager
{
    /// <summary>Hands each raised event to the plug-ins registered for its name and writes it to the console.</summary>
    [Export(typeof(IPluginEventManager))]
    public class PluginEventManager : IPluginEventManager
    {
        private readonly Dictionary<string, List<SinglePlugin>> _handlers = new Dictionary<string, List<SinglePlugin>>();

        public void RegisterEvent(SinglePlugin plugin, string name)
        {
            lock (_handlers)
            {
                List<SinglePlugin> list;
                if (!_handlers.TryGetValue(name, out list)) _handlers[name] = list = new List<SinglePlugin>();
                if (!list.Contains(plugin)) list.Add(plugin);
            }
        }

        public void ReleaseEventHandler(SinglePlugin plugin)
        {
            lock (_handlers)
            {
                foreach (var list in _handlers.Values) list.Remove(plugin);
            }
        }

        public void RaiseEvent(IPluginInfo sender, PluginEvent e)
        {
            Console.WriteLine("{0} -> {1}: {2}", sender == null ? "host" : sender.Title, e.Name,
                string.Join(", ", e.Data.Select(d => d.Key + "=" + Convert.ToString(d.Value).Trim())));
            SinglePlugin[] targets;
            lock (_handlers)
            {
                List<SinglePlugin> list;
                targets = _handlers.TryGetValue(e.Name, out list) ? list.ToArray() : new SinglePlugin[0];
            }
            foreach (var plugin in targets) plugin.NotifyEvent(sender, e);
        }
    }
}

namespace GisCore.SettingsManager
{
    /// <summary>Holds the menu parts; the real host also places them in its ribbon.</summary>
    [Export(typeof(IControlManager))]
    public class ControlManager : IControlManager
    {
        [ImportMany]
        private IEnumerable<MenuControl> _controls = null;

        public MenuControl GetMenuControl(Type type)
        {
            return _controls.FirstOrDefault(c => c.GetType() == type);
        }
    }
}

namespace GisCore.Configuration
{
    /// <summary>The host's access to its composition container.</summary>
    public class MEFManager : IMEFManager
    {
        private readonly ExportProvider _provider;

        public MEFManager(ExportProvider provider)
        {
            _provider = provider;
        }

        public T GetExportedValue<T>()
        {
            return _provider.GetExportedValue<T>();
        }
    }
}
