/*
 * Event arguments that carry one measurement set wrapper to event handlers.
 */
using System;

namespace AlraLio.DeviceServices
{
  public sealed class MeasurementSetWrapperReceivedArgs : EventArgs
  {
    public IXRMeasurementSetWrapper MeasurementSet { get; set; }
  }
}
