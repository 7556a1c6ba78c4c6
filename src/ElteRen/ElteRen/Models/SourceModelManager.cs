/*
 * Registers the sensor-source models in the host's dependency container and, when a UDP publish
 * target is configured, forwards their change events over UDP. AddServicesToHost runs while the
 * host is being built and uses feature toggles to choose real, fake or UDP-fed implementations.
 * CreateAndStart must run after the host exists; it resolves each singleton so the initial state
 * can be logged, and then builds the manager that subscribes to events. Dispose detaches those
 * handlers and disposes the resolved services in a fixed order.
 */
using System;
using System.Net;
using CladdCommon.Helper;
using CladdCommon.Interfaces;
using CladdCoreAudioExtensions.Helper;
using CladdCoreAudioExtensions.Interfaces;
using CladdCoreAudioExtensions.Models;
using ElteRen.Helper;
using ElteRen.Interfaces;
using ElteRen.Models.Fakes;
using ElteRen.Models.UseCase;
using CladdCommon.Logging;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ElteRen.Models
{
	public sealed class SourceModelManager : IDisposable
	{
		/// <summary>
		/// Null unless the UdpPublish toggle is set; in that case OnChanged sends nothing.
		/// </summary>
		private UdpPublisher? UdpPublisher { get; }

		private SourceModelManager()
		{
			string? ip = FeatureToggles.Instance.GetFeatureValue(FeatureToggles.Feature.UdpPublish);
			if (ip != null)
			{
				string[] ipPort = ip.Split(":");
				// The value must split into exactly two parts on ':' with a numeric port; a value
				// with no colon, with two colons, or with a non-numeric port throws.
				if (ipPort.Length != 2 || !int.TryParse(ipPort[1], out int port))
				{
					throw new InvalidOperationException("Malformed IP. Should be in the form <host ip>:<port>\nProvided: " + ip);
				}

				UdpPublisher = new UdpPublisher(ipPort[0], port);
				IProvideOrientation orientation = HostHelper.AppHost.Services.GetRequiredService<IProvideOrientation>();
				IProvideContortion contortion = HostHelper.AppHost.Services.GetRequiredService<IProvideContortion>();

				// Each subscription is followed by one immediate send of the current value, so a
				// listener gets the starting state without waiting for a change.
				orientation.OnOrientationChanged += OnChanged;
				OnChanged(this, new OrientationEventArgs(orientation.CurrentOrientation));

				orientation.OnDisplayOrientationChanged += OnChanged;
				OnChanged(this, new DisplayOrientationEventArgs(orientation.DisplayOrientation));

				contortion.OnContortionChanged += OnChanged;
				// Contortion and angle events share one handler, so a reading that changes both is
				// sent twice.
				contortion.OnAngleChanged += OnChanged;
				OnChanged(this, new ContortionEventArgs(contortion.Contortion, contortion.ScreenAngle, contortion.HingeAngle));
			}
		}

		/// <summary>
		/// Every subscribed event type arrives here and is passed to the publisher as its EventArgs
		/// instance.
		/// </summary>
		private void OnChanged(object? sender, EventArgs e)
		{
			UdpPublisher?.Send(e);
		}

		/// <summary>
		/// Registration alone creates no model instances; the container builds each singleton
		/// lazily on first resolution.
		/// </summary>
		public static void AddServicesToHost(HostBuilderContext hostContext, IServiceCollection services, bool isHeadless = false)
		{
			services.AddLogging(builder => RotatingFileLoggerProvider.AddLoggingToHost(builder, hostContext, LogLevel.Information));

			services.AddSingleton<ICLMMDeviceEnumerator, LANVIVEXDeviceEnumerator>();
			services.AddSingleton<AudioDeviceNotificationClient>();
			services.AddSingleton<DeviceManager<ApoDevice>>();

			services.AddSingleton<IDataStore, RegistryDataStore>();

			UdpSubscriber? subscriber = null;
			string? udpSubscribeFeatureValue = FeatureToggles.Instance.GetFeatureValue(FeatureToggles.Feature.UdpSubscribe);
			if (udpSubscribeFeatureValue != null)
			{
				// int.Parse throws on a non-numeric value. One subscriber, listening on all local
				// addresses, is shared by the orientation and contortion models.
				subscriber = new UdpSubscriber(IPAddress.Any, int.Parse(udpSubscribeFeatureValue));
			}

			AddVoipModel(services);
			AddOrientationModel(services, subscriber);
			AddContortionModel(services, subscriber, isHeadless);

			services.AddSingleton<UseCaseSelector>();
		}

		private static void AddVoipModel(IServiceCollection services)
		{
			// Any non-null UnconditionalVoip value selects the fake detector; the real one is used
			// only when the toggle is absent.
			string? unconditionalVoip = FeatureToggles.Instance.GetFeatureValue(FeatureToggles.Feature.UnconditionalVoip);
			if (unconditionalVoip != null)
			{
				services.AddSingleton<IProvideVoipDetection, FakeVoipDetectionModel>();
			}
			else
			{
				services.AddSingleton<IProvideVoipDetection, VoipDetectionModel>();
			}
		}

		/// <summary>
		/// Order of precedence: a UDP subscriber first, then the OverrideContortion toggle, then
		/// the sensor-backed ContortionModel.
		/// </summary>
		private static void AddContortionModel(IServiceCollection services, UdpSubscriber? subscriber, bool isHeadless)
		{
			if (subscriber != null)
			{
				services.AddSingleton<IProvideContortion>(x => new UdpContortion(subscriber));
			}
			else
			{
				string? overrideContortion = FeatureToggles.Instance.GetFeatureValue(FeatureToggles.Feature.OverrideContortion);
				if (overrideContortion != null)
				{
					services.AddSingleton<IProvideContortion, FakeContortion>();
					return;
				}

				string? udpPublishFeatureValue = FeatureToggles.Instance.GetFeatureValue(FeatureToggles.Feature.UdpPublish);
				// False only when headless with no UdpPublish value; ContortionModel can still
				// enable angle events through its own feature-toggle check.
				bool notifyAngles = !isHeadless || udpPublishFeatureValue != null;

				services.AddSingleton<IProvideContortion>(x => new ContortionModel(notifyAngles));
			}
		}

		/// <summary>
		/// Same precedence as for contortion: a UDP subscriber first, then either orientation
		/// override toggle selecting FakeOrientation, then OrientationModel.
		/// </summary>
		private static void AddOrientationModel(IServiceCollection services, UdpSubscriber? subscriber)
		{
			if (subscriber != null)
			{
				services.AddSingleton<IProvideOrientation>(x => new UdpOrientation(subscriber));
			}
			else
			{
				string? overrideOrientation = FeatureToggles.Instance.GetFeatureValue(FeatureToggles.Feature.OverrideOrientation);
				string? onOrientationOverride = FeatureToggles.Instance.GetFeatureValue(FeatureToggles.Feature.OnOrientationOverride);
				if (overrideOrientation != null || onOrientationOverride != null)
				{
					services.AddSingleton<IProvideOrientation, FakeOrientation>();
				}
				else
				{
					services.AddSingleton<IProvideOrientation, OrientationModel>();
				}
			}
		}

		/// <summary>
		/// Resolves services from HostHelper.AppHost, so it must be called after the host has been
		/// built.
		/// </summary>
		public static SourceModelManager CreateAndStart()
		{
			// Force instantiation of each model so initial conditions can be logged
			IProvideVoipDetection voip = HostHelper.AppHost.Services.GetRequiredService<IProvideVoipDetection>();
			IProvideOrientation orientation = HostHelper.AppHost.Services.GetRequiredService<IProvideOrientation>();
			IProvideContortion contortion = HostHelper.AppHost.Services.GetRequiredService<IProvideContortion>();

			string newline = Environment.NewLine;
			LogHelper.Logger.LogInformation("Initial conditions:{nl}Contortion: {Contortion}{nl}Orientation: {Orientation}{nl}Display Orientation: {DisplayOrientation}{nl}Voip: {Voip}",
				newline, contortion.ContortionMessage, newline, orientation.OrientationMessage, newline, orientation.DisplayOrientationMessage, newline, voip.VoipAppsMessage);

			// Resolved only so that it gets constructed; the container keeps the instance, and
			// Dispose disposes it later.
			_ = HostHelper.AppHost.Services.GetRequiredService<UseCaseSelector>();

			return new SourceModelManager();
		}

		/// <summary>
		/// Resolves the same singletons again, detaches the handlers and disposes them.
		/// UseCaseSelector goes first and the device manager last; removing a handler that was
		/// never added does nothing when UDP publishing is off.
		/// </summary>
		public void Dispose()
		{
			HostHelper.AppHost.Services.GetRequiredService<UseCaseSelector>().Dispose();
			HostHelper.AppHost.Services.GetRequiredService<IProvideVoipDetection>().Dispose();

			IProvideContortion contortion = HostHelper.AppHost.Services.GetRequiredService<IProvideContortion>();
			contortion.OnContortionChanged -= OnChanged;
			contortion.OnAngleChanged -= OnChanged;
			contortion.Dispose();

			IProvideOrientation orientation = HostHelper.AppHost.Services.GetRequiredService<IProvideOrientation>();
			orientation.OnOrientationChanged -= OnChanged;
			orientation.OnDisplayOrientationChanged -= OnChanged;
			orientation.Dispose();

			HostHelper.AppHost.Services.GetRequiredService<DeviceManager<ApoDevice>>().Dispose();
		}
	}
}
