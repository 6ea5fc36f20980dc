/*
 * WPF commands that start or pause the SourceHandler passed as their parameter, plus two ribbon
 * entries for the Home tab's navigation group: a separator at index 0 and, after it, a black-box
 * save button whose command comes from GpsPlugin. Command availability is re-checked whenever
 * WPF's CommandManager suggests a requery, not when a handler's status changes.
 */
using GisCore;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Windows.Controls.Ribbon;
using Path = System.IO.Path;
using NLog;
using NLog.Config;
using NLog.Targets;
using GnssTool.NMEA;
using Telerik.Windows.Controls;

namespace GpsPlugin
{
    public class StartCommand : ICommand
    {
        public void Execute(object parameter)
        {
            // A parameter that is not a SourceHandler makes Execute do nothing, and CanExecute
            // returns false for it.
            SourceHandler source = parameter as SourceHandler;
            if (source != null)
            {
                source.Start();
            }
        }

        public bool CanExecute(object parameter)
        {
            SourceHandler source = parameter as SourceHandler;
            // Enabled for any handler that is not running, including a paused or stopped one.
            return source != null && source.IsRunning == false;
        }

        /// <summary>
        /// Tied to CommandManager.RequerySuggested, so a Status change made off the UI thread may
        /// not enable or disable buttons until the next requery.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }

    public class PauseCommand : ICommand
    {
        public void Execute(object parameter)
        {
            SourceHandler source = parameter as SourceHandler;
            if (source != null)
            {
                source.Pause();
            }
        }

        public bool CanExecute(object parameter)
        {
            SourceHandler source = parameter as SourceHandler;
            // Also enabled while already paused, so Execute can call Pause on a paused source;
            // what that does is left to SourceHandler.
            return source != null && (source.IsRunning || source.IsPaused);
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }        

    public static class Commands        
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();
    }

    /// <summary>
    /// Ribbon separator placed first in the group, ahead of the save button at index 1.
    /// </summary>
    public class SaveBlackBoxSeparator : MenuControl
    {
        protected override MenuControlRegistration GetRegistration()
        {
            return new MenuControlRegistration
                       {
                           Path = "HomeRibbonTab/NavigationRibbonGroup",
                           Index = 0,
                           MenuType = MenuControlType.Button
                       };
        }

        protected override FrameworkElement GetRegistrationControl()
        {
            return new RibbonSeparator();
        }
    }

    /// <summary>
    /// Saves the black box to permanent storage; placed after SaveBlackBoxSeparator.
    /// </summary>
    public class SaveBlackBoxCommandBtn : MenuControl
    {
        protected override MenuControlRegistration GetRegistration()
        {
            return new MenuControlRegistration
                       {
                           Path = "HomeRibbonTab/NavigationRibbonGroup",
                           Index = 1,
                           MenuType = MenuControlType.Button
                       };
        }

        protected override FrameworkElement GetRegistrationControl()
        {
            // The button's label, tooltip and command are fixed here; enabling it depends on the
            // command that GpsPlugin returns.
            return new RadRibbonButton
            {
                Text = "Černá skříňka",
                ToolTip = "Uložit záznam černé skříňky",
                Command = GpsPlugin.GetSaveBlackBoxCommand()
            };
        }
    }
}
