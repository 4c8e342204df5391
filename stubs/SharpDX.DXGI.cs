// Stand-in for DXGI (adapters, outputs, desktop duplication, swap chains) on Linux. Outputs are
// the Windows Forms screens, duplication grabs the screen with Graphics.CopyFromScreen, and a
// swap chain presents its back buffer by drawing it into its window with GDI+.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SharpDX.Mathematics.Interop;

namespace SharpDX.DXGI
{
    public static class ResultCode
    {
        public static readonly ResultDescriptor NotFound = new ResultDescriptor(unchecked((int)0x887A0002));
        public static readonly ResultDescriptor Unsupported = new ResultDescriptor(unchecked((int)0x887A0004));
        public static readonly ResultDescriptor WaitTimeout = new ResultDescriptor(unchecked((int)0x887A0027));
    }

    public enum Format
    {
        B8G8R8A8_UNorm = 87
    }

    public enum SwapEffect
    {
        FlipDiscard = 4
    }

    public enum Scaling
    {
        None = 1
    }

    [Flags]
    public enum Usage
    {
        RenderTargetOutput = 32
    }

    [Flags]
    public enum PresentFlags
    {
        None = 0
    }

    public enum OutputDuplicatePointerShapeType
    {
        Monochrome = 1,
        Color = 2,
        MaskedColor = 4
    }

    public struct SampleDescription
    {
        public int Count, Quality;

        public SampleDescription(int count, int quality)
        {
            Count = count;
            Quality = quality;
        }
    }

    public struct SwapChainDescription1
    {
        public int Width, Height, BufferCount;
        public Format Format;
        public SampleDescription SampleDescription;
        public Usage Usage;
        public Scaling Scaling;
        public SwapEffect SwapEffect;
    }

    public struct OutputDescription
    {
        public RawRectangle DesktopBounds;
    }

    public struct OutputDuplicatePointerPosition
    {
        public RawPoint Position;
        public bool Visible;
    }

    public struct OutputDuplicateFrameInformation
    {
        public long LastPresentTime, LastMouseUpdateTime;
        public OutputDuplicatePointerPosition PointerPosition;
        public int PointerShapeBufferSize;
    }

    public struct OutputDuplicatePointerShapeInformation
    {
        public int Type, Width, Height, Pitch;
        public RawPoint HotSpot;
    }

    public class Factory1 : ComObject
    {
        public Adapter1 GetAdapter1(int index)
        {
            // Only adapter 0 exists in this stub, while DXGI lists every adapter in the system
            // before answering NotFound.
            if (index != 0)
            {
                throw new SharpDXException(ResultCode.NotFound);
            }
            return new Adapter1();
        }
    }

    public class Factory2 : Factory1
    {
    }

    public class Adapter1 : ComObject
    {
        internal Adapter1()
        {
        }

        public Output GetOutput(int index)
        {
            if (index < 0 || index >= Screen.AllScreens.Length)
            {
                throw new SharpDXException(ResultCode.NotFound);
            }
            return new Output { Native = Screen.AllScreens[index] };
        }
    }

    /// <summary>
    /// Native is the Screen, so an Output1 made from the pointer finds the same screen.
    /// </summary>
    public class Output : ComObject
    {
        internal Output()
        {
        }

        public OutputDescription Description
        {
            get
            {
                var bounds = ((Screen)Native).Bounds;
                return new OutputDescription { DesktopBounds = new RawRectangle(bounds.Left, bounds.Top, bounds.Right, bounds.Bottom) };
            }
        }
    }

    public class Output1 : Output
    {
        public Output1(IntPtr nativePtr)
        {
            Native = FromPointer(nativePtr);
        }

        public OutputDuplication DuplicateOutput(ComObject device)
        {
            var screen = (Screen)Native;
            if (screen.BitsPerPixel < 24)
            {
                throw new SharpDXException(ResultCode.Unsupported);
            }
            return new OutputDuplication(screen.Bounds);
        }
    }

