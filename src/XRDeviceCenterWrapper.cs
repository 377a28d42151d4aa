/*
 * Wraps the shared native device center: it registers a source name, adds and removes observers
 * for device events and command responses, and drives the native run loop. The constructor takes
 * the distributed center without claiming ownership. Observers are passed as GCHandle values
 * converted to IntPtr, and callbacks are delegates marshaled to native function pointers. A failed
 * registration, reported as a zero sbyte, raises ApplicationException. Removal returns without
 * doing anything once disposal has cleared the handle. Name strings are wrapped in XRStringWrapper
 * only for the length of each call.
 */
using System;
using System.Runtime.InteropServices;

namespace AlraLio.DeviceServices
{
  /// <summary>
  /// xr_device_center
  /// </summary>
  public class XRDeviceCenterWrapper : XRBase, IXRDeviceCenterWrapper
  {
    public delegate void AddDeviceObserverDelegate(GCHandle observer, string observedDeviceName, XRDeviceCenterDeviceCallback callback);

    [DllImport(AlraLioDeviceDllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr XRDeviceCenterGetDistributedCenter();

    [DllImport(AlraLioDeviceDllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void XRDeviceCenterRegisterSourceName(IntPtr deviceCenter, IntPtr sourceAppName);

    [DllImport(AlraLioDeviceDllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern sbyte XRDeviceCenterRegisterDeviceObserver(IntPtr deviceCenter, IntPtr observer, IntPtr observedDeviceName, XRDeviceCenterDeviceCallback callback);

    [DllImport(AlraLioDeviceDllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void XRDeviceCenterUnregisterDeviceObserver(IntPtr dc, IntPtr observer, IntPtr observedDeviceName);

    public delegate void AddCommandResponseObserverDelegate(GCHandle observer, string observedDeviceName,
        XRDeviceCenterCommandResponseCallback callback, bool receiveInBackground);

    public delegate void RemoveDeviceObserverDelegate(GCHandle observer, string observedDeviceName);

    public delegate void RemoveCommandResponseObserverDelegate(GCHandle observer, string observedDeviceName);

    [DllImport(AlraLioDeviceDllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern sbyte XRDeviceCenterRegisterCommandResponseObserver(IntPtr deviceCenter, IntPtr observer,
      IntPtr observedDeviceName, XRDeviceCenterCommandResponseCallback callback, sbyte receiveInBackground);

    [DllImport(AlraLioDeviceDllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void XRDeviceCenterUnregisterCommandResponseObserver(IntPtr dc, IntPtr observer,
      IntPtr observedDeviceName);

    [DllImport(AlraLioDeviceDllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void XRDeviceCenterRunLoop(IntPtr deviceCenter);

    [DllImport(AlraLioDeviceDllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void XRDeviceCenterStopRunLoop(IntPtr deviceCenter);

    [DllImport(AlraLioDeviceDllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern void XRDeviceCenterRunLoopOnce(IntPtr deviceCenter);

    /// <summary>
    /// Passing false means disposal adds no extra release; clearing Pointer still drops the retain
    /// that the base setter took.
    /// </summary>
    public XRDeviceCenterWrapper() : base(XRDeviceCenterGetDistributedCenter(), false)
    {
    }

    public void RegisterSource(string sourceName)
    {
      // The wrapper is disposed as soon as the call returns, so the pointer it gives is valid only
      // during the native call.
      using (var sourceNameString = new XRStringWrapper(sourceName))
      {
        XRDeviceCenterRegisterSourceName(Pointer, sourceNameString.Pointer);
      }
    }

    public void AddDeviceObserver(GCHandle observer, string observedDeviceName,
        XRDeviceCenterDeviceCallback callback)
    {
      using (var deviceNameString = new XRStringWrapper(observedDeviceName))
      {
        // GCHandle.ToIntPtr turns the observer handle into an integer that GCHandle.FromIntPtr can
        // turn back, so the handle must stay allocated, and the callback delegate referenced,
        // until the observer is removed.
        var registered = XRDeviceCenterRegisterDeviceObserver(Pointer, GCHandle.ToIntPtr(observer),
          deviceNameString.Pointer, callback);
        // The sbyte result is read with Convert.ToBoolean, so 0 means failure and any nonzero
        // value means success.
        if (!Convert.ToBoolean(registered))
        {
          throw new ApplicationException(string.Format("Failed to register device observer (device: {0})",
            observedDeviceName));
        }
      }
    }

    public void RemoveDeviceObserver(GCHandle observer, string observedDeviceName)
    {
      // After Dispose, Pointer is zero, so removal during teardown is a quiet no-op instead of a
      // native call with a null center.
      if (Pointer == IntPtr.Zero) return;
      using (var observedDeviceNameString = new XRStringWrapper(observedDeviceName))
      {
        XRDeviceCenterUnregisterDeviceObserver(Pointer, GCHandle.ToIntPtr(observer), observedDeviceNameString.Pointer);
      }
    }

    public void AddCommandResponseObserver(GCHandle observer, string observedDeviceName, XRDeviceCenterCommandResponseCallback callback, bool receiveInBackground)
    {
      using (var observedDeviceNameString = new XRStringWrapper(observedDeviceName))
      {
        // The bool becomes an sbyte of 1 or 0 for the native flag. The same failure rule as
        // AddDeviceObserver applies.
        var registered = XRDeviceCenterRegisterCommandResponseObserver(Pointer, GCHandle.ToIntPtr(observer), observedDeviceNameString.Pointer, callback, Convert.ToSByte(receiveInBackground));
        if (!Convert.ToBoolean(registered))
        {
          throw new ApplicationException(string.Format("Failed to register command response observer (device: {0})", observedDeviceName));
        }
      }
    }

    public void RemoveCommandResponseObserver(GCHandle observer, string observedDeviceName)
    {
      // Same guard as RemoveDeviceObserver, so this method is also safe to call after disposal.
      if (Pointer == IntPtr.Zero) return;
      using (var observedDeviceNameString = new XRStringWrapper(observedDeviceName))
      {
        XRDeviceCenterUnregisterCommandResponseObserver(Pointer, GCHandle.ToIntPtr(observer), observedDeviceNameString.Pointer);
      }
    }

    /// <summary>
    /// These three calls pass straight to native code with the current handle and, unlike the
    /// Remove methods, do not check for a cleared one.
    /// </summary>
    public void RunLoop()
    {
      XRDeviceCenterRunLoop(Pointer);
    }

    public void StopRunLoop()
    {
      XRDeviceCenterStopRunLoop(Pointer);
    }

    public void RunLoopOnce()
    {
      XRDeviceCenterRunLoopOnce(Pointer);
    }
  }
}
