/*
 * Sends the native log to the file named by the first argument or to a default file, and pins the
 * device list in a GCHandle that serves as the observer for every registration. A device observer
 * and one pass of the run loop fill that list through OnDeviceFound. For each device the program
 * prints its identity, registers a response observer under the device's name, sends a measure
 * command and runs the loop once more, so that OnResponseReceived prints the code and each colour.
 * The observer is removed and the device disposed before the next device, and the handle is freed
 * only after the center is disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AlraLio.DeviceServices;

namespace AlraLio.DeviceServices.Example
{
  /// <summary>
  /// Finds the devices through the shared center, prints what they tell of themselves, measures with
  /// each and prints the colours of the measurement set.
  /// </summary>
  internal static class Program
  {
    /// <summary>
    /// Filled by OnDeviceFound during the first RunLoopOnce, and read only after the device
    /// observer is removed.
    /// </summary>
    private static readonly List<IXRDeviceWrapper> Devices = new List<IXRDeviceWrapper>();

    // Kept in fields so that the delegates live as long as the library may call them.
    private static readonly XRDeviceCenterDeviceCallback DeviceFound = OnDeviceFound;
    private static readonly XRDeviceCenterCommandResponseCallback ResponseReceived = OnResponseReceived;

    private static void Main(string[] args)
    {
      XRLogWrapper.SetOutputFile(args.Length > 0 ? args[0] : "AlraLioDevice.log");
      XRLogWrapper.SetLevel(XRLogLevel.Info);
      // The observer handle stays allocated until every observer using it is removed.
      var observer = GCHandle.Alloc(Devices);
      using (var center = new XRDeviceCenterWrapper())
      {
        center.RegisterSource("AlraLio.DeviceServices example");
        // A null device name observes every device rather than one named device.
        center.AddDeviceObserver(observer, null, DeviceFound);
        // One pass of the loop delivers each device to DeviceFound; RunLoop would block here until
        // StopRunLoop.
        center.RunLoopOnce();
        center.RemoveDeviceObserver(observer, null);
        foreach (var device in Devices)
        {
          Console.WriteLine("{0}: display name {1}, model {2}, serial number {3}, firmware {4}, connected {5}, {6}",
            device.Name, device.DisplayName, device.ModelNumber, device.SerialNumber,
            device.FirmwareVersionDescription, device.IsConnected, device.CalibrationStatus);
          Console.WriteLine("  modes {0}; current mode {1}", string.Join(", ", device.Modes), device.CurrentModeName);
          // Passing false delivers the response on this thread, inside the next RunLoopOnce.
          center.AddCommandResponseObserver(observer, device.Name, ResponseReceived, false);
          // Only the response matters here, so the receipt is disposed at once; the response
          // itself arrives in the following loop pass.
          device.SendMeasureCommand().Dispose();
          center.RunLoopOnce();
          // Removed before the device is disposed, so no later response for this name reaches the
          // callback.
          center.RemoveCommandResponseObserver(observer, device.Name);
          device.Dispose();
        }
      }
      observer.Free();
    }

    private static void OnDeviceFound(IntPtr observer, IntPtr device)
    {
      Devices.Add(new XRDeviceWrapper(device, false));
    }

    private static void OnResponseReceived(IntPtr observer, IntPtr responsePointer)
    {
      // The wrapper takes its own retain and releases only that retain on dispose.
      using (var response = new XRDeviceCommandResponseWrapper(responsePointer, false))
      using (var set = response.CopyMeasurementSetWrapper())
      {
        Console.WriteLine("  measure: {0}", response.ErrorCodeString);
        // A response without a measurement set gives a null set, and then only the code line is
        // printed.
        for (var i = 0; set != null && i < set.NumberOfMeasurements; i++)
        {
          using (var color = set.GetMeasurement(i))
          {
            Console.WriteLine("  colour {0}: {1} [{2}], spectral range [{3}], {4}/{5}, measured at {6}",
              color.ColorId, color.ColorSpace, string.Join(", ", color.NumericValues),
              string.Join(", ", color.SpectralRanges), color.IlluminantName, color.Observer,
              color.MeasurementDateSecondsSince1970);
          }
        }
      }
    }
  }
}
