/*
 * Reads a hinge sensor through the Windows Sensor API, turns its hinge and screen angles into a
 * Contortion category and raises events when either changes. The private constructor finds the
 * sensor by a fixed ID, registers a nested event sink and applies report-interval and sensitivity
 * settings. Readings then arrive through that sink or through OnTimerElapsed, and both paths end
 * in ProcessNewData. The cached angles start at 90 and the contortion at Clamshell, and these keep
 * their starting values when no sensor is found.
 */
using System;
using System.Runtime.InteropServices;
using CladdCommon.Helper;
using ElteRen.Helper;
using ElteRen.Interfaces;
using Microsoft.Extensions.Logging;
using Vanara.PInvoke;
using static Vanara.PInvoke.Ole32;
using static Vanara.PInvoke.PortableDeviceApi;
using static Vanara.PInvoke.SensorsApi;

namespace ElteRen.Models
{
	public sealed class ContortionModel : TimerProviderBase, IProvideContortion
	{
		private readonly bool _notifyAngleChanges;

		/// <summary>
		/// False when the sensor lookup returned null or threw; the angles and contortion then keep
		/// their starting values.
		/// </summary>
		public bool HasContortion => _sensor != null;
		public int HingeAngle { get; private set; } = 90;
		public int ScreenAngle { get; private set; } = 90;
		public Contortion Contortion { get; private set; } = Contortion.Clamshell;
		public string ContortionMessage =>
			!HasContortion ? $"No sensor. Pretending contortion is {Contortion}" : $"{Contortion}, Hinge: {HingeAngle}, Screen: {ScreenAngle}";

		public event EventHandler<ContortionEventArgs>? OnContortionChanged;
		public event EventHandler<ContortionEventArgs>? OnAngleChanged;

		/// <summary>
		/// The private constructor runs first, so the sensor lookup and event sink registration
		/// happen before the angle-notification flag is stored.
		/// </summary>
		public ContortionModel(bool notifyAngleChanges) : this()
		{
			_notifyAngleChanges = notifyAngleChanges;
		}

		/// <summary>
		/// Any exception during lookup or setup is logged and swallowed, so construction does not
		/// fail; if it is thrown before GetSensorByID returns, _sensor stays null and HasContortion
		/// is false.
		/// </summary>
		private ContortionModel() : base(FRAMES_PER_SEC, USE_TIMER)
		{
			try
			{
				ISensorManager manager = new SensorManager();
				Guid sensorId = new Guid(HINGE_SENSOR_ID);
				_sensor = manager.GetSensorByID(ref sensorId);

				if (_sensor != null)
				{
					_sensorEventHandler = new SensorEventHandler(this);
					_sensor.SetEventSink(_sensorEventHandler);

					// Both settings go into one property bag and are applied together by a single
					// SetProperties call.
					IPortableDeviceValues sensorSettings = new PortableDeviceValues();
					SetSensorReportInterval(sensorSettings);
					SetSensorSensitivity(sensorSettings);

					// A result other than S_OK is only logged; the sensor and its event sink stay
					// in use.
					HRESULT setPropertiesResult = _sensor.SetProperties(sensorSettings, out IPortableDeviceValues propertyValues);
					if (setPropertiesResult != HRESULT.S_OK)
					{
						LogHelper.Logger.LogError("Unable to set sensor properties, HR = {hr}", setPropertiesResult);
					}
				}
			}
			catch (Exception sensorEx)
			{
				LogHelper.Logger.LogError("exception using sensor manager {e}", sensorEx.ToString());
			}
		}

		private static void SetSensorReportInterval(IPortableDeviceValues sensorPropertyValues)
		{
			PROPERTYKEY SENSOR_PROPERTY_CURRENT_REPORT_INTERVAL = new PROPERTYKEY(new Guid(SENSOR_PROPERTY_COMMON_GUID), SENSOR_PROPERTY_CURRENT_REPORT_INTERVAL_PID);
			_ = sensorPropertyValues.SetUnsignedIntegerValue(ref SENSOR_PROPERTY_CURRENT_REPORT_INTERVAL, SENSOR_REPORT_INTERVAL);
		}

