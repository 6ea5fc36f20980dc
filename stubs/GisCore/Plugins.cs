// Stand-in for the host application's core (GisCore): the plug-in base, events, menus and the
// contracts of the host services that the plug-ins import. No registry serves the real one.
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Windows;

namespace GisCore
{
    public interface IPluginInfo
    {
        string Title { get; }
    }

    /// <summary>A plug-in part; the export lets MEF find every subclass.</summary>
    [InheritedExport(typeof(SinglePlugin))]
    public abstract class SinglePlugin : IPluginInfo, IDisposable, IPartImportsSatisfiedNotification
    {
        public abstract string Title { get; }

        public abstract void Initialized();

        public abstract void OnImportsSatisfied();

        public abstract void NotifyEvent(IPluginInfo sender, PluginEvent e);

        protected abstract void Dispose(bool disposing);

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }

    public class PluginEvent
    {
        public PluginEvent(string name)
        {
            Name = name;
            Data = new Dictionary<string, object>();
        }

        public string Name { get; private set; }

        public Dictionary<string, object> Data { get; private set; }
    }

    public class PluginEventException : Exception
    {
        public PluginEventException(string message) : base(message) { }
    }

    public class PluginDependence { }

    public interface IPluginEventManager
    {
        void RegisterEvent(SinglePlugin plugin, string name);

        void RaiseEvent(IPluginInfo sender, PluginEvent e);

        void ReleaseEventHandler(SinglePlugin plugin);
    }

    public interface IControlManager
    {
        MenuControl GetMenuControl(Type type);
    }

    public interface IMEFManager
    {
        T GetExportedValue<T>();
    }

    public enum MenuControlType
    {
        Ribbon,
        Button
    }

    public class MenuControlRegistration
    {
        public string Path { get; set; }

        public int Index { get; set; }

        public MenuControlType MenuType { get; set; }
    }

    /// <summary>A menu or ribbon part; the export lets MEF find every subclass.</summary>
    [InheritedExport(typeof(MenuControl))]
    public abstract class MenuControl
    {
        private FrameworkElement _control;

        protected abstract MenuControlRegistration GetRegistration();

        protected abstract FrameworkElement GetRegistrationControl();

        /// <summary>The control, built on first use.</summary>
        public FrameworkElement Control
        {
            get { return _control ?? (_control = GetRegistrationControl()); }
        }
    }
}
