/*
 * Wraps NmeaCaster so each change to its source list, by adding, removing by handler or by id, or
 * clearing, is reported as a Sources change. Each override runs the base method first, so
 * listeners see the updated list.
 */
using System.ComponentModel;
using GisCore;
using GnssTool.NMEA;
using GnssTool.NMEA.Sources;
using System.Linq.Expressions;
using GisCore.Extensions;


namespace GpsPlugin
{
	internal class NmeaCasterNPC : NmeaCaster, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		#region ctr

		public NmeaCasterNPC()
			: base()
		{

		}

		public NmeaCasterNPC(SourceHandler[] sources)
			: base(sources)
		{
			PropertyChanged.Raise(() => Sources);
		}

		#endregion

		public override void AddSource(SourceHandler source)
		{
			base.AddSource(source);
			PropertyChanged.Raise(() => Sources);
		}

		public override void RemoveSource(SourceHandler source)
		{
			base.RemoveSource(source);
			PropertyChanged.Raise(() => Sources);
		}

		public override void RemoveSource(string id)
		{
			base.RemoveSource(id);
			PropertyChanged.Raise(() => Sources);
		}

		public override void ClearSources()
		{
			base.ClearSources();
			PropertyChanged.Raise(() => Sources);
		}
	}
}
