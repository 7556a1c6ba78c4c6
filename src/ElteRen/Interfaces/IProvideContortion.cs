/*
 * Contract for a disposable source of the contortion state and the hinge and screen angles, with
 * events raised on change.
 */
using System;
using ElteRen.Models;

namespace ElteRen.Interfaces;

public interface IProvideContortion : IDisposable
{
    public bool HasContortion { get; }
    public int HingeAngle { get; }
    public int ScreenAngle { get; }
    public Contortion Contortion { get; }
    public string ContortionMessage { get; }

    event EventHandler<ContortionEventArgs> OnContortionChanged;
    event EventHandler<ContortionEventArgs> OnAngleChanged;
}
