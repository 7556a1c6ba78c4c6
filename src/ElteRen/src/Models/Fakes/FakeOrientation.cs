/*
 * Stands in for a real orientation sensor. At construction, and on each tick of the base timer at
 * one frame per second, it reloads the simple orientation and the display orientation from two
 * separate feature toggles. Each value raises its own event only when its own load reports
 * success, so one can change while the other stays as it was. Subscribers read the same values
 * through the properties that the events report.
 */
using System;
using System.Linq;
using CladdCommon.Helper;
using ElteRen.Interfaces;
using Windows.Devices.Sensors;
using static CladdCommon.Helper.FeatureToggles.Feature;
using TimerProviderBase = ElteRen.Helper.TimerProviderBase;

namespace ElteRen.Models.Fakes;

/// <summary>
///     Presents fake orientation information obtained from APO registry keys
/// </summary>
public class FakeOrientation : TimerProviderBase, IProvideOrientation
{
	private const int FRAMES_PER_SEC = 1;

	public event EventHandler<OrientationEventArgs>?        OnOrientationChanged;
	public event EventHandler<DisplayOrientationEventArgs>? OnDisplayOrientationChanged;

	public SimpleOrientation CurrentOrientation { get; private set; }
	public DisplayOrientation DisplayOrientation { get; private set; }

	public bool   HasOrientationSensor  => true;
	public string OrientationMessage    => $"Fake: {CurrentOrientation}";
	public string DisplayOrientationMessage => $"Fake: {DisplayOrientation}";

	/// <summary>
	/// Both values are loaded before the constructor returns, so no handler can be attached yet;
	/// the starting state is visible only through the properties.
	/// </summary>
	public FakeOrientation() : base(FRAMES_PER_SEC)
	{
		SetOrientationFromRegistry();
		SetDisplayOrientationFromRegistry();
	}


	protected override void OnTimerElapsed()
	{
		SetOrientationFromRegistry();
		SetDisplayOrientationFromRegistry();
	}

	private void SetOrientationFromRegistry()
	{
		// The accessor pair lets the toggle helper read CurrentOrientation and write it through
		// the private setter; the event then carries the value as it stands after the load.
		if (FeatureToggles.SetPropertyFromFeatureToggle<SimpleOrientation>(
			new PropertyAccessor<SimpleOrientation>(o => CurrentOrientation = o, () => CurrentOrientation), FakeOrientationValue))
			OnOrientationChanged?.Invoke(this, new OrientationEventArgs(CurrentOrientation));
	}

	private void SetDisplayOrientationFromRegistry()
	{
		if (FeatureToggles.SetPropertyFromFeatureToggle<DisplayOrientation>(
			new PropertyAccessor<DisplayOrientation>(o => DisplayOrientation = o, () => DisplayOrientation), FakeDisplayOrientationValue))
			OnDisplayOrientationChanged?.Invoke(this, new DisplayOrientationEventArgs(DisplayOrientation));
	}
}
