// Stand-in for Media Foundation (SharpDX.MediaFoundation) on Linux, which has no Media Foundation.
// The sink writer hands the encoding to Debian's ffmpeg: video frames go to a libx264 process as
// raw BGRA at the stream's frame rate, audio is kept as raw PCM, and Finalize muxes both, the audio
// encoded to AAC, into one .mp4 at the writer's path.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace SharpDX.MediaFoundation
{
    public static class MediaManager
    {
        /// <summary>
        /// Does nothing here, unlike SharpDX, where Startup calls MFStartup and Shutdown calls
        /// MFShutdown to bring Media Foundation up and down.
        /// </summary>
        public static void Startup()
        {
        }

        public static void Shutdown()
        {
        }
    }

    /// <summary>
    /// Keys are told apart by identity; the GUIDs behind the real ones matter to no caller here.
    /// </summary>
    public sealed class MediaAttributeKey<T>
    {
    }

    public static class SinkWriterAttributeKeys
    {
        public static readonly MediaAttributeKey<int> ReadwriteEnableHardwareTransforms = new MediaAttributeKey<int>();
        public static readonly MediaAttributeKey<int> DisableThrottling = new MediaAttributeKey<int>();
        public static readonly MediaAttributeKey<ComObject> D3DManager = new MediaAttributeKey<ComObject>();
    }

    public static class MediaTypeAttributeKeys
    {
        public static readonly MediaAttributeKey<Guid> MajorType = new MediaAttributeKey<Guid>();
        public static readonly MediaAttributeKey<Guid> Subtype = new MediaAttributeKey<Guid>();
        public static readonly MediaAttributeKey<int> AvgBitrate = new MediaAttributeKey<int>();
        public static readonly MediaAttributeKey<int> InterlaceMode = new MediaAttributeKey<int>();
        public static readonly MediaAttributeKey<long> FrameSize = new MediaAttributeKey<long>();
        public static readonly MediaAttributeKey<long> FrameRate = new MediaAttributeKey<long>();
        public static readonly MediaAttributeKey<long> PixelAspectRatio = new MediaAttributeKey<long>();
        public static readonly MediaAttributeKey<int> AudioNumChannels = new MediaAttributeKey<int>();
        public static readonly MediaAttributeKey<int> AudioSamplesPerSecond = new MediaAttributeKey<int>();
        public static readonly MediaAttributeKey<int> AudioBitsPerSample = new MediaAttributeKey<int>();
        public static readonly MediaAttributeKey<int> AudioBlockAlignment = new MediaAttributeKey<int>();
        public static readonly MediaAttributeKey<int> AudioAvgBytesPerSecond = new MediaAttributeKey<int>();
    }

    public static class MediaTypeGuids
    {
        public static readonly Guid Video = new Guid("73646976-0000-0010-8000-00aa00389b71");
        public static readonly Guid Audio = new Guid("73647561-0000-0010-8000-00aa00389b71");
    }

    public static class VideoFormatGuids
    {
        public static readonly Guid H264 = new Guid("34363248-0000-0010-8000-00aa00389b71");
        public static readonly Guid Rgb32 = new Guid("00000016-0000-0010-8000-00aa00389b71");
    }

    public static class AudioFormatGuids
    {
        public static readonly Guid Aac = new Guid("00001610-0000-0010-8000-00aa00389b71");
        public static readonly Guid Pcm = new Guid("00000001-0000-0010-8000-00aa00389b71");
    }

    public enum VideoInterlaceMode
    {
        Progressive = 2
    }

    public class MediaAttributes : ComObject
    {
        private readonly Dictionary<object, object> values = new Dictionary<object, object>();

        public MediaAttributes()
        {
        }

        public MediaAttributes(int initialSize)
        {
        }

        public void Set<T>(MediaAttributeKey<T> key, T value)
        {
            values[key] = value;
        }

        public T Get<T>(MediaAttributeKey<T> key)
        {
            // A key that was never set throws KeyNotFoundException here, whereas SharpDX throws a
            // SharpDXException carrying the attribute-not-found HRESULT.
            return (T)values[key];
        }
    }

    public class MediaType : MediaAttributes
    {
    }

    /// <summary>
    /// Frames are read from the textures' own pixels, so the device needs no handing on.
    /// </summary>
    public class DXGIDeviceManager : ComObject
    {
        public void ResetDevice(ComObject device)
        {
        }
    }

    public class MediaBuffer : ComObject
    {
        internal byte[] Memory;
        /// <summary>
        /// Set instead of Memory for a buffer over a DXGI surface.
        /// </summary>
        internal Pixels Surface;
        private GCHandle pin;

        public int CurrentLength { get; set; }

        public IntPtr Lock(out int maxLength, out int currentLength)
        {
            maxLength = Memory.Length;
            currentLength = CurrentLength;
            pin = GCHandle.Alloc(Memory, GCHandleType.Pinned);
            return pin.AddrOfPinnedObject();
        }

        public void Unlock()
        {
            pin.Free();
        }
    }

    public class Sample : ComObject
    {
        internal MediaBuffer Buffer;

        public long SampleTime { get; set; }
        public long SampleDuration { get; set; }

        public void AddBuffer(MediaBuffer buffer)
        {
            Buffer = buffer;
        }
    }

    public static class MediaFactory
    {
        public static SinkWriter CreateSinkWriterFromURL(string url, IntPtr byteStream, MediaAttributes attributes)
        {
            // The byte stream and the attributes are ignored here, whereas Media Foundation
            // applies attributes such as hardware transforms, throttling and the D3D manager to
            // the writer it creates.
            return new SinkWriter(url);
        }

        public static Sample CreateSample()
        {
            return new Sample();
        }

        public static void CreateMemoryBuffer(int maxLength, out MediaBuffer buffer)
        {
            buffer = new MediaBuffer { Memory = new byte[maxLength] };
        }

        public static void CreateDXGISurfaceBuffer(Guid riid, ComObject surface, int subresourceIndex, bool bottomUpWhenLinear, out MediaBuffer buffer)
        {
            // The subresource index and the bottom-up flag are ignored, and the buffer shares the
            // surface's Pixels instead of wrapping a DXGI surface.
            buffer = new MediaBuffer { Surface = (Pixels)surface.Native };
        }
    }

    public class SinkWriter : ComObject
    {
        private readonly string path;
        private readonly List<MediaType> outputTypes = new List<MediaType>();
        private readonly Dictionary<int, MediaType> inputTypes = new Dictionary<int, MediaType>();
        private readonly string videoTemp = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
        private readonly string audioTemp = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pcm");
        private Process videoProcess;
        private byte[] lastFrame;
        private long framesWritten;
        private FileStream audioFile;
        private int audioRate, audioChannels, audioBlockAlign;

        internal SinkWriter(string url)
        {
            // Media Foundation takes Windows paths; ffmpeg runs outside Mono's path mapping.
            path = url.Replace('\\', '/');
        }

        public void AddStream(MediaType mediaType, out int streamIndex)
        {
            streamIndex = outputTypes.Count;
            outputTypes.Add(mediaType);
        }

        public void SetInputMediaType(int streamIndex, MediaType inputType, MediaAttributes encodingParameters)
        {
            // The input type is stored without any check and encodingParameters is ignored,
            // whereas Media Foundation rejects an input type it cannot convert to the stream's
            // output type.
            inputTypes[streamIndex] = inputType;
        }

        /// <summary>
        /// Empty here, so nothing stops samples from coming before it, whereas Media Foundation
        /// fails WriteSample with an invalid-request error until BeginWriting has been called.
        /// </summary>
        public void BeginWriting()
        {
        }

        public void WriteSample(int streamIndex, Sample sample)
        {
            if (outputTypes[streamIndex].Get(MediaTypeAttributeKeys.MajorType) == MediaTypeGuids.Video)
            {
                WriteFrame(streamIndex, sample);
            }
            else
            {
                WriteSound(streamIndex, sample);
            }
        }

        /// <summary>
        /// Puts the frame in the slot of its sample time at the stream's frame rate: the frame
        /// before it repeats to fill skipped slots, and a frame whose slot is taken is dropped.
        /// </summary>
        private void WriteFrame(int streamIndex, Sample sample)
        {
            MediaType output = outputTypes[streamIndex];
            long rate = output.Get(MediaTypeAttributeKeys.FrameRate);
            // Media Foundation keeps each sample's own time stamp, but here frames are forced onto
            // a fixed grid. FrameRate packs the numerator in the high 32 bits and the denominator
            // in the low 32, so a sample at 5,000,000 ticks (0.5 s) at 30/1 lands in slot 15.
            long slot = (long)Math.Round(sample.SampleTime / (double)TimeSpan.TicksPerSecond * (rate >> 32) / (rate & 0xFFFFFFFF));
            if (slot < framesWritten)
            {
                return;
            }

            Pixels frame = sample.Buffer.Surface;
            if (videoProcess == null)
            {
                long size = inputTypes[streamIndex].Get(MediaTypeAttributeKeys.FrameSize);
                videoProcess = StartFfmpeg(string.Format(
                    "-f rawvideo -pix_fmt bgra -s {0}x{1} -framerate {2}/{3} -i - -c:v libx264 -preset ultrafast -b:v {4} -pix_fmt yuv420p -f mp4 \"{5}\"",
                    size >> 32, size & 0xFFFFFFFF, rate >> 32, rate & 0xFFFFFFFF,
                    output.Get(MediaTypeAttributeKeys.AvgBitrate), videoTemp), true);
                lastFrame = new byte[frame.Data.Length];
                Buffer.BlockCopy(frame.Data, 0, lastFrame, 0, lastFrame.Length);
            }

            Stream input = videoProcess.StandardInput.BaseStream;
            for (; framesWritten < slot; framesWritten++)
            {
                input.Write(lastFrame, 0, lastFrame.Length);
            }
            input.Write(frame.Data, 0, lastFrame.Length);
            framesWritten++;
            Buffer.BlockCopy(frame.Data, 0, lastFrame, 0, lastFrame.Length);
        }

        private void WriteSound(int streamIndex, Sample sample)
        {
            if (audioFile == null)
            {
                MediaType input = inputTypes[streamIndex];
                audioRate = input.Get(MediaTypeAttributeKeys.AudioSamplesPerSecond);
                audioChannels = input.Get(MediaTypeAttributeKeys.AudioNumChannels);
                audioBlockAlign = input.Get(MediaTypeAttributeKeys.AudioBlockAlignment);
                audioFile = new FileStream(audioTemp, FileMode.Create);
                // As the AAC encoder does, the first sample's time places the track and later
                // samples follow on by their length, so gaps between sample times add no silence.
                long start = sample.SampleTime * audioRate / TimeSpan.TicksPerSecond * audioBlockAlign;
                audioFile.SetLength(Math.Max(start, 0));
                audioFile.Position = audioFile.Length;
            }

            audioFile.Write(sample.Buffer.Memory, 0, sample.Buffer.CurrentLength);
        }

        /// <summary>
        /// Waits for the video encoder, then muxes what each stream received into the .mp4.
        /// </summary>
        public void Finalize()
        {
            string inputs = "";
            if (videoProcess != null)
            {
                videoProcess.StandardInput.Close();
                videoProcess.WaitForExit();
                Check(videoProcess);
                inputs += string.Format("-i \"{0}\" ", videoTemp);
            }
            if (audioFile != null)
            {
                audioFile.Dispose();
                inputs += string.Format("-f s16le -ar {0} -ac {1} -i \"{2}\" ", audioRate, audioChannels, audioTemp);
            }

            int aacBitrate = 0;
            foreach (MediaType output in outputTypes)
            {
                if (output.Get(MediaTypeAttributeKeys.MajorType) == MediaTypeGuids.Audio)
                {
                    aacBitrate = output.Get(MediaTypeAttributeKeys.AudioAvgBytesPerSecond) * 8;
                }
            }

            using (Process mux = StartFfmpeg(string.Format("{0}-c:v copy -c:a aac -b:a {1} -f mp4 \"{2}\"", inputs, aacBitrate, path), false))
            {
                mux.WaitForExit();
                Check(mux);
            }
        }

        private static Process StartFfmpeg(string arguments, bool piped)
        {
            var info = new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -y " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = piped
            };
            return Process.Start(info);
        }

        /// <summary>
        /// E_FAIL, as a failed sink writer reports it.
        /// </summary>
        private static void Check(Process ffmpeg)
        {
            if (ffmpeg.ExitCode != 0)
            {
                throw new SharpDXException(new Result(unchecked((int)0x80004005)));
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (videoProcess != null)
            {
                if (!videoProcess.HasExited)
                {
                    videoProcess.Kill();
                }
                videoProcess.Dispose();
            }
            if (audioFile != null)
            {
                audioFile.Dispose();
            }
            File.Delete(videoTemp);
            File.Delete(audioTemp);
        }
    }
}
