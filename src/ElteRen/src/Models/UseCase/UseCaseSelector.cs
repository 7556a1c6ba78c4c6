/*
 * Keeps each enabled playback device's registry tunings in step with the use case matching current
 * conditions. Changes in VoIP apps, orientation, display orientation and contortion, resume from
 * sleep, and a one-second timer all queue a debounced write on a single executor thread. Device
 * changes first rebuild UseCaseOptions. Each write runs only for the master user. It picks a use
 * case per device, writes its tunings unless unchanged, records the result in
 * DeviceIdToActiveUseCaseMap and raises UseCasesChanged when that map differs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using CladdCommon.Helper;
using CladdCoreAudioExtensions.Models;
using CladdCoreAudioExtensions.Enums;
using CladdCoreAudioExtensions.Events;
using CladdCoreAudioExtensions.Helper;
using CladdCoreAudioExtensions.Interfaces;
using ElteRen.Events;
using ElteRen.Helper;
using ElteRen.Interfaces;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi.Interfaces;

namespace ElteRen.Models.UseCase;

/// <summary>
///     Watches for changes to conditions that change the currently active use case, and applies the new use case when the conditions change.
/// </summary>
public sealed class UseCaseSelector : TimerProviderBase
{
	private const double FRAME_RATE = 1.0;
	/// <summary>
	/// Staging folder for INI files, consulted only when only administrators and the system can put
	/// files there.
	/// </summary>
	private const string TEMP_DIR = @"c:\temp\";
	private const int DEBOUNCE_TIME_MS = 100;

	#region Injected Dependencies
	// Models
	private readonly IProvideVoipDetection      _voipModel;
	private readonly IProvideOrientation        _orientationModel;
	private readonly IProvideContortion         _contortionModel;
	
	// AudioDevice
	private readonly ICLMMDeviceEnumerator                      _deviceEnumerator;
	private readonly DeviceManager<ApoDevice>                   _deviceManager;
	/// <summary>
	/// Runs every tuning write; it is bound to _cts, which Dispose releases.
	/// </summary>
	private readonly SingleThreadExecutor                       _writeTuningsExecutor;
	#endregion

	public UseCaseOptions UseCaseOptions { get; private set; }
	private readonly CancellationTokenSource _cts = new ();
	private readonly PowerManagementHelper _powerManagementHelper;

	/// <summary>
	/// Last use case chosen per device id; null means no use case matched, and devices skipped as
	/// Locked are absent from the map.
	/// </summary>
	public Dictionary<string, UseCase?> DeviceIdToActiveUseCaseMap { get; private set; } 
		= new Dictionary<string, UseCase?>();

	/// <summary>
	/// Null until the first master check has run; afterwards it holds the last result, which is
	/// reused when no active user can be found.
	/// </summary>
	private bool? CachedIsMasterTelvevex { get; set; }

	public event EventHandler<UseCasesChangedEventArgs>? UseCasesChanged;

	/// <summary>
	/// The timer is created stopped and started only at the end, so a tick cannot queue a write
	/// before the executor, options and subscriptions exist.
	/// </summary>
	public UseCaseSelector(
		IProvideVoipDetection voipModel,
		IProvideOrientation orientationModel,
		IProvideContortion contortionModel,
		DeviceManager<ApoDevice> deviceManager) : 
		base(FRAME_RATE, startNow:false)
	{
		_voipModel = voipModel;
		_orientationModel = orientationModel;
		_contortionModel = contortionModel;
		_deviceManager = deviceManager;

		// _deviceManager must already be assigned, because loading options lists playback devices
		// and may delete their tunings.
		UseCaseOptions = GetCurrentUseCaseOptions();

		_deviceEnumerator = deviceManager.DeviceEnumerator;

		_writeTuningsExecutor = new SingleThreadExecutor(_cts.Token);

		// Queues an initial write so devices get tunings without waiting for the first event or
		// tick.
		QueueWriteUseCaseForDevices();

		// Subscribe to events from the models
		voipModel.VoipAppsChanged				+= ConditionsChanged;
		orientationModel.OnOrientationChanged	+= ConditionsChanged;
		orientationModel.OnDisplayOrientationChanged	+= ConditionsChanged;
		contortionModel.OnContortionChanged		+= ConditionsChanged;
		deviceManager.DeviceChanged				+= DeviceChanged;
		_powerManagementHelper = new PowerManagementHelper(OnPowerEvent);

		StartTimer(); 
	}

	private void OnPowerEvent(PowerManagementHelper.PowerEvent powerEvent)
	{
		LogHelper.Logger.LogInformation("OnPowerEvent = {e}", powerEvent);
		// Only Resume triggers a rewrite; other power events are just logged.
		if (powerEvent == PowerManagementHelper.PowerEvent.Resume)
			QueueWriteUseCaseForDevices();
	}

	private UseCaseOptions GetCurrentUseCaseOptions()
	{

		// Check for TELVEVEX config file override in either the directory indicated by the feature toggle,
		// the current TELVEVEX installation directory, or a staging directory (typically c:\temp) that only administrators can write to.
		// If a TELVEVEX override config file isn't found, see if an APO config file exists in the registry related to any connected APO devices,
		// otherwise fall back to an empty collection of UseCases.
		var ucoDynamic = UseCaseOptions.FromSingleIniOrDirectoryOfInis(FeatureToggles.Instance.GetFeatureValue(FeatureToggles.Feature.UseCaseConfigFile)) ??
						 UseCaseOptions.FromSingleIniOrDirectoryOfInis(AppContext.BaseDirectory) ??
						 (IsWritableOnlyByAdministrators(TEMP_DIR) ? UseCaseOptions.FromSingleIniOrDirectoryOfInis(TEMP_DIR) : null) ??
						 UseCaseOptions.FromRegistry(_deviceManager.GetPlaybackDevices()) ??
						 UseCaseOptions.Empty();

		//Remove any use-case tunings written to devices in the Registry that are not contained in this ucoDynamic
		foreach (var dev in GetCirrusDevices())
		{
			// Tunings are deleted from devices whose form factor no use case lists; with Empty
			// options, this applies to every device.
			if (!ucoDynamic.UseCases.Exists(uc => uc.Endpoints.Contains(dev.FormFactor)))
				ApoHelper.DeleteTunings(dev, false);
		}
		
		return ucoDynamic;
	}

	/// <summary>
	///     Whether only administrators and the system can put files in the folder, so that use cases found there may be written to the devices.
	/// </summary>
	private static bool IsWritableOnlyByAdministrators(string folder)
	{
		// A missing folder counts as not admin-only, so the temp source is skipped.
		if (!Directory.Exists(folder))
			return false;

		if (!OperatingSystem.IsWindows())
			return (File.GetUnixFileMode(folder) & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite)) == 0;

		static bool IsAdministratorOrSystem(IdentityReference? identity) => identity is SecurityIdentifier sid
			&& (sid.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid) || sid.IsWellKnown(WellKnownSidType.LocalSystemSid));

		// Requires an Administrators or LocalSystem owner; a null owner fails the type test. Every
		// explicit and inherited rule must be a deny rule, be inherit-only (which does not apply
		// to the folder itself), grant none of create-files, change-permissions or take-ownership,
		// or belong to Administrators or LocalSystem. For example, an Allow rule giving Users
		// CreateFiles makes this false.
		var security = new DirectoryInfo(folder).GetAccessControl();
		return IsAdministratorOrSystem(security.GetOwner(typeof(SecurityIdentifier)))
			&& security.GetAccessRules(true, true, typeof(SecurityIdentifier)).OfType<FileSystemAccessRule>().All(rule =>
				rule.AccessControlType == AccessControlType.Deny
				|| rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly)
				|| (rule.FileSystemRights & (FileSystemRights.CreateFiles | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)) == 0
				|| IsAdministratorOrSystem(rule.IdentityReference));
	}

	private void ConditionsChanged(object? sender, EventArgs e)
	{
		QueueWriteUseCaseForDevices();
	}

	private void DeviceChanged(object? sender, DeviceEventArgs e)
	{
		// Options are reloaded before the write is queued, so registry INIs of newly attached
		// devices take part in the next match.
		UseCaseOptions = GetCurrentUseCaseOptions();
		ConditionsChanged(sender, e);
	}

	private void QueueWriteUseCaseForDevices(bool logWhenSkipWriting = true)
	{
		// All triggers share one named debounce with a 100 ms window on the single executor, so
		// writes never run on the event raiser's thread.
		_writeTuningsExecutor.QueueNamedDebounce(_ => WriteUseCaseForDevices(logWhenSkipWriting), DEBOUNCE_TIME_MS);
	}

	private void WriteUseCaseForDevices(bool logWhenSkipWriting)
	{
		try
		{
			if (ShouldSkipWritingTunings())
				return;

			var newUseCaseMap = new Dictionary<string, UseCase?>();

			foreach (var device in GetCirrusDevices())
			{
				// A Locked blocker skips the device completely, leaving it out of the new map.
				var telvevexBlockerStatus = ApoHelper.GetTelvevexBlockerStatus(device);
				if (telvevexBlockerStatus == ApoHelper.TelvevexBlockerStatus.Locked)
				{
					LogHelper.Logger.LogWarning("Use-cases not written for device {device}: telvevexBlocker {cbStatus}", device.Id, telvevexBlockerStatus);
					continue;
				}

				// The chosen use case is recorded even when it is null, so "no match" is reported
				// in the map and the log.
				var newUseCase = GetUseCaseForCurrentConditions(device);
				newUseCaseMap[device.Id] = newUseCase;

				// Writing is skipped for a null use case, or when the blocker is not Unlocked and
				// the device already has an equal use case. An Unlocked blocker forces a rewrite
				// even when nothing changed.
				if (newUseCase is null
				    || (telvevexBlockerStatus != ApoHelper.TelvevexBlockerStatus.Unlocked
				        && DeviceIdToActiveUseCaseMap.TryGetValue(device.Id,out var currentUseCase) && Equals(currentUseCase, newUseCase)))
				{
					if (logWhenSkipWriting)
						LogHelper.Logger.LogInformation("Skip writing of use case: {uc}", newUseCase?.Name);
					continue;
				}

				WriteUseCaseToRegistry(device, newUseCase);

				// The blocker is reset only after a write attempt, not when the write was skipped.
				ApoHelper.ResetTelvevexBlocker(device);
			}

			// The map is replaced and UseCasesChanged raised only when some device's entry
			// differs, so routine timer passes produce no event.
			if (!DictionaryHelper.DictionariesEqual(newUseCaseMap, DeviceIdToActiveUseCaseMap))
			{
				DeviceIdToActiveUseCaseMap = newUseCaseMap;
				var newLine = Environment.NewLine;
				var currentStateString = DeviceIdUseCaseMapToString;
				LogHelper.Logger.LogInformation("UseCases changed:{nl}{UseCases}", newLine, currentStateString);
				LogHelper.ToEventViewer("TELVEVEX:" + newLine + currentStateString);
				UseCasesChanged?.Invoke(this, new UseCasesChangedEventArgs(DeviceIdToActiveUseCaseMap));
			}
		}
		catch (Exception e)
		{
			// Any exception aborts the rest of this pass but leaves the executor running for later
			// triggers.
			LogHelper.Logger.LogError(e, "Catastrophic failure in writing use cases");
		}
	}

	private IEnumerable<ApoDevice> GetCirrusDevices() => _deviceManager.GetPlaybackDevices().Where(device => device.IsCirrusApoEnabled);
	

	private static void WriteUseCaseToRegistry(IDevice device, UseCase newUseCase)
	{
		try
		{
			// Write the base tunings for each FX type
			ApoHelper.WriteTuning(device, FxType.Efx, AudioSignalProcessingMode.Default, newUseCase.EfxTuning, newUseCase.Directory);
			ApoHelper.WriteTuning(device, FxType.Mfx, AudioSignalProcessingMode.Default, newUseCase.MfxDefaultTuning, newUseCase.Directory);
			ApoHelper.WriteTuning(device, FxType.Mfx, AudioSignalProcessingMode.Movie, newUseCase.MfxMediaTuning, newUseCase.Directory);
		}
		catch (Exception e)
		{
			LogHelper.Logger.LogError("Exception writing use-case: {e}", e.Message);
		}
	}

	private UseCase? GetUseCaseForCurrentConditions(IDevice device)
	{
		// Conditions are read fresh from the models on each call, not from the event that
		// triggered the write.
		var voipModels      = _voipModel.GetCurrentVoipAppModels();    // The VoIP apps currently running, with their processes and devices.
		var contortion      = _contortionModel.Contortion;            // The current contortion state of the device.
		var currentOrientation    = _orientationModel.CurrentOrientation;    // The current orientation of the device.
		var currentDispOrientation    = _orientationModel.DisplayOrientation;    // The current display orientation of the device.
		var systemHasRecordingDevice = _deviceManager.GetRecordingDevices().Any();

		var useCase = UseCaseOptions.GetFirstMatch(device, voipModels, contortion, currentOrientation, currentDispOrientation, systemHasRecordingDevice);
		if (useCase == null)
		{
			var newLine = Environment.NewLine;
			LogHelper.Logger.LogError("Found no use case for {device} matching conditions:" +
				"{nl}processes: {procs}" +
				"{nl}contortion: {contort}" +
				"{nl}orientation: {orient}" +
				"{nl}display orientation: {do}" +
				"{nl}recording dev: {recording}",
				device.FriendlyName,
				newLine, voipModels,
				newLine, contortion,
				newLine, currentOrientation,
				newLine, currentDispOrientation,
				newLine, systemHasRecordingDevice);
		}

		return useCase;
	}

	protected override void OnTimerElapsed()
	{
		// Regular re-evaluation lets changes with no event still take effect; such changes include
		// blocker state, master user, and app recording devices.
		QueueWriteUseCaseForDevices(false); //We're expecting writes in a regular interval, so don't bother logging
	}

	protected override void Dispose(bool disposing)
	{
		// Unsubscribing stops new writes from being queued before the executor and its token
		// source are released.
		base.Dispose(disposing);
		if (!disposing) return; // No need to continue if unmanaged resources are being cleaned up.

		_voipModel.VoipAppsChanged -= ConditionsChanged;
		_orientationModel.OnOrientationChanged -= ConditionsChanged;
		_orientationModel.OnDisplayOrientationChanged -= ConditionsChanged;
		_contortionModel.OnContortionChanged -= ConditionsChanged;
		_deviceManager.DeviceChanged -= DeviceChanged;
		_powerManagementHelper.Dispose();

		_cts.Dispose();
		_writeTuningsExecutor.Dispose();
	}

	private string DeviceIdUseCaseMapToString
	{
		get
		{
			var strings = new List<string>();
			var newLine   = Environment.NewLine;
			foreach (var (id, useCase) in DeviceIdToActiveUseCaseMap)
			{
				try
				{
					// A device whose lookup throws is logged and left out of the text rather than
					// aborting the summary.
					var deviceInfo = DeviceHelper.GetDeviceInfoString(_deviceEnumerator.GetDevice(id));
					var useCaseSummary = useCase?.ToString() ?? "UseCase:                   ***No use-cases available for this device***";
					strings.Add($"Device:                    {deviceInfo}{newLine}{useCaseSummary}");
				}
				catch (Exception e)
				{
					LogHelper.Logger.LogError(e, "Unable to get device information for: {id}", id);
				}
			}

			return string.Join($"{newLine}{newLine}", strings);
		}
	}


	private bool IsMasterTelvevex()
	{
		// The toggle forces master status and seeds the cache, so the log lines below are skipped
		// while it is on.
		if (FeatureToggles.Instance.IsFeatureEnabled(FeatureToggles.Feature.PretendToBeMasterTelvevex))
		{
			CachedIsMasterTelvevex = true;
			return true;
		}
			

		// Master means the active user matches this process's user name; with no active user, the
		// previous result is kept, or false on the first call.
		var isMaster = UserHelper.GetActiveUser() is { } activeUser
			? Equals(activeUser, Environment.UserName)
			: CachedIsMasterTelvevex ?? false;

		// Log the new state if it's the first time or the state has changed
		if (CachedIsMasterTelvevex.HasValue){
			if (CachedIsMasterTelvevex.Value != isMaster){ 
				LogHelper.Logger.LogDebug("isMaster changed! {prev} => {current}", CachedIsMasterTelvevex, isMaster);
			}
		} else
			LogHelper.Logger.LogDebug("Initial isMaster state: {current}", isMaster);

		CachedIsMasterTelvevex = isMaster;
		return isMaster;
	}


	private bool ShouldSkipWritingTunings()
	{
		// Backfill CachedIsMasterTelvevex
		var oldIsMaster = CachedIsMasterTelvevex;
		var newIsMaster = IsMasterTelvevex();
		
		if (!newIsMaster)
			return true;

		// Clearing the map when the process becomes master, or when any device is Unlocked, makes
		// every device miss the "unchanged" check and differ in the final map comparison. For
		// example, after a switch to this user, all devices are rewritten and UseCasesChanged
		// fires.
		if (!oldIsMaster.GetValueOrDefault() && newIsMaster
            || GetCirrusDevices().Any(device => ApoHelper.GetTelvevexBlockerStatus(device) == ApoHelper.TelvevexBlockerStatus.Unlocked))
			DeviceIdToActiveUseCaseMap.Clear();

		return false;
	}
}
