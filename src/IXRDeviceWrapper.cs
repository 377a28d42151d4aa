/*
 * Declares the handle for one measuring device: its identity and state, attribute reads by name,
 * and sends that return a receipt at once, while the device's answer arrives later through the
 * center's response observers.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AlraLio.DeviceServices
{
  /// <summary>
  /// A colour-measuring device: its identity, attributes, modes and calibration, and the commands
  /// sent to it.
  /// </summary>
  public interface IXRDeviceWrapper : IXRBase
  {
    string Name { get; }

    string DisplayName { get; }

    string ModelNumber { get; }

    string SerialNumber { get; }

    string ChipId { get; }

    string FirmwareVersionDescription { get; }

    string BootloaderVersionDescription { get; }

    string GetAttributeStringValue(string attributeName);

    /// <summary>
    /// In the tests, an attribute that is not present reads as null here.
    /// </summary>
    double? GetAttributeDoubleValue(string attributeName);

    int? GetAttributeIntValue(string attributeName);

    bool IsAvailable { get; }

    bool IsEnabled { get; }

    bool IsConnected { get; }

    XRCalibrationStatus CalibrationStatus { get; }

    void Calibrate();

    /// <summary>
    /// Setting sends a command; the getter shows the new mode only after the device's answer has
    /// been delivered.
    /// </summary>
    string CurrentModeName { get; set; }

    List<string> Modes { get; }

    IXRReceiptWrapper SendCommand(IXRDeviceCommandWrapper command);

    IXRReceiptWrapper SendSetAttributeCommand(string attribName, string attribValue);

    IXRReceiptWrapper SendGetSupportedCommandsCommand();

    IXRReceiptWrapper SendMeasureCommand();

    void SendCommandWithCallback(IXRDeviceCommandWrapper command, XRDeviceCommandResponseCallback callback,
      GCHandle userData, double timeout);
  }
}
