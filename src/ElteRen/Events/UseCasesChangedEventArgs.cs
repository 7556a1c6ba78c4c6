/*
 * Event data that hands subscribers a map from device id string to UseCase, kept exactly as passed
 * to the constructor.
 */
using System;
using System.Collections.Generic;
using ElteRen.Models.UseCase;

namespace ElteRen.Events;

public class UseCasesChangedEventArgs : EventArgs
{
    public Dictionary<string, UseCase> DeviceIdUseCaseMap { get; }

    public UseCasesChangedEventArgs(Dictionary<string, UseCase> deviceIdUseCaseMap)
    {
        DeviceIdUseCaseMap = deviceIdUseCaseMap;
    }
}
