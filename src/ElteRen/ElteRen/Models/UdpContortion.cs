/*
 * Supplies contortion state received over UDP in place of a sensor, and always reports itself as
 * available. Payloads of the ContortionEventArgs type are deserialized and stored as a whole, and
 * angle or contortion events are raised only for the fields that changed. Dispose detaches it from
 * the subscriber.
 */
using System;
using CladdCommon.Helper;
using ElteRen.Helper;
using ElteRen.Interfaces;
using Microsoft.Extensions.Logging;

namespace ElteRen.Models
{
	public sealed class UdpContortion : IProvideContortion
	{
		public bool HasContortion => true;
		/// <summary>
		/// These stay at zero, and the contortion at its default value, until the first matching
		/// payload arrives.
		/// </summary>
		public int HingeAngle { get; private set; }
		public int ScreenAngle { get; private set; }
		public Contortion Contortion { get; private set; }
		public string ContortionMessage => $"UDP: {Contortion}, Hinge: {HingeAngle}, Screen: {ScreenAngle}";

		public event EventHandler<ContortionEventArgs>? OnContortionChanged;
		public event EventHandler<ContortionEventArgs>? OnAngleChanged;

		private UdpSubscriber Subscriber { get; }

		public UdpContortion(UdpSubscriber subscriber)
		{
			LogHelper.Logger.LogInformation("Sourcing sensor data from UDP");
			subscriber.OnPayloadArrived += SubscriberOnOnPayloadArrived;
			Subscriber = subscriber;
		}

		private void SubscriberOnOnPayloadArrived(object? sender, UdpPayloadEventArgs e)
		{
			// Other payload types, and data that fails to deserialize, are ignored and leave the
			// state unchanged.
			if (e.Payload.Type != typeof(ContortionEventArgs) ||
				JsonHelper.ToObject<ContortionEventArgs>(e.Payload.Data) is not ContortionEventArgs obj)
			{
				return;
			}

			int prevHingeAngle = HingeAngle;
			int prevScreenAngle = ScreenAngle;
			Contortion prevContortion = Contortion;

			HingeAngle = obj.HingeAngle;
			ScreenAngle = obj.ScreenAngle;
			Contortion = obj.Contortion;

			if (prevHingeAngle != HingeAngle || prevScreenAngle != ScreenAngle)
			{
				LogHelper.Logger.LogInformation("UDP received new angles: HingeAngle {hinge}, ScreenAngle {screen}", HingeAngle, ScreenAngle);
				// The received args object is forwarded unchanged, not rebuilt from the stored
				// properties.
				OnAngleChanged?.Invoke(this, obj);
			}

			if (prevContortion != Contortion)
			{
				LogHelper.Logger.LogInformation("UDP received new contortion: {contortion}", Contortion);
				OnContortionChanged?.Invoke(this, obj);
			}
		}

		public void Dispose()
		{
			Subscriber.OnPayloadArrived -= SubscriberOnOnPayloadArrived;
		}
	}
}
