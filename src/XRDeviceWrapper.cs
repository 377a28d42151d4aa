/*
 * Wraps one native device handle. It reads the device's identity (name, serial number, and
 * attributes such as display name and firmware), its state flags, calibration status and modes,
 * and it sends commands that come back as receipt wrappers. Strings cross the boundary through
 * XRStringWrapper, built from a managed string for arguments or around a returned pointer for
 * results, and each is disposed before the method returns. Name, DisplayName and ModelNumber are
 * cached once they are non-empty; every other getter asks native code on each access.
 * SendCommandWithCallback reports its result through a delegate, with a GCHandle passed as user
 * data.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AlraLio.DeviceServices
{
  /// <summary>
  /// xr_device
  /// </summary>
  public class XRDeviceWrapper : XRBase, IXRDeviceWrapper
  {
    /// <summary>
    /// Caches for the three identity strings. Null or empty means not yet fetched, so an empty
    /// native value is fetched again on every access.
    /// </summary>
    private string _name;
    private string _displayName;
    private string _modelNumber;

    private const string DisplayNameAttributeName = "DisplayName";
    private const string ModelNumberAttributeName = "ModelName";
    private const string ChipIdAttributeName = "ChipId";
    private const string FirmwareVersionDescriptionAttributeName = "Firmware";
    private const string BootloaderVersionDescriptionAttributeName = "Bootloader";

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRDeviceGetName(IntPtr dev);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRDeviceGetSerialNumber(IntPtr device);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRDeviceGetAttribute(IntPtr dev, IntPtr key);

    [DllImport(AlraLioDeviceDllName)]
    private static extern sbyte XRDeviceGetAvailable(IntPtr device);

    [DllImport(AlraLioDeviceDllName)]
    private static extern sbyte XRDeviceGetEnabled(IntPtr device);

    [DllImport(AlraLioDeviceDllName)]
    private static extern sbyte XRDeviceGetConnected(IntPtr device);

    [DllImport(AlraLioDeviceDllName)]
    private static extern XRCalibrationStatus XRDeviceGetCalibrationStatus(IntPtr device);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRDeviceSendCalibrateCommand(IntPtr device);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRDeviceGetMode(IntPtr device);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRDeviceSendSetModeCommand(IntPtr device, IntPtr mode);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRDeviceGetModes(IntPtr device);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRDeviceSendCommand(IntPtr dev, IntPtr cmd);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRDeviceSendSetAttributeCommand(IntPtr dev, IntPtr key, IntPtr value);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRDeviceSendGetSupportedCommandsCommand(IntPtr dev);

    [DllImport(AlraLioDeviceDllName, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr XRDeviceSendMeasureCommand(IntPtr dev);

    [DllImport(AlraLioDeviceDllName)]
    private static extern void XRDeviceSendCommandWithCallback(IntPtr dev, IntPtr cmd,
      XRDeviceCommandResponseCallback callback, GCHandle userData, double timeout);

    public XRDeviceWrapper(IntPtr pointer, bool releasePointerOnDispose) : base(pointer, releasePointerOnDispose)
    {
    }

    public string Name
    {
      get
      {
        if (string.IsNullOrEmpty(_name))
        {
          using (var nameString = new XRStringWrapper(XRDeviceGetName(Pointer)))
          {
            _name = nameString.StringValue;
          }
        }
        return _name;
      }
    }

    public override string ToString()
    {
      return Name;
    }

    public string DisplayName
    {
      get
      {
        // Falls back to Name when the display-name attribute is missing or empty. The fallback is
        // cached as well, so a display name that appears later in native code is never read.
        if (string.IsNullOrEmpty(_displayName))
        {
          _displayName = GetAttributeStringValue(DisplayNameAttributeName);
          if (string.IsNullOrEmpty(_displayName))
          {
            _displayName = Name;
          }
        }
        return _displayName;
      }
    }

    public string ModelNumber
    {
      get
      {
        // The fallback chain is model attribute, then DisplayName, then Name. For example, a
        // device with neither attribute and the name "X" reports "X" for all three properties.
        if (string.IsNullOrEmpty(_modelNumber))
        {
          _modelNumber = GetAttributeStringValue(ModelNumberAttributeName);
          if (string.IsNullOrEmpty(_modelNumber))
          {
            _modelNumber = DisplayName;
          }
        }
        return _modelNumber;
      }
    }

    public string SerialNumber
    {
      get
      {
        // Unlike Name, the serial number is not cached and is read from native code each time.
        using (var serialNumberString = new XRStringWrapper(XRDeviceGetSerialNumber(Pointer)))
        {
          return serialNumberString.StringValue;
        }
      }
    }

    public string ChipId
    {
      get { return GetAttributeStringValue(ChipIdAttributeName); }
    }

    public string FirmwareVersionDescription
    {
      get { return GetAttributeStringValue(FirmwareVersionDescriptionAttributeName); }
    }

    public string BootloaderVersionDescription
    {
      get { return GetAttributeStringValue(BootloaderVersionDescriptionAttributeName); }
    }

    public string GetAttributeStringValue(string attributeName)
    {
      // The key wrapper has to outlive the native lookup, hence the nesting; the value wrapper is
      // disposed once its string has been read.
      using (var attributeNameString = new XRStringWrapper(attributeName))
      {
        using (
            var attributeValueString = new XRStringWrapper(XRDeviceGetAttribute(Pointer, attributeNameString.Pointer))
        )
        {
          return attributeValueString.StringValue;
        }
      }
    }

    /// <summary>
    /// Same lookup as GetAttributeStringValue, with the conversion to a number done by
    /// XRStringWrapper.DoubleValue; GetAttributeIntValue below uses IntValue the same way.
    /// </summary>
    public double? GetAttributeDoubleValue(string attributeName)
    {
      using (var attributeNameString = new XRStringWrapper(attributeName))
      {
        using (
            var attributeValueString = new XRStringWrapper(XRDeviceGetAttribute(Pointer, attributeNameString.Pointer)))
        {
          return attributeValueString.DoubleValue;
        }
      }
    }

    public int? GetAttributeIntValue(string attributeName)
    {
      using (var attributeNameString = new XRStringWrapper(attributeName))
      {
        using (var attributeValueString = new XRStringWrapper(XRDeviceGetAttribute(Pointer, attributeNameString.Pointer)))
        {
          return attributeValueString.IntValue;
        }
      }
    }

    public bool IsAvailable
    {
      // The native flag is an sbyte, and Convert.ToBoolean treats any nonzero value as true, not
      // only 1; IsEnabled and IsConnected read the same way.
      get { return Convert.ToBoolean(XRDeviceGetAvailable(Pointer)); }
    }

    public bool IsEnabled
    {
      get { return Convert.ToBoolean(XRDeviceGetEnabled(Pointer)); }
    }

    public bool IsConnected
    {
      get { return Convert.ToBoolean(XRDeviceGetConnected(Pointer)); }
    }

    public XRCalibrationStatus CalibrationStatus
    {
      get { return XRDeviceGetCalibrationStatus(Pointer); }
    }

    public void Calibrate()
    {
      // The receipt pointer from native code is discarded, so no receipt wrapper is made for
      // calibration.
      XRDeviceSendCalibrateCommand(Pointer);
    }

    public string CurrentModeName
    {
      get
      {
        using (var modeString = new XRStringWrapper(XRDeviceGetMode(Pointer)))
        {
          return modeString.StringValue;
        }
      }
      set
      {
        // Setting sends a set-mode command and discards its receipt; the getter reads the mode
        // back from native code.
        using (var modeString = new XRStringWrapper(value))
        {
          XRDeviceSendSetModeCommand(Pointer, modeString.Pointer);
        }
      }
    }

    public List<string> Modes
    {
      get
      {
        // The modes array is wrapped without release on dispose. Its strings are copied into a new
        // List, so the result is still usable after the wrapper is disposed.
        using (var arrayOfModesWrapper = new XRArrayWrapper(XRDeviceGetModes(Pointer), false))
        {
          return new List<string>(arrayOfModesWrapper.StringValues);
        }
      }
    }

    public IXRReceiptWrapper SendCommand(IXRDeviceCommandWrapper command)
    {
      var receiptPointer = XRDeviceSendCommand(Pointer, command.Pointer);
      return GetReceipt(receiptPointer);
    }

    /// <summary>
    /// Every Send method that returns a receipt comes through here. Receipts are wrapped with
    /// releasePointerOnDispose false, so disposing one drops only the retain its constructor took.
    /// </summary>
    private static XRReceiptWrapper GetReceipt(IntPtr receiptPointer)
    {
      return new XRReceiptWrapper(receiptPointer, false);
    }

    public IXRReceiptWrapper SendSetAttributeCommand(string attribName, string attribValue)
    {
      using (var attribNameString = new XRStringWrapper(attribName))
      {
        using (var attribValueString = new XRStringWrapper(attribValue))
        {
          var receiptPointer =
              XRDeviceSendSetAttributeCommand(Pointer, attribNameString.Pointer, attribValueString.Pointer);
          return GetReceipt(receiptPointer);
        }
      }
    }

    public IXRReceiptWrapper SendGetSupportedCommandsCommand()
    {
      var receiptPointer = XRDeviceSendGetSupportedCommandsCommand(Pointer);
      return GetReceipt(receiptPointer);
    }

    public IXRReceiptWrapper SendMeasureCommand()
    {
      var receiptPointer = XRDeviceSendMeasureCommand(Pointer);
      return GetReceipt(receiptPointer);
    }

    /// <summary>
    /// The delegate is marshaled to a native function pointer, so the caller must keep it
    /// referenced, and keep userData allocated, for as long as native code may call back. The
    /// timeout is passed through unchanged.
    /// </summary>
    public void SendCommandWithCallback(IXRDeviceCommandWrapper command, XRDeviceCommandResponseCallback callback,
      GCHandle userData, double timeout)
    {
      XRDeviceSendCommandWithCallback(Pointer, command.Pointer, callback, userData, timeout);
    }
  }
}
