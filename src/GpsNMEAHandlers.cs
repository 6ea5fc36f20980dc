/*
 * Adapts the serial, file-replay, virtual and black-box source handlers for WPF binding by
 * overriding their state properties. Each setter stores the value through the base class first and
 * only then raises the change, so a listener that reads the property back sees the new value. A
 * Status change also raises IsPaused, IsRunning and IsStoped, so bindings on those flags re-read
 * them. The file and black-box handlers also copy their FileName into a shared GpsPluginProperties
 * object, which must be attached through Properties before FileName is assigned.
 */
using System;
using System.Linq.Expressions;
using GnssTool.NMEA;
using GnssTool.NMEA.Sources;
using System.ComponentModel;
using GisCore;
using GisCore.Extensions;
using SerialPortConfig = GnssTool.NMEA.Sources.SerialPortConfig;

namespace GpsPlugin
{
	/// <summary>
	/// Serial-port handler that adds change notification for IsEnabled and Status only; its
	/// constructors pass straight to the base class.
	/// </summary>
	internal class SerialSourceHandlerNPC : SerialSourceHandler, INotifyPropertyChanged
	{

		public override bool IsEnabled
		{
			get
			{
				return base.IsEnabled;
			}
			set
			{
				base.IsEnabled = value;
				PropertyChanged.Raise(() => IsEnabled);
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public SerialSourceHandlerNPC(string id, string port, int baudRate)
			: base(id, port, baudRate)
		{
		}

		public SerialSourceHandlerNPC(SerialPortConfig config)
			: base(config)
		{
		}

		public SerialSourceHandlerNPC(string id, SerialPortConfig config)
			: base(id, config)
		{
		}

		public override SourceHandlerStatus Status
		{
			get
			{
				return base.Status;
			}
			// Protected, so only the handler itself can change its state; every change then
			// notifies the three derived flags along with Status.
			protected set
			{
				base.Status = value;
				PropertyChanged.Raise(() => Status);
				PropertyChanged.Raise(() => IsPaused);
				PropertyChanged.Raise(() => IsRunning);
				PropertyChanged.Raise(() => IsStoped);
			}
		}
	}

	/// <summary>
	/// File-replay handler whose Progress, Period, Count and FileName are bindable, with the file
	/// name kept in step with the plugin properties.
	/// </summary>
	internal class FileSourceHandlerNPC : FileSourceHandler, INotifyPropertyChanged
	{
		/// <summary>
		/// Shared settings object that FileName writes through to; it is null until Properties is
		/// assigned.
		/// </summary>
		GpsPluginProperties _properties;

		#region Notify Property Changed
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(Expression<Func<object>> expression)
		{
			OnPropertyChanged(Property.GetPropertyName(expression));
		}

		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null) PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		public FileSourceHandlerNPC()
		{ }

		public FileSourceHandlerNPC(string fileName, int period, int count)
			: base(fileName, period, count)
		{ }

		public FileSourceHandlerNPC(string id, string fileName, int period, int count)
			: base(id, fileName, period, count)
		{ }

		public override bool IsEnabled
		{
			get
			{
				return base.IsEnabled;
			}
			set
			{
				base.IsEnabled = value;
				PropertyChanged.Raise(() => IsEnabled);
			}
		}

		public override SourceHandlerStatus Status
		{
			get
			{
				return base.Status;
			}
			protected set
			{
				base.Status = value;
				PropertyChanged.Raise(() => Status);
				PropertyChanged.Raise(() => IsPaused);
				PropertyChanged.Raise(() => IsRunning);
				PropertyChanged.Raise(() => IsStoped);
			}
		}

		public override double Progress
		{
			get
			{
				return base.Progress;
			}
			set
			{
				base.Progress = value;
				PropertyChanged.Raise(() => Progress);
			}
		}

		public GpsPluginProperties Properties
		{
			get
			{
				return _properties;
			}
			// Copies the stored name into the handler through the FileName setter, which writes
			// the same value back into the properties and raises FileName.
			set
			{
				_properties = value;
				FileName = _properties.NmeaFileName;
			}
		}

		public override string FileName
		{
			get
			{
				return base.FileName;
			}
			// Writes the name into _properties after the base, so assigning FileName before
			// Properties fails with a null reference.
			set
			{
				base.FileName = value;
				_properties.NmeaFileName = value;
				PropertyChanged.Raise(() => FileName);
			}
		}

		public override int Period
		{
			get
			{
				return base.Period;
			}
			set
			{
				base.Period = value;
				PropertyChanged.Raise(() => Period);
			}
		}

		public override int Count
		{
			get
			{
				return base.Count;
			}
			set
			{
				base.Count = value;
				PropertyChanged.Raise(() => Count);
			}
		}
	}

