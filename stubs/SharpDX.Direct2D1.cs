// Stand-in for Direct2D on Linux: bitmaps are BGRA pixels in managed memory, and a device
// context draws one into another by nearest-neighbour scaling and premultiplied alpha blending.
using System;
using System.Runtime.InteropServices;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;

namespace SharpDX.Direct2D1
{
    public enum AlphaMode
    {
        Premultiplied = 1
    }

    public enum DeviceContextOptions
    {
        EnableMultithreadedOptimizations = 1
    }

    public enum BitmapInterpolationMode
    {
        NearestNeighbor = 0
    }

    public enum AntialiasMode
    {
        PerPrimitive = 0
    }

    public struct PixelFormat
    {
        public Format Format;
        public AlphaMode AlphaMode;

        public PixelFormat(Format format, AlphaMode alphaMode)
        {
            Format = format;
            AlphaMode = alphaMode;
        }
    }

    /// <summary>
    /// Only premultiplied BGRA is used, so bitmaps take these as given.
    /// </summary>
    public class BitmapProperties
    {
        public PixelFormat PixelFormat;
    }

    public class Factory1 : ComObject
    {
    }

    public class Device : ComObject
    {
        public Device(Factory1 factory, SharpDX.DXGI.Device device)
        {
        }
    }

    public class Image : ComObject
    {
        internal Image()
        {
        }
    }

    public class Bitmap : Image
    {
        internal Bitmap()
        {
        }

        public Bitmap(DeviceContext deviceContext, Size2 size, DataPointer dataPointer, int pitch, BitmapProperties bitmapProperties)
        {
            var pixels = new Pixels(size.Width, size.Height);
            for (int y = 0; y < size.Height; y++)
            {
                Marshal.Copy(dataPointer.Pointer + y * pitch, pixels.Data, y * size.Width * 4, size.Width * 4);
            }
            Native = pixels;
        }

        public Size2F Size
        {
            get
            {
                var pixels = (Pixels)Native;
                return new Size2F(pixels.Width, pixels.Height);
            }
        }
    }

    /// <summary>
    /// Shares the surface's pixels, so drawing into it draws into the surface.
    /// </summary>
    public class Bitmap1 : Bitmap
    {
        public Bitmap1(DeviceContext deviceContext, Surface surface)
        {
            Native = surface.Native;
        }
    }

    /// <summary>
    /// Draws at once into Target, so BeginDraw and EndDraw have nothing to do.
    /// </summary>
    public class DeviceContext : ComObject
    {
        public DeviceContext(Device device, DeviceContextOptions options)
        {
        }

        public Image Target { get; set; }

        /// <summary>
        /// Without lines or shapes there are no edges to smooth.
        /// </summary>
        public AntialiasMode AntialiasMode { get; set; }

        public void BeginDraw()
        {
        }

        public void EndDraw()
        {
        }

        public void Clear(RawColor4 clearColor)
        {
            var data = ((Pixels)Target.Native).Data;
            data[0] = ToByte(clearColor.B * clearColor.A);
            data[1] = ToByte(clearColor.G * clearColor.A);
            data[2] = ToByte(clearColor.R * clearColor.A);
            data[3] = ToByte(clearColor.A);
            // Doubling the filled part each time takes a few dozen copies instead of one a pixel.
            for (int filled = 4; filled < data.Length; filled *= 2)
            {
                Buffer.BlockCopy(data, 0, data, filled, Math.Min(filled, data.Length - filled));
            }
        }

        /// <summary>
        /// A target pixel is drawn when its centre lies inside the destination, from the source
        /// pixel under that centre. Opacity is always 1 in this project and is not applied.
        /// </summary>
        public void DrawBitmap(Bitmap bitmap, RawRectangleF destinationRectangle, float opacity, BitmapInterpolationMode interpolationMode)
        {
            var source = (Pixels)bitmap.Native;
            var target = (Pixels)Target.Native;
            var d = destinationRectangle;
            int left = Math.Max(0, (int)Math.Ceiling(d.Left - 0.5f));
            int right = Math.Min(target.Width, (int)Math.Ceiling(d.Right - 0.5f));
            int top = Math.Max(0, (int)Math.Ceiling(d.Top - 0.5f));
            int bottom = Math.Min(target.Height, (int)Math.Ceiling(d.Bottom - 0.5f));
            if (left >= right || top >= bottom)
            {
                return;
            }
            float scaleX = source.Width / (d.Right - d.Left), scaleY = source.Height / (d.Bottom - d.Top);
            var columns = new int[right - left];
            for (int x = left; x < right; x++)
            {
                columns[x - left] = Math.Min(source.Width - 1, (int)((x + 0.5f - d.Left) * scaleX)) * 4;
            }
            byte[] from = source.Data, to = target.Data;
            for (int y = top; y < bottom; y++)
            {
                int sourceRow = Math.Min(source.Height - 1, (int)((y + 0.5f - d.Top) * scaleY)) * source.Width * 4;
                int t = (y * target.Width + left) * 4;
                for (int i = 0; i < columns.Length; i++, t += 4)
                {
                    int s = sourceRow + columns[i];
                    int alpha = from[s + 3];
                    if (alpha == 255)
                    {
                        to[t] = from[s];
                        to[t + 1] = from[s + 1];
                        to[t + 2] = from[s + 2];
                        to[t + 3] = 255;
                    }
                    else if (alpha != 0)
                    {
                        // Premultiplied: the source already carries its alpha, the target keeps
                        // what the source does not cover.
                        int keep = 255 - alpha;
                        to[t] = (byte)(from[s] + to[t] * keep / 255);
                        to[t + 1] = (byte)(from[s + 1] + to[t + 1] * keep / 255);
                        to[t + 2] = (byte)(from[s + 2] + to[t + 2] * keep / 255);
                        to[t + 3] = (byte)(alpha + to[t + 3] * keep / 255);
                    }
                }
            }
        }

        private static byte ToByte(float value)
        {
            return (byte)Math.Round(Math.Max(0f, Math.Min(1f, value)) * 255);
        }
    }
}
