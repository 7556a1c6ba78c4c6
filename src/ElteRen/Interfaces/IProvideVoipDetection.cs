/*
 * Contract for a disposable source of current VoIP app models, with a change event, a message and
 * forced refresh.
 */
using System;
using System.Collections.Generic;
using ElteRen.Models;

namespace ElteRen.Interfaces;

public interface IProvideVoipDetection : IDisposable
{
    string VoipAppsMessage { get; }

    event EventHandler<EventArgs> VoipAppsChanged;

    List<VoipAppModel> GetCurrentVoipAppModels();

    void ForceRefresh();
}