		/// <summary>
		/// Sensitivity is passed as a nested collection: an inner bag maps the custom data field to
		/// SENSOR_SENSITIVITY, and that bag is stored as an IUnknown value under the sensitivity
		/// key.
		/// </summary>
		private static void SetSensorSensitivity(IPortableDeviceValues sensorPropertyValues)
		{
			PROPERTYKEY SENSOR_PROPERTY_SENSITIVITY = new PROPERTYKEY(new Guid(SENSOR_PROPERTY_COMMON_GUID), SENSOR_PROPERTY_SENSITIVITY_PID);
			IPortableDeviceValues sensitivity = new PortableDeviceValues();
			PROPERTYKEY SENSOR_DATA_TYPE_CUSTOM_VALUE1 =
				new PROPERTYKEY(new Guid(SENSOR_DATA_TYPE_CUSTOM_GUID), SENSOR_DATA_TYPE_CUSTOM_VALUE1_PID);
			_ = sensitivity.SetUnsignedIntegerValue(ref SENSOR_DATA_TYPE_CUSTOM_VALUE1, SENSOR_SENSITIVITY);
			_ = sensorPropertyValues.SetIUnknownValue(ref SENSOR_PROPERTY_SENSITIVITY, sensitivity);
		}

		/// <summary>
		/// Polls the sensor for its latest report when the base class calls it. A null report,
		/// including when no sensor exists, is ignored, and exceptions are logged only at debug
		/// level.
		/// </summary>
		protected override void OnTimerElapsed()
		{
			try
			{
				ISensorDataReport? newData = _sensor?.GetData();
				if (newData == null)
				{
					return;
				}

				ProcessNewData(newData);

				// The report is a COM object, so its runtime wrapper is released once its values
				// have been read.
				_ = Marshal.ReleaseComObject(newData);
			}
			catch (Exception e)
			{
				LogHelper.Logger.LogDebug("Exception fetching sensor data: {Exception}", e.ToString());
			}
		}

		/// <summary>
		/// Reads both angles from a report, stores them and raises events. A reading identical to
		/// the stored angles returns early with no events. If the hinge moves but stays in the same
		/// band, and angle notification is off, the stored angles change without any event.
		/// </summary>
		private void ProcessNewData(ISensorDataReport newData)
		{
			if (newData == null)
			{
				return;
			}

			// Instantiate a PropertyCollection object
			IPortableDeviceKeyCollection propertiesToRead = new PortableDeviceKeyCollection();
			PROPERTYKEY hingeKey = Sensors.SENSOR_DATA_TYPE_CUSTOM_VALUE1;
			PROPERTYKEY screenKey = Sensors.SENSOR_DATA_TYPE_CUSTOM_VALUE2;
			propertiesToRead.Add(ref hingeKey);
			propertiesToRead.Add(ref screenKey);

			// Grab Values from the sensor 
			IPortableDeviceValues sensorValues = newData.GetSensorValues(propertiesToRead);

			// Get the Screen Angle and the Hinge Angle values
			int hingeAngle = sensorValues.GetSignedIntegerValue(ref hingeKey);
			int screenAngle = sensorValues.GetSignedIntegerValue(ref screenKey);
			if (hingeAngle == HingeAngle && screenAngle == ScreenAngle)
			{
				return;
			}

			// Only larger jumps are logged: hinge 90 to 93 is stored but not logged, while 90 to
			// 96 exceeds the delta of 5 and is logged.
			if (Math.Abs(hingeAngle - HingeAngle) > ANGLE_LOGGING_DELTA || Math.Abs(screenAngle - ScreenAngle) > ANGLE_LOGGING_DELTA)
			{
				LogHelper.Logger.LogInformation("New angles detected: Hinge {Hinge}, Screen {Screen}", hingeAngle, screenAngle);
			}

			HingeAngle = hingeAngle;
			ScreenAngle = screenAngle;
			Contortion newContortion = GetContortion(hingeAngle);
			// Compares with the contortion stored from the previous reading, which is replaced
			// only inside the notifyContortion branch below.
			bool notifyContortion = Contortion != newContortion;
			bool notifyAngles = _notifyAngleChanges || FeatureToggles.Instance.IsFeatureEnabled(FeatureToggles.Feature.HeadlessPublishOrientation);

			if (notifyAngles)
			{
				// The angle event is raised before the contortion is updated, so its Contortion
				// field holds the previous category while its angles are the new ones.
				OnAngleChanged?.Invoke(this, new ContortionEventArgs(Contortion, ScreenAngle, HingeAngle));
			}

			if (notifyContortion)
			{
				Contortion = newContortion;

				LogHelper.Logger.LogInformation("Contortion changed: {Contortion}", Contortion);
				OnContortionChanged?.Invoke(this, new ContortionEventArgs(Contortion, ScreenAngle, HingeAngle));
			}
		}

