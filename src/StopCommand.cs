/*
 * Stops a SourceHandler passed as the command parameter and ignores any other parameter. The
 * command is enabled only while that handler is running or paused, and WPF re-queries CanExecute
 * whenever CommandManager raises RequerySuggested.
 */
using System;
using System.Windows.Input;
using GnssTool.NMEA;
using System.Windows;

namespace GpsPlugin
{
    public class StopCommand : ICommand
    {
        public void Execute(object parameter)
        {
            var source = parameter as SourceHandler;
            if (source != null)
            {
                source.Stop();
            }
        }

        public bool CanExecute(object parameter)
        {
            var source = parameter as SourceHandler;
            return (source != null &&  (source.IsRunning || source.IsPaused));
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