    public class OutputDuplication : ComObject
    {
        private const int PointerSize = 32, PointerPitch = PointerSize / 8;
        private readonly Rectangle bounds;
        private readonly System.Drawing.Bitmap grab;
        private readonly Graphics grabGraphics;
        /// <summary>
        /// Two buffers taking turns, so the frame handed out stays intact until the next
        /// AcquireNextFrame while the following grab goes into the other.
        /// </summary>
        private Pixels last, spare;
        private Point pointer;
        private bool first = true;

        internal OutputDuplication(Rectangle bounds)
        {
            this.bounds = bounds;
            grab = new System.Drawing.Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppArgb);
            grabGraphics = Graphics.FromImage(grab);
            last = new Pixels(bounds.Width, bounds.Height);
            spare = new Pixels(bounds.Width, bounds.Height);
        }

        public void AcquireNextFrame(int timeoutInMilliseconds, out OutputDuplicateFrameInformation frameInfoRef, out Resource desktopResourceOut)
        {
            var waited = Stopwatch.StartNew();
            // This stub grabs the screen over and over until something changes or time runs out,
            // while DXGI waits without polling.
            while (true)
            {
                Grab(spare);
                bool imageChanged = first || !SameData(spare.Data, last.Data);
                var position = Cursor.Position;
                bool pointerMoved = first || position != pointer;
                if (imageChanged || pointerMoved)
                {
                    frameInfoRef = new OutputDuplicateFrameInformation();
                    long now = Stopwatch.GetTimestamp();
                    if (imageChanged)
                    {
                        var grabbed = spare;
                        spare = last;
                        last = grabbed;
                        frameInfoRef.LastPresentTime = now;
                    }
                    if (pointerMoved)
                    {
                        pointer = position;
                        frameInfoRef.LastMouseUpdateTime = now;
                        // Visible is always true in this stub, whereas DXGI reports whether the
                        // pointer is actually shown.
                        frameInfoRef.PointerPosition.Visible = true;
                        frameInfoRef.PointerPosition.Position = new RawPoint(position.X - bounds.X, position.Y - bounds.Y);
                    }
                    if (first)
                    {
                        // The pointer never changes shape here, so it is handed out once.
                        frameInfoRef.PointerShapeBufferSize = PointerPitch * PointerSize * 2;
                        first = false;
                    }
                    desktopResourceOut = new Resource { Native = last };
                    return;
                }
                if (waited.ElapsedMilliseconds >= timeoutInMilliseconds)
                {
                    throw new SharpDXException(ResultCode.WaitTimeout);
                }
            }
        }

        /// <summary>
        /// Frames live in managed buffers that need no handing back.
        /// </summary>
        public void ReleaseFrame()
        {
        }

        /// <summary>
        /// A plain arrow in DXGI's monochrome layout: an AND mask above an XOR mask, one bit a
        /// pixel, most significant bit first. AND 1 keeps the screen, AND 0 with XOR 0 is black
        /// and AND 0 with XOR 1 is white.
        /// </summary>
        public void GetFramePointerShape(int pointerShapeBufferSize, IntPtr pointerShapeBufferRef, out int pointerShapeBufferSizeRequiredRef, out OutputDuplicatePointerShapeInformation pointerShapeInfoRef)
        {
            var shape = new byte[PointerPitch * PointerSize * 2];
            for (int y = 0; y < PointerSize; y++)
            {
                for (int x = 0; x < PointerSize; x++)
                {
                    int bit = 0x80 >> (x % 8);
                    if (!InArrow(x, y))
                    {
                        shape[y * PointerPitch + x / 8] |= (byte)bit;
                    }
                    else if (InArrow(x - 1, y) && InArrow(x + 1, y) && InArrow(x, y - 1) && InArrow(x, y + 1))
                    {
                        shape[(y + PointerSize) * PointerPitch + x / 8] |= (byte)bit;
                    }
                }
            }
            // The caller's buffer size is ignored here, while DXGI fails with MORE_DATA when the
            // buffer is too small.
            Marshal.Copy(shape, 0, pointerShapeBufferRef, shape.Length);
            pointerShapeBufferSizeRequiredRef = shape.Length;
            pointerShapeInfoRef = new OutputDuplicatePointerShapeInformation
            {
                Type = (int)OutputDuplicatePointerShapeType.Monochrome,
                Width = PointerSize,
                Height = PointerSize * 2,
                Pitch = PointerPitch
            };
        }

