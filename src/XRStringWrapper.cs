using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace AlraLio.DeviceServices
{
  /// <summary>
  /// Wraps a native string; numbers stand in it as text and are parsed with the invariant culture.
  /// </summary>
  public class XRStringWrapper : XRBase, IXRStringWrapper
  {
    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRStringCreateWithCString(IntPtr cString);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRStringGetCString(IntPtr stringPointer);

    /// <summary>
    /// For a string the library hands out without a copy: retained, never released on dispose.
    /// </summary>
    public XRStringWrapper(IntPtr pointer) : this(pointer, false)
    {
    }

    public XRStringWrapper(IntPtr pointer, bool releasePointerOnDispose) : base(pointer, releasePointerOnDispose)
    {
    }

    /// <summary>
    /// A new native string made from the text (a zero pointer for null), owned by this wrapper.
    /// </summary>
    public XRStringWrapper(string value) : base(CreateString(value), true)
    {
    }

    private static IntPtr CreateString(string value)
    {
      var cString = Marshal.StringToHGlobalAnsi(value);
      try
      {
        return XRStringCreateWithCString(cString);
      }
      finally
      {
        Marshal.FreeHGlobal(cString);
      }
    }

    public string StringValue
    {
      get { return Pointer == IntPtr.Zero ? null : Marshal.PtrToStringAnsi(XRStringGetCString(Pointer)); }
    }

    public double? DoubleValue
    {
      get
      {
        double value;
        return double.TryParse(StringValue, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ? value : (double?)null;
      }
    }

    public int? IntValue
    {
      get
      {
        int value;
        return int.TryParse(StringValue, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) ? value : (int?)null;
      }
    }
  }
}
