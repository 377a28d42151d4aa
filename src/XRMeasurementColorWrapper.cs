/*
 * Wraps one native color measurement. It reads its color space, numeric values, spectral range,
 * illuminant and observer, plus named attributes such as device file ID, color ID, audio file
 * name, text tag and measurement date. Every property asks native code on each access, and nothing
 * is cached. Values and spectral ranges come from Copy calls, so their array wrappers release
 * them. Attribute lookups pass the key as a temporary XRStringWrapper and convert the result
 * through a second wrapper that is disposed before returning.
 */
using System;
using System.Runtime.InteropServices;

namespace AlraLio.DeviceServices
{
  public class XRMeasurementColorWrapper : XRBase, IXRMeasurementColorWrapper
  {
    private const string DeviceFileIdAttributeName = "DeviceFileID";
    private const string ColorIdAttributeName = "ColorId";
    private const string AudioFileNameAttributeName = "AudioFileName";
    private const string TextTagAttributeName = "TextTag";

    /// <summary>
    /// The key text is what native code looks up; the property name below only describes the value.
    /// </summary>
    private const string MeasurementDateSecondsSince1970AttributeName = "DateSince1970";

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRMeasurementColorGetColorSpace(IntPtr colorPointer);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRMeasurementColorCopyValues(IntPtr colorPointer);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRMeasurementColorCopySpectralRange(IntPtr colorPointer);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRMeasurementColorGetIlluminant(IntPtr colorPointer);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRMeasurementColorGetObserver(IntPtr colorPointer);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRMeasurementColorGetAttribute(IntPtr colorPointer, IntPtr attribNamePointer);

    public XRMeasurementColorWrapper(IntPtr colorPointer, bool releasePointerOnDispose) : base(colorPointer, releasePointerOnDispose)
    {
    }

    public string ColorSpace
    {
      get
      {
        using (var colorSpaceWrapper = new XRStringWrapper(XRMeasurementColorGetColorSpace(Pointer)))
        {
          return colorSpaceWrapper.StringValue;
        }
      }
    }

    public double[] NumericValues
    {
      get
      {
        using (
            var numericValueArrayWrapper =
                new XRArrayWrapper(XRMeasurementColorCopyValues(Pointer), true))
        {
          return numericValueArrayWrapper.DoubleValues;
        }
      }
    }

    public int[] SpectralRanges
    {
      get
      {
        using (
            var spectralRangeArrayWrapper =
                new XRArrayWrapper(
                    XRMeasurementColorCopySpectralRange(Pointer), true))
        {
          // Same ownership as NumericValues; the range is read as integers through IntValues.
          return spectralRangeArrayWrapper.IntValues;
        }
      }
    }

    public string IlluminantName
    {
      get
      {
        using (var illuminantWrapper = new XRStringWrapper(XRMeasurementColorGetIlluminant(Pointer)))
        {
          return illuminantWrapper.StringValue;
        }
      }
    }

    public string Observer
    {
      get
      {
        using (var observerWrapper = new XRStringWrapper(XRMeasurementColorGetObserver(Pointer)))
        {
          return observerWrapper.StringValue;
        }
      }
    }

    /// <summary>
    /// The same lookup pattern as XRDeviceWrapper, but against the color's own attributes and kept
    /// private to this class.
    /// </summary>
    private string GetAttributeStringValue(string attributeName)
    {
      using (var attributeNameWrapper = new XRStringWrapper(attributeName))
      {
        using (
            var attributeValueWrapper =
                new XRStringWrapper(XRMeasurementColorGetAttribute(Pointer, attributeNameWrapper.Pointer)))
        {
          return attributeValueWrapper.StringValue;
        }
      }
    }

    private double? GetAttributeDoubleValue(string attributeName)
    {
      using (var attributeNameWrapper = new XRStringWrapper(attributeName))
      {
        using (
            var attributeValueWrapper =
                new XRStringWrapper(XRMeasurementColorGetAttribute(Pointer, attributeNameWrapper.Pointer)))
        {
          // The attribute string is converted by XRStringWrapper.DoubleValue; the nullable result
          // is passed back unchanged.
          return attributeValueWrapper.DoubleValue;
        }
      }
    }

    public string DeviceFileId
    {
      get { return GetAttributeStringValue(DeviceFileIdAttributeName); }
    }

    public string ColorId
    {
      get { return GetAttributeStringValue(ColorIdAttributeName); }
    }

    public string AudioFileName
    {
      get { return GetAttributeStringValue(AudioFileNameAttributeName); }
    }

    public string TextTag
    {
      get { return GetAttributeStringValue(TextTagAttributeName); }
    }

    public double? MeasurementDateSecondsSince1970
    {
      // The attribute read is "DateSince1970", returned as a double and not as a date type.
      get { return GetAttributeDoubleValue(MeasurementDateSecondsSince1970AttributeName); }
    }
  }
}
