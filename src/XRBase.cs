/*
 * Base wrapper that holds a handle from the native device library and keeps its reference count
 * balanced. Assigning Pointer releases the old handle and retains the new one. Dispose, called
 * directly or from the finalizer, runs the subclass OnDispose hook first and then clears the
 * handle. Equality and hashing compare only the native handle, so two wrappers around the same
 * handle are equal. TryCall runs a native call and turns an access violation into a logged default
 * result.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using log4net;

namespace AlraLio.DeviceServices
{
  public class XRBase : IXRBase
  {
    public const string AlraLioDeviceDllName = "AlraLioDevice.dll";
    private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    private static readonly bool IsLogErrorEnabled = Log.IsErrorEnabled;

    private bool _disposed;
    private IntPtr _pointer;
    private readonly bool _releasePointerOnDispose;

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRRetain(IntPtr xr);

    [DllImport(AlraLioDeviceDllName)]
    protected static extern void XRRelease(IntPtr pointer);

    [DllImport(AlraLioDeviceDllName)]
    private static extern IntPtr XRCopyDescription(IntPtr pointer);

    [Conditional("DEBUG")]
    [DllImport(AlraLioDeviceDllName)]
    private static extern void XRShow(IntPtr pointer);

    public XRBase(IntPtr pointer, bool releasePointerOnDispose)
    {
      Pointer = pointer;
      _releasePointerOnDispose = releasePointerOnDispose;
    }

    ~XRBase()
    {
      Dispose(false);
    }

    public void Dispose()
    {
      Dispose(true);
    }

    private void Dispose(bool disposing)
    {
      if (!_disposed)
      {
        // Subclass cleanup runs while Pointer is still valid, so child wrappers can still be
        // disposed against a live handle.
        OnDispose();

        // When ownership was handed over, this adds one release on top of the one the setter makes
        // at the next step.
        if (_releasePointerOnDispose)
        {
          Release();
        }
        // Clearing through the setter releases the retain that the constructor's assignment took.
        Pointer = IntPtr.Zero;

        // Later calls from Dispose or from the finalizer then do nothing.
        _disposed = true;

        if (disposing)
        {
          GC.SuppressFinalize(this);
        }
      }
    }

    protected virtual void OnDispose()
    {
    }

    public IntPtr Pointer
    {
      get { return _pointer; }
      protected set
      {
        // Releasing before replacing matches each retain made below, and a zero handle is neither
        // released nor retained.
        if (_pointer != IntPtr.Zero)
        {
          Release();
        }

        _pointer = value;

        if (_pointer != IntPtr.Zero)
        {
          Retain();
        }
      }
    }

    private void Retain()
    {
      XRRetain(Pointer);
    }

    private void Release()
    {
      XRRelease(Pointer);
    }

    public string DebugDescription
    {
      get
      {
        // The description is a copy, so its wrapper is told to release it; it is disposed once the
        // string has been read.
        using (var descriptionWrapper = new XRStringWrapper(XRCopyDescription(Pointer), true))
        {
          return descriptionWrapper.StringValue;
        }
      }
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      var xr = obj as XRBase;
      if (xr == null) return false;
      return Equals(xr);
    }

    public bool Equals(XRBase other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      // Equality depends only on the handle, so the hash code below also uses only Pointer, which
      // keeps the two consistent.
      return other.Pointer.Equals(Pointer);
    }

    public override int GetHashCode()
    {
      return Pointer.GetHashCode();
    }

    public static bool operator ==(XRBase left, XRBase right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(XRBase left, XRBase right)
    {
      return !Equals(left, right);
    }

    [Conditional("DEBUG")]
    public void DebugToConsole()
    {
      XRShow(Pointer);
    }

    protected static T TryCall<T>(Func<IntPtr, T> method, IntPtr arg)
    {
      // Fixes the argument type as IntPtr so callers pass only the native method and the handle.
      return TryCall<IntPtr, T>(method, arg);
    }

    protected static TResult TryCall<T, TResult>(Func<T, TResult> method, T arg)
    {
      try
      {
        return method(arg);
      }
      catch (AccessViolationException ex)
      {
        if (IsLogErrorEnabled)
        {
          Log.ErrorFormat("Detected and handled memory error:{0}{1}", Environment.NewLine, ex);
        }
      }
      // Reached only after a caught access violation, so callers get null, zero or false and must
      // treat that as a failure.
      return default(TResult);
    }
  }
}
