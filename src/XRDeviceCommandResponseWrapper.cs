/*
 * Wraps a native command response and exposes its command, result code, attached data and
 * measurement set. The command wrapper, the numeric code and the data wrapper are fetched once on
 * first access and then cached. The command wrapper owns its handle and is disposed in OnDispose.
 * The data wrapper is created without release on dispose. A new measurement set is copied on each
 * call, and the caller owns the wrapper it gets back.
 */
using System;
using System.Runtime.InteropServices;

namespace AlraLio.DeviceServices
{
  public class XRDeviceCommandResponseWrapper : XRBase, IXRDeviceCommandResponseWrapper
  {
    private const string ItemAndDetailFormat = "{0} ({1})";

    private XRDeviceCommandWrapper _command;
    private int? _errorCode;
    private IXRDataWrapper _data;

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRDeviceCommandResponseCopyCommand(IntPtr response);

    [DllImport(AlraLioDeviceDllName)]
    private static extern int XRDeviceCommandResponseGetCode(IntPtr response);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRDeviceCommandResponseCopyMeasurementSet(IntPtr responsePointer);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRDeviceCommandResponseGetData(IntPtr responsePointer);

    public XRDeviceCommandResponseWrapper(IntPtr pointer, bool releasePointerOnDispose) : base(pointer, releasePointerOnDispose)
    {
    }

    protected override void OnDispose()
    {
      // The cached command is the only child disposed here; nulling it means a later Command
      // access creates a new wrapper.
      if (_command != null)
      {
        _command.Dispose();
        _command = null;
      }
    }

    public IXRDeviceCommandWrapper Command
    {
      // The command comes from a Copy call, so the wrapper releases it on dispose.
      get { return _command ?? (_command = new XRDeviceCommandWrapper(XRDeviceCommandResponseCopyCommand(Pointer), true)); }
    }

    private int ErrorCodeNumeric
    {
      get
      {
        if (_errorCode == null) _errorCode = XRDeviceCommandResponseGetCode(Pointer);
        // The field was just filled, so the fallback to 0 is never used.
        return _errorCode ?? 0;
      }
    }

    public XRError? ErrorCode
    {
      get
      {
        try
        {
          return (XRError)ErrorCodeNumeric;
        }
        catch
        {
        }
        return null;
      }
    }

    public string ErrorCodeString
    {
      // An int always casts to the enum, so a code with no name shows as its number twice; for
      // example, 999 gives "999 (999)".
      get { return string.Format(ItemAndDetailFormat, ErrorCodeNumeric, ErrorCode); }
    }

    public bool IsSuccess
    {
      get { return ErrorCode == XRError.NoError; }
    }

    public bool DeviceCantCalibrateOnButtonPress
    {
      get { return ErrorCode == XRError.DeviceCannotCalibrateOnButtonPress; }
    }


    public IXRMeasurementSetWrapper CopyMeasurementSetWrapper()
    {
      var measurementSetPointer = XRDeviceCommandResponseCopyMeasurementSet(Pointer);
      // A zero pointer gives null rather than a wrapper around nothing.
      if (measurementSetPointer == IntPtr.Zero) return null;
      return new XRMeasurementSetWrapper(measurementSetPointer, true);
    }

    public IXRDataWrapper Data
    {
      get { return _data ?? (_data = new XRDataWrapper(XRDeviceCommandResponseGetData(Pointer), false)); }
    }
  }
}
