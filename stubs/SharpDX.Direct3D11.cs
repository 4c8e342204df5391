// Stand-in for Direct3D 11 on Linux: the device and its immediate context work on textures that
// are BGRA pixels in managed memory instead of GPU memory.
using System;
using SharpDX.DXGI;

namespace SharpDX.Direct3D11
{
    [Flags]
    public enum DeviceCreationFlags
    {
        BgraSupport = 32,
        VideoSupport = 2048
    }

    [Flags]
    public enum BindFlags
    {
        ShaderResource = 8,
        RenderTarget = 32
    }

    [Flags]
    public enum CpuAccessFlags
    {
        None = 0
    }

    [Flags]
    public enum ResourceOptionFlags
    {
        None = 0
    }

    public enum ResourceUsage
    {
        Default = 0
    }

    public struct Texture2DDescription
    {
        public int Width, Height, MipLevels, ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public ResourceOptionFlags OptionFlags;
    }

    public class Device : ComObject
    {
        public Device(Adapter1 adapter, DeviceCreationFlags flags)
        {
            ImmediateContext = new DeviceContext();
        }

        public DeviceContext ImmediateContext { get; private set; }
    }

    public class DeviceContext : ComObject
    {
        internal DeviceContext()
        {
        }

        /// <summary>
        /// Where the sizes differ only the rows and columns both have are copied, from the top
        /// left.
        /// </summary>
        public void CopyResource(Resource source, Resource destination)
        {
            var from = (Pixels)source.Native;
            var to = (Pixels)destination.Native;
            int rowBytes = Math.Min(from.Width, to.Width) * 4;
            int rows = Math.Min(from.Height, to.Height);
            for (int y = 0; y < rows; y++)
            {
                Buffer.BlockCopy(from.Data, y * from.Width * 4, to.Data, y * to.Width * 4, rowBytes);
            }
        }
    }

    public class Resource : ComObject
    {
        internal Resource()
        {
        }

        public static T FromSwapChain<T>(SwapChain1 swapChain, int index) where T : ComObject
        {
            return swapChain.GetBackBuffer<T>(index);
        }
    }

    public class Texture2D : Resource
    {
        private Texture2D()
        {
        }

        public Texture2D(Device device, Texture2DDescription description)
        {
            Native = new Pixels(description.Width, description.Height);
        }
    }
}

namespace SharpDX.Direct3D
{
    public class DeviceMultithread : ComObject
    {
        internal DeviceMultithread()
        {
        }

        /// <summary>
        /// Nothing to guard: each call on the device works on its own arrays and keeps no state
        /// between calls.
        /// </summary>
        public void SetMultithreadProtected(bool isMTProtected)
        {
        }
    }
}
