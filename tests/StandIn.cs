using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Xunit;

// The stand-in holds one shared center and two devices for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlraLio.DeviceServices.Tests
{
  /// <summary>
  /// Finds the stand-in's devices and collects a device's responses through the shared center, as a
  /// caller does.
  /// </summary>
  internal static class StandIn
  {
    public static List<IXRDeviceWrapper> FindDevices(IXRDeviceCenterWrapper center)
    {
      var devices = new List<IXRDeviceWrapper>();
      XRDeviceCenterDeviceCallback found = (observer, device) => devices.Add(new XRDeviceWrapper(device, false));
      var handle = GCHandle.Alloc(devices);
      center.AddDeviceObserver(handle, null, found);
      center.RunLoopOnce();
      center.RemoveDeviceObserver(handle, null);
      handle.Free();
      GC.KeepAlive(found);
      return devices;
    }

    /// <summary>
    /// Runs send, then the loop once, and returns the responses of the device.
    /// </summary>
    public static List<IXRDeviceCommandResponseWrapper> Responses(IXRDeviceCenterWrapper center, IXRDeviceWrapper device,
      Action send)
    {
      var responses = new List<IXRDeviceCommandResponseWrapper>();
      XRDeviceCenterCommandResponseCallback received =
        (observer, response) => responses.Add(new XRDeviceCommandResponseWrapper(response, false));
      var handle = GCHandle.Alloc(responses);
      center.AddCommandResponseObserver(handle, device.Name, received, false);
      send();
      center.RunLoopOnce();
      center.RemoveCommandResponseObserver(handle, device.Name);
      handle.Free();
      GC.KeepAlive(received);
      return responses;
    }

    public static IXRDeviceCommandResponseWrapper Answer(IXRDeviceCenterWrapper center, IXRDeviceWrapper device, Action send)
    {
      return Assert.Single(Responses(center, device, send));
    }

    public static int RetainCount(IXRBase handle)
    {
      return int.Parse(Regex.Match(handle.DebugDescription, @"retain count (\d+)").Groups[1].Value);
    }

    /// <summary>
    /// Sets the samples the stand-in measures; .NET keeps its own copy of the environment, so the
    /// native one is set directly.
    /// </summary>
    public static void SetSample(string sample)
    {
      setenv("ALRALIO_SAMPLE", sample, 1);
    }

    [DllImport("libc")]
    private static extern int setenv(string name, string value, int overwrite);
  }
}
