/*
 * Bundles a Contortion category with a screen angle and a hinge angle as read-only event data set
 * through the constructor.
 */
using System;

namespace ElteRen.Models
{
	public class ContortionEventArgs : EventArgs
	{
		public Contortion Contortion { get; }
		public int ScreenAngle { get; }
		public int HingeAngle { get; }

		public ContortionEventArgs(Contortion contortion, int screenAngle, int hingeAngle)
		{
			Contortion = contortion;
			ScreenAngle = screenAngle;
			HingeAngle = hingeAngle;
		}
	}
}
