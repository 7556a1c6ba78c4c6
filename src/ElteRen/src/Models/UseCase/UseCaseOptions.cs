/*
 * Holds an ordered list of use cases built from INI files and chooses the first one whose
 * conditions fit the current device state. The factory methods read a single INI file, every INI
 * in a directory, or INI paths stored in each device's registry key; multiple sources are
 * concatenated by Merge. Every options object built from parsed INIs holds at least one use case.
 * Only Empty yields an empty list, and GetFirstMatch then returns null for every device. Order
 * matters because matching takes the first fit and falls back to the last candidate.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using System.IO;
using System.Security.AccessControl;
using ElteRen.Helper;
using CladdCommon.Helper;
using CladdCommon.Models;
using CladdCoreAudioExtensions.Helper;
using CladdCoreAudioExtensions.Interfaces;
using IniParser;
using IniParser.Model;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using Windows.Devices.Sensors;

namespace ElteRen.Models.UseCase;

/// <summary>
///     Caches the known use case options and is responsible for returning the correct use-case given current conditions.
/// </summary>
public class UseCaseOptions
{
	/// <summary>
	/// Describes where the use cases came from; after a merge, it holds one source line per merged
	/// input.
	/// </summary>
	public string                Source   { get; }
	public List<UseCase>         UseCases { get; }

	private const string INI_EXTENSION                = ".ini";
	private const string ENHANCE_APO_TUNING_CONTEXT   = "{22DEE710-9FBD-45D7-A10B-98E24BACF4F6}";
	/// <summary>
	/// Registry value name formed from the tuning-context GUID plus a fixed suffix; it is read
	/// under the device key and under the context's Default subkey.
	/// </summary>
	private const string USE_CASE_INI_VALUE_NAME      = ENHANCE_APO_TUNING_CONTEXT + ",99999999";

	/// <summary>
	/// The zero-count check guards the invariant that parsed or merged options are never empty;
	/// FromIni returns null before this check is reached for a file with no sections.
	/// </summary>
	private UseCaseOptions(List<UseCase> useCases, string source)
	{
		if (useCases.Count == 0)
			throw new InvalidDataException("There must be at least one use case");

		UseCases = useCases;
		Source   = source;
	}

	/// <summary>
	/// Used only by Empty, which bypasses the non-empty check so callers always get an object even
	/// when nothing was found.
	/// </summary>
	private UseCaseOptions()
	{
		UseCases = new List<UseCase>();
		Source = "N/A";
	}

	public override string ToString() => StringHelper.Join(UseCases.Select(uc => uc.ToString()), Environment.NewLine + "--------" + Environment.NewLine);

	public UseCase? GetFirstMatch(
		IDevice                 device,
		List<VoipAppModel>      voipAppModels,
		Contortion              contortion,
		SimpleOrientation       orientation,
		DisplayOrientation      displayOrientation,
		bool                    systemHasRecordingDevice)
	{
		// Only use cases listing the device's form factor are candidates; if none list it, the
		// method logs an error and returns null.
		var useCasesForFormFactor = UseCases.Where(uc => uc.Endpoints.Contains(device.FormFactor)).ToArray();

		if (useCasesForFormFactor.Length == 0)
		{
			LogHelper.Logger.LogError("No use-cases available for device {device}", DeviceHelper.GetDeviceInfoString(device));
			return null;
		}

		// The second argument makes the last candidate the fallback, so a device with candidates
		// always gets a use case. For example, with candidates A (Portrait only) and B (Landscape
		// only), a FaceUp device matches neither and receives B.
		return useCasesForFormFactor.FirstOrDefault(useCase =>
			IsConditionMatch(useCase.Endpoints,           device.FormFactor)       &&
			IsConditionMatch(useCase.Contortions,         contortion)              &&
			IsConditionMatch(useCase.Orientations,        orientation)             &&
			IsConditionMatch(useCase.DisplayOrientations, displayOrientation)      &&
			IsAppOrProcessMatch(device.Id, voipAppModels, systemHasRecordingDevice, useCase),
			useCasesForFormFactor[^1]);
	}

	/// <summary>
	/// An empty condition list means "no constraint", so it matches any current state.
	/// </summary>
	private static bool IsConditionMatch<T>(ICollection<T> conditionsList, T currentState) => conditionsList.Count == 0 || conditionsList.Contains(currentState);

	private static bool IsAppOrProcessMatch(string deviceId, List<VoipAppModel> voipAppModels, bool systemHasRecordingDevice, UseCase useCase)
	{
		var apps      = useCase.Apps;
		var processes = useCase.Processes;

		// A use case naming no apps and no processes applies regardless of which VoIP apps are
		// running.
		if (apps.Count == 0 && processes.Count == 0)
			return true;

		return voipAppModels.Exists(voipAppModel =>
		{
			var processName = voipAppModel.ExeName;

			// When Apps is non-empty, Processes is ignored and the exe name must map to a listed
			// app name; either way, names compare case-insensitively. The app must also play on
			// this device, and if the system has any recording device, the app must record on at
			// least one.
			return (apps.Count > 0
					? VoipAppsHelper.ExeToAppName(processName) is { } appName &&
					  apps.Contains(appName, StringComparer.InvariantCultureIgnoreCase)
					: processes.Contains(processName, StringComparer.InvariantCultureIgnoreCase))
				&& voipAppModel.PlaybackDevices.Contains(deviceId)
				&& (!systemHasRecordingDevice || voipAppModel.RecordingDevices.Count > 0);
		});
	}

	public static UseCaseOptions? FromSingleIniOrDirectoryOfInis(string path)
	{
		// The extension comparison is ordinal. If the file fails to parse, control falls through
		// to the directory check, which returns null for a file path.
		if (File.Exists(path) && Path.GetExtension(path).Equals(INI_EXTENSION))
		{
			var iniUseCases = FromIni(path);

			if (iniUseCases is not null)
				return iniUseCases;
		}

		if (!Directory.Exists(path))
			return null;

		// The search covers only the top directory, matching files whose names end in .ini.
		var fileList = Directory.GetFiles(path, $"*{INI_EXTENSION}");

		if (fileList.Length == 0)
			return null;

		// Files that fail to parse or hold no sections are dropped; the rest keep the order
		// returned by GetFiles.
		var allUseCases = fileList.Select(FromIni).OfType<UseCaseOptions>().ToList();

		if (allUseCases.Count == 0)
			return null;

		return Merge(allUseCases);
	}

	public static UseCaseOptions? FromRegistry(IEnumerable<IDevice> devices)
	{
		var allUseCases = devices.Select(device => FromRegistry(device.Id)).OfType<UseCaseOptions>().ToList();

		return allUseCases.Count > 0 ? Merge(allUseCases) : null;
	}

	/// <summary>
	/// Opens the render FX properties key read-only. A missing key or missing value yields null
	/// rather than an exception, so one device without data does not stop the others from being
	/// merged.
	/// </summary>
	private static UseCaseOptions? FromRegistry(string deviceId)
	{
		var guid = DeviceHelper.GuidFromId(deviceId);
		var keyName = ApoHelper.GetDeviceFxPropertiesKeyName(DataFlow.Render, guid);

		using var key         = Registry.LocalMachine.OpenSubKey(keyName, RegistryKeyPermissionCheck.ReadSubTree, RegistryRights.QueryValues);

		if (key is null)
		{
			LogHelper.Logger.LogInformation("Use case INI cannot be read for device {device} at the registry key: {key}", deviceId, keyName);
			return null;
		}

		// Try to read in the value
		var value = key.GetValue(USE_CASE_INI_VALUE_NAME);

		if (value is not string)
		{
			// Fallback lookup of the same value name under the tuning context's Default subkey
			// when the device key itself lacks a string value.
			using var defaultSubKey = key.OpenSubKey($@"{ENHANCE_APO_TUNING_CONTEXT}\Default");

			value = defaultSubKey?.GetValue(USE_CASE_INI_VALUE_NAME);

			if (value is not string)
			{
				LogHelper.Logger.LogInformation("Use case INI registry data not found for {device}", deviceId);
				return null;
			}
		}

		// The registry string is treated as a path to an INI file, so registry data only points to
		// use cases and does not hold them.
		return FromIni((string)value);
	}

	public static UseCaseOptions? FromIni(string file)
	{
		try
		{
			var iniData = new FileIniDataParser().ReadFile(file);

			var useCases = iniData.Sections.Select(section => UseCase.FromIniSection(section, file)).ToList();

			// Each INI section becomes one use case. Any exception, from parsing or from
			// UseCase.FromIniSection, is logged as a warning and turns into null.
			if (useCases.Count < 1)
				return null;

			var source = "File: " + file;
			var uco = new UseCaseOptions(useCases, source);

			var newLine = Environment.NewLine;
			LogHelper.Logger.LogInformation("Using use-cases from INI file {File}:{nl}{nl}{ucs}", file, newLine, newLine, uco.ToString());
			return uco;
		}
		catch (Exception ex)
		{
			LogHelper.Logger.LogWarning("Error reading Use Case INI file found at {path}: {exception}", file, ex.Message);
			return null;
		}
	}

	private static UseCaseOptions Merge(IReadOnlyCollection<UseCaseOptions> optionsList)
	{
		var source = StringHelper.Join(optionsList.Select(options => options.Source), Environment.NewLine);

		// Concatenates in input order, so use cases from earlier sources win in GetFirstMatch and
		// the last source supplies the fallback candidate.
		var useCases = optionsList.Select(options => options.UseCases).SelectMany(list => list).ToList();

		return new UseCaseOptions(useCases, source);
	}

	/// <summary>
	/// Logs once per call and returns an empty instance with Source "N/A".
	/// </summary>
	public static UseCaseOptions Empty()
	{
		LogHelper.Logger.LogInformation("No use-case options could be found");
		return new UseCaseOptions();
	}
}
