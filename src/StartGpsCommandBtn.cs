/*
 * Registers a large ribbon button labelled GPS as the first entry under
 * HomeRibbonTab/NavigationRibbonGroup, the group added by NavigationRibbonGroup. Its image loads
 * from a relative resource path in the GpsPlugin assembly's Images folder.
 */
using System.Windows;
using System.Windows.Media.Imaging;

using GisCore;
using GisCore.Properties;
using GisCore.SettingsManager;

using Telerik.Windows.Controls;

using System;

namespace GpsPlugin
{
    public class StartGpsCommandBtn : MenuControl
    {
        protected override MenuControlRegistration GetRegistration()
        {
            return new MenuControlRegistration
            {
                Path = "HomeRibbonTab/NavigationRibbonGroup",
                Index = 0,
                MenuType = MenuControlType.Ribbon
            };
        }

        protected override FrameworkElement GetRegistrationControl()
        {
            return new RadRibbonButton
            {
                LargeImage = new BitmapImage(new Uri(@"/GpsPlugin;component/Images/satellite.png", UriKind.Relative)),
                Text = "GPS",
                ToolTip = "Restart GPS",
                Size = RibbonView.ButtonSize.Large
            };
        }
    }
}
