/*
 * Chooses the item template for a source list: a FileSourceHandlerNPC gets FileSourceTemplate, any
 * other non-null item gets SourceTemplate, and null gets no template. Either template property may
 * be null if it was never set.
 */
using System.Windows;
using System.Windows.Controls;
using GnssTool.NMEA;
using GisCore;

namespace GpsPlugin
{
    public class SourceListDataTemplateSelector : DataTemplateSelector
    {
        public DataTemplate SourceTemplate { get; set; }
        public DataTemplate FileSourceTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item != null)
            {
                if (item is FileSourceHandlerNPC)
                {
                    return FileSourceTemplate;
                }
                else
                {
                    return SourceTemplate;
                }
            }
            else return null;
        }
    }
}
