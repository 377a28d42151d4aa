/*
 * Wraps a native measurement set as a count plus access, by index, to its color measurements.
 */
using System;
using System.Runtime.InteropServices;

namespace AlraLio.DeviceServices
{
  public class XRMeasurementSetWrapper : XRBase, IXRMeasurementSetWrapper
  {
    [DllImport(AlraLioDeviceDllName)]
    private static extern int XRMeasurementSetGetCount(IntPtr measurementSetPointer);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRMeasurementSetGetMeasurementAtIndex(IntPtr measurementSetPointer, int index);

    public XRMeasurementSetWrapper(IntPtr measurementSetPointer, bool releasePointerOnDispose) : base(measurementSetPointer, releasePointerOnDispose)
    {
    }

    public int NumberOfMeasurements
    {
      get { return XRMeasurementSetGetCount(Pointer); }
    }

    public IXRMeasurementColorWrapper GetMeasurement(int index)
    {
      // The index is passed to native code as given, so callers should keep it between 0 and
      // NumberOfMeasurements - 1; for example, with 3 measurements, the valid indexes are 0, 1 and
      // 2.
      var colorPointer = XRMeasurementSetGetMeasurementAtIndex(Pointer, index);
      // Created with false, so disposing the item drops only the retain its constructor took.
      return new XRMeasurementColorWrapper(colorPointer, false);
    }
  }
}
