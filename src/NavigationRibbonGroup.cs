/*
 * Registers an empty ribbon group at index 0 of the HomeRibbonTab path. Its Name is the class
 * name, the same segment StartGpsCommandBtn uses in its registration path to place its button
 * inside this group.
 */
using System.Windows;

using GisCore;
using GisCore.Properties;
using GisCore.SettingsManager;

using Telerik.Windows.Controls;

namespace GpsPlugin
{
    public class NavigationRibbonGroup : MenuControl
    {
        protected override MenuControlRegistration GetRegistration()
        {
            return new MenuControlRegistration
                       {
                           Path = "HomeRibbonTab",
                           Index = 0,
                           MenuType = MenuControlType.Ribbon
                       };
        }

        protected override FrameworkElement GetRegistrationControl()
        {
            return new RadRibbonGroup
            {
                Name = GetType().Name,
                Header = "Navigace",
                Icon = null
            };
        }
    }
}