		/// <summary>
		/// Upper bounds are inclusive: 5 gives Closed, 6 and 180 give Clamshell, 181 and 355 give
		/// Tent, and 356 or more gives Tablet; negative values fall into Closed.
		/// </summary>
		private static Contortion GetContortion(int hingeAngle)
		{
			return hingeAngle switch
			{
				<= CLOSED_MAX_ANGLE => Contortion.Closed,
				<= CLAMSHELL_MAX_ANGLE => Contortion.Clamshell,
				<= TENT_MAX_ANGLE => Contortion.Tent,
				_ => Contortion.Tablet
			};
		}

		/// <summary>
		/// Checks for the hinge sensor without building a model, using its own sensor manager; any
		/// exception counts as unsupported.
		/// </summary>
		public static bool IsContortionSupported()
		{
			try
			{
				ISensorManager manager = new SensorManager();

				Guid sensorId = new Guid(HINGE_SENSOR_ID);
				return manager.GetSensorByID(ref sensorId) != null;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// COM event sink registered on the sensor. Only data updates are acted on; the other
		/// callbacks just return S_OK.
		/// </summary>
		private sealed class SensorEventHandler : ISensorEvents
		{
			private readonly ContortionModel _model;
			public SensorEventHandler(ContortionModel model)
			{
				_model = model;
			}

			public HRESULT OnStateChanged(ISensor pSensor, SensorState state)
			{
				return HRESULT.S_OK;
			}

			/// <summary>
			/// Sends the pushed report through the same ProcessNewData path as polling, then
			/// releases the report's COM wrapper.
			/// </summary>
			public HRESULT OnDataUpdated(ISensor pSensor, ISensorDataReport pNewData)
			{
				_model.ProcessNewData(pNewData);

				if (pNewData != null)
				{
					_ = Marshal.ReleaseComObject(pNewData);
				}

				return HRESULT.S_OK;
			}

			public HRESULT OnEvent(ISensor pSensor, in Guid eventID, IPortableDeviceValues pEventData)
			{
				return HRESULT.S_OK;
			}

			public HRESULT OnLeave(in Guid ID)
			{
				return HRESULT.S_OK;
			}
		}

		/// <summary>
		/// Both values go straight to the TimerProviderBase constructor.
		/// </summary>
		private const int FRAMES_PER_SEC = 10;
		private const bool USE_TIMER = false;
		private const string HINGE_SENSOR_ID = @"020b0000-0000-0000-0000-000000000000";  //  Hinge value sensor unique ID

		/// <summary>
		/// Band limits used by GetContortion, each one inclusive.
		/// </summary>
		private const int CLOSED_MAX_ANGLE = 5;       // 0 - 5: closed (typ, values seen include 1 and 2)
		private const int CLAMSHELL_MAX_ANGLE = 180;  // 5 - 180: Clamshell
		private const int TENT_MAX_ANGLE = 355;       // 180 - 355: Tent mode

		/// <summary>
		/// A reading is logged only when either angle changes by more than this amount.
		/// </summary>
		private const int ANGLE_LOGGING_DELTA = 5;

		private const string SENSOR_PROPERTY_COMMON_GUID = "7F8383EC-D3EC-495C-A8CF-B8BBE85C2920";
		private const uint SENSOR_PROPERTY_CURRENT_REPORT_INTERVAL_PID = 13;
		private const uint SENSOR_PROPERTY_SENSITIVITY_PID = 14;
		private const string SENSOR_DATA_TYPE_CUSTOM_GUID = "b14c764f-07cf-41e8-9d82-ebe3d0776a6f";
		private const uint SENSOR_DATA_TYPE_CUSTOM_VALUE1_PID = 7;
		private const uint SENSOR_REPORT_INTERVAL = 50;
		private const uint SENSOR_SENSITIVITY = 1;

		private readonly SensorEventHandler? _sensorEventHandler;
		private readonly ISensor? _sensor;
	}
}