        /// <summary>
        /// A head from the tip at 0,0 down to 0,16 and 11,11, and a tail slanting down from it.
        /// </summary>
        private static bool InArrow(int x, int y)
        {
            return x >= 0 && ((x <= y && 5 * x <= 11 * (16 - y)) || (y >= 9 && y <= 20 && x - y / 2 >= 1 && x - y / 2 <= 3));
        }

        private void Grab(Pixels target)
        {
            grabGraphics.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size);
            var data = grab.LockBits(new Rectangle(0, 0, bounds.Width, bounds.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < bounds.Height; y++)
            {
                Marshal.Copy(data.Scan0 + y * data.Stride, target.Data, y * bounds.Width * 4, bounds.Width * 4);
            }
            grab.UnlockBits(data);
        }

        private static unsafe bool SameData(byte[] a, byte[] b)
        {
            // Eight bytes at a time: a byte loop over a whole screen costs milliseconds under Mono.
            fixed (byte* pa = a, pb = b)
            {
                long* la = (long*)pa, lb = (long*)pb;
                int count = a.Length / 8;
                for (int i = 0; i < count; i++)
                {
                    if (la[i] != lb[i])
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        protected override void Dispose(bool disposing)
        {
            grabGraphics.Dispose();
            grab.Dispose();
        }
    }

    public class Resource : ComObject
    {
        internal Resource()
        {
        }
    }

    public class Surface : ComObject
    {
        internal Surface()
        {
        }
    }

    public class Device : ComObject
    {
        internal Device()
        {
        }
    }

    public class Device1 : Device
    {
        internal Device1()
        {
        }

        /// <summary>
        /// Nothing is queued here: Present draws at once.
        /// </summary>
        public int MaximumFrameLatency { get; set; }
    }

    /// <summary>
    /// One back buffer only: Present copies it to the window at once, so there is nothing to
    /// flip.
    /// </summary>
    public class SwapChain1 : ComObject
    {
        private readonly IntPtr hwnd;
        private readonly Pixels backBuffer;

        public SwapChain1(Factory2 factory, ComObject device, IntPtr hwnd, ref SwapChainDescription1 description)
        {
            this.hwnd = hwnd;
            backBuffer = new Pixels(description.Width, description.Height);
        }

        public T GetBackBuffer<T>(int index) where T : ComObject
        {
            // Any index gives the one buffer here, while flip-model swap chains under Direct3D 11
            // expose buffer 0 only.
            return ViewOf<T>(backBuffer);
        }

        /// <summary>
        /// The sync interval and flags are ignored, so nothing waits for vertical blank, unlike
        /// DXGI with an interval of 1 or more.
        /// </summary>
        public void Present(int syncInterval, PresentFlags flags)
        {
            var control = Control.FromHandle(hwnd);
            if (control == null)
            {
                return;
            }
            using (var image = new System.Drawing.Bitmap(backBuffer.Width, backBuffer.Height, PixelFormat.Format32bppRgb))
            {
                var data = image.LockBits(new Rectangle(0, 0, backBuffer.Width, backBuffer.Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppRgb);
                for (int y = 0; y < backBuffer.Height; y++)
                {
                    Marshal.Copy(backBuffer.Data, y * backBuffer.Width * 4, data.Scan0 + y * data.Stride, backBuffer.Width * 4);
                }
                image.UnlockBits(data);
                using (var graphics = control.CreateGraphics())
                {
                    graphics.DrawImageUnscaled(image, 0, 0);
                }
            }
        }
    }
}
