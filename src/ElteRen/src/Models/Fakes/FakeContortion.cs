/*
 * Stands in for a real contortion sensor. At construction, and then on each one-second tick of the
 * base timer, it reloads the contortion value from the FakeContortionValue feature toggle. When
 * that load reports success, it draws new random hinge and screen angles and raises both change
 * events.
 */
using System;
using System.Linq;
using CladdCommon.Helper;
using ElteRen.Helper;
using ElteRen.Interfaces;
using Windows.Devices.Sensors;
using static CladdCommon.Helper.FeatureToggles.Feature;

namespace ElteRen.Models.Fakes;

/// <summary>
///     Presents fake contortion information obtained from APO registry keys, with random hinge and screen angles
/// </summary>
public sealed class FakeContortion : TimerProviderBase, IProvideContortion
{
	// Fake data updates once every second
	private const double FRAMES_PER_SEC = 1.0;

	public bool HasContortion                   => true;
	public int  HingeAngle        { get; private set; }
	public int  ScreenAngle        { get; private set; }
	public Contortion        Contortion               { get; private set; }
	public string            ContortionMessage        => $"Fake: {Contortion}, Hinge: {HingeAngle}, Screen: {ScreenAngle}";
	public event EventHandler<ContortionEventArgs>? OnContortionChanged;
	public event EventHandler<ContortionEventArgs>? OnAngleChanged;

	public FakeContortion() : base(FRAMES_PER_SEC)
	{
		SetValueFromRegistry();
	}

	protected override void OnTimerElapsed()
	{
		SetValueFromRegistry();
	}

	private void SetValueFromRegistry()
	{
		// The accessor pair lets the toggle helper read the current Contortion and write it
		// through the private setter; angles and events follow only when the call returns true.
		if (FeatureToggles.SetPropertyFromFeatureToggle<Contortion>(new PropertyAccessor<Contortion>(o => Contortion = o, () => Contortion), FakeContortionValue))
		{
			// Next(361) gives a whole number from 0 to 360 inclusive, and each angle is drawn on
			// its own.
			HingeAngle = Random.Shared.Next(361);
			ScreenAngle = Random.Shared.Next(361);

			// Both events receive the same args instance, so OnAngleChanged never fires without
			// OnContortionChanged.
			var args = new ContortionEventArgs(Contortion, ScreenAngle, HingeAngle);
			OnContortionChanged?.Invoke(this, args);
			OnAngleChanged?.Invoke(this, args);
		}
	}
}