	/// <summary>
	/// Virtual source handler with the same IsEnabled and Status notification as the serial
	/// handler.
	/// </summary>
	internal class VirtualSourceHandlerNPC : VirtualSourceHandler, INotifyPropertyChanged
	{

		public override bool IsEnabled
		{
			get
			{
				return base.IsEnabled;
			}
			set
			{
				base.IsEnabled = value;
				PropertyChanged.Raise(() => IsEnabled);
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public VirtualSourceHandlerNPC()
			: base()
		{ }

		public VirtualSourceHandlerNPC(string name)
			: base(name)
		{ }

		public override SourceHandlerStatus Status
		{
			get
			{
				return base.Status;
			}
			protected set
			{
				base.Status = value;
				PropertyChanged.Raise(() => Status);
				PropertyChanged.Raise(() => IsPaused);
				PropertyChanged.Raise(() => IsRunning);
				PropertyChanged.Raise(() => IsStoped);
			}
		}
	}

	/// <summary>
	/// Black-box replay handler built on a caster, adding bindable Progress, SpeedFactor and
	/// FileName.
	/// </summary>
	internal class BlackBoxSourceHandlerNPC : BlackBoxSourceHandler, INotifyPropertyChanged
	{
		private NmeaCasterNPC caster;
		private GpsPluginProperties _properties;

		#region Notify Property Changed
		public event PropertyChangedEventHandler PropertyChanged;

		protected void OnPropertyChanged(Expression<Func<object>> expression)
		{
			OnPropertyChanged(Property.GetPropertyName(expression));
		}

		protected void OnPropertyChanged(string propertyName)
		{
			if (PropertyChanged != null) PropertyChanged.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		public BlackBoxSourceHandlerNPC(NmeaCasterNPC caster)
			: base(caster)
		{

		}		

		public override bool IsEnabled
		{
			get
			{
				return base.IsEnabled;
			}
			set
			{
				base.IsEnabled = value;
				PropertyChanged.Raise(() => IsEnabled);
			}
		}

		public override SourceHandlerStatus Status
		{
			get
			{
				return base.Status;
			}
			protected set
			{
				base.Status = value;
				PropertyChanged.Raise(() => Status);
				PropertyChanged.Raise(() => IsPaused);
				PropertyChanged.Raise(() => IsRunning);
				PropertyChanged.Raise(() => IsStoped);
			}
		}

		public override double Progress
		{
			get
			{
				return base.Progress;
			}
			set
			{
				base.Progress = value;
				PropertyChanged.Raise(() => Progress);
			}
		}

		public GpsPluginProperties Properties
		{
			get
			{
				return _properties;
			}
			// Same pattern as the file handler, but it reads and writes BlackBoxFileName instead
			// of NmeaFileName.
			set
			{
				_properties = value;
				FileName = _properties.BlackBoxFileName;
			}
		}

		public override string FileName
		{
			get
			{
				return base.FileName;
			}
			set
			{
				base.FileName = value;
				_properties.BlackBoxFileName = value;
				PropertyChanged.Raise(() => FileName);				
			}
		}
		public override int SpeedFactor
		{
			get
			{
				return base.SpeedFactor;
			}
			set
			{
				base.SpeedFactor = value;
				PropertyChanged.Raise(() => SpeedFactor);
			}
		}
	}
}
