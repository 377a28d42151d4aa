using System;
using System.Runtime.InteropServices;

namespace AlraLio.DeviceServices
{
  /// <summary>
  /// Called by the run loop with each device an observer is registered for.
  /// </summary>
  [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
  public delegate void XRDeviceCenterDeviceCallback(IntPtr observer, IntPtr device);
}
