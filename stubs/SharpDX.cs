// Stand-in for SharpDX's core types (SharpDX, SharpDX.Mathematics.Interop) on Linux, where the
// DirectX libraries that SharpDX wraps do not exist. COM objects are plain managed objects here.
using System;
using System.Runtime.InteropServices;

namespace SharpDX
{
    public class ComObject : IDisposable
    {
        /// <summary>
        /// The object this is a view of; every view that QueryInterface makes shares it, as COM
        /// interfaces of one object do.
        /// </summary>
        internal object Native;
        private GCHandle handle;

        public ComObject()
        {
            Native = this;
        }

        /// <summary>
        /// Made on first use only, since the handle keeps Native alive until Dispose.
        /// </summary>
        public IntPtr NativePointer
        {
            get
            {
                if (!handle.IsAllocated)
                {
                    handle = GCHandle.Alloc(Native);
                }
                // A GCHandle here, which only FromPointer turns back into Native, whereas in
                // SharpDX this is the COM interface pointer that native code calls.
                return GCHandle.ToIntPtr(handle);
            }
        }

        public bool IsDisposed { get; private set; }

        internal static object FromPointer(IntPtr pointer)
        {
            return GCHandle.FromIntPtr(pointer).Target;
        }

        public T QueryInterface<T>() where T : ComObject
        {
            // Never fails here, since any ComObject type gets a view, whereas SharpDX throws a
            // SharpDXException when the object lacks the interface.
            return ViewOf<T>(Native);
        }

        internal static T ViewOf<T>(object native) where T : ComObject
        {
            var view = (T)Activator.CreateInstance(typeof(T), true);
            view.Native = native;
            return view;
        }

        public void Dispose()
        {
            if (!IsDisposed)
            {
                IsDisposed = true;
                if (handle.IsAllocated)
                {
                    handle.Free();
                }
                Dispose(true);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }

    /// <summary>
    /// BGRA pixels, four bytes each, rows Width * 4 bytes apart: what a texture, surface or bitmap
    /// holds in place of GPU memory.
    /// </summary>
    internal sealed class Pixels
    {
        public readonly int Width, Height;
        public readonly byte[] Data;

        public Pixels(int width, int height)
        {
            Width = width;
            Height = height;
            Data = new byte[width * height * 4];
        }
    }

    public struct Size2
    {
        public int Width, Height;

        public Size2(int width, int height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct Size2F
    {
        public float Width, Height;

        public Size2F(float width, float height)
        {
            Width = width;
            Height = height;
        }
    }

    public struct DataPointer
    {
        public IntPtr Pointer;
        public int Size;

        public DataPointer(IntPtr pointer, int size)
        {
            Pointer = pointer;
            Size = size;
        }
    }

    public struct Result
    {
        public int Code;

        public Result(int code)
        {
            Code = code;
        }

        public static bool operator ==(Result left, Result right)
        {
            return left.Code == right.Code;
        }

        public static bool operator !=(Result left, Result right)
        {
            return left.Code != right.Code;
        }

        public override bool Equals(object obj)
        {
            return obj is Result && ((Result)obj).Code == Code;
        }

        public override int GetHashCode()
        {
            return Code;
        }
    }

    public sealed class ResultDescriptor
    {
        public int Code { get; private set; }

        public ResultDescriptor(int code)
        {
            Code = code;
        }

        public static implicit operator Result(ResultDescriptor descriptor)
        {
            return new Result(descriptor.Code);
        }
    }

    public class SharpDXException : Exception
    {
        public Result ResultCode { get; private set; }

        public SharpDXException(Result result) : base("HRESULT 0x" + result.Code.ToString("X8"))
        {
            ResultCode = result;
        }
    }
}

namespace SharpDX.Mathematics.Interop
{
    public struct RawPoint
    {
        public int X, Y;

        public RawPoint(int x, int y)
        {
            X = x;
            Y = y;
        }
    }

    public struct RawRectangle
    {
        public int Left, Top, Right, Bottom;

        public RawRectangle(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public struct RawRectangleF
    {
        public float Left, Top, Right, Bottom;

        public RawRectangleF(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public struct RawColor4
    {
        public float R, G, B, A;

        public RawColor4(float r, float g, float b, float a)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }
    }
}
