// Stand-in for DirectSound microphone capture (SharpDX.DirectSound) on Linux, which lacks it: the
// ring fills by the wall clock with the PCM WAV named by STUB_MIC_WAV, looped, or with silence.
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace SharpDX.Multimedia
{
    public enum WaveFormatEncoding : short
    {
        Pcm = 1
    }

    public class WaveFormat
    {
        public int AverageBytesPerSecond { get; private set; }
        public int BlockAlign { get; private set; }

        // The ring needs only the byte rate and the frame size.
        public static WaveFormat CreateCustomFormat(WaveFormatEncoding tag, int sampleRate, int channels, int averageBytesPerSecond, int blockAlign, int bitsPerSample)
        {
            return new WaveFormat { AverageBytesPerSecond = averageBytesPerSecond, BlockAlign = blockAlign };
        }
    }
}

namespace SharpDX.DirectSound
{
    public enum LockFlags
    {
        FromWriteCursor = 1
    }

    public class DeviceInformation
    {
        public Guid DriverGuid;
        public string Description;
    }

    public class DirectSoundCapture : ComObject
    {
        public DirectSoundCapture(Guid driverGuid)
        {
            if (!GetDevices().Exists(device => device.DriverGuid == driverGuid))
            {
                // DSERR_NODRIVER, as for a device that is not there.
                throw new SharpDXException(new Result(unchecked((int)0x88780078)));
            }
        }

        // DirectSound lists the default device first, under an empty GUID.
        public static List<DeviceInformation> GetDevices()
        {
            return new List<DeviceInformation>
            {
                new DeviceInformation { Description = "Primary Sound Capture Driver" },
                new DeviceInformation { DriverGuid = new Guid("5d1f3c2a-6b0e-4c8d-9a47-3e2b1f0c7d91"), Description = "Microphone" }
            };
        }
    }

    public class CaptureBufferDescription
    {
        public int BufferBytes;
        public Multimedia.WaveFormat Format;
    }

    public class CaptureBuffer : ComObject
    {
        private readonly byte[] ring;
        private readonly int bytesPerSecond, blockAlign;
        private readonly WaveFileReader source;
        // Runs only while capturing: Stop freezes the position, as on the device.
        private readonly Stopwatch clock = new Stopwatch();
        private long written;

        public CaptureBuffer(DirectSoundCapture capture, CaptureBufferDescription description)
        {
            ring = new byte[description.BufferBytes];
            bytesPerSecond = description.Format.AverageBytesPerSecond;
            blockAlign = description.Format.BlockAlign;
            string path = Environment.GetEnvironmentVariable("STUB_MIC_WAV");
            if (!string.IsNullOrEmpty(path))
            {
                source = new WaveFileReader(path);
            }
        }

        public void Start(bool looping)
        {
            clock.Start();
        }

        public void Stop()
        {
            lock (ring)
            {
                Fill();
                clock.Stop();
            }
        }

        public int CurrentCapturePosition
        {
            get
            {
                lock (ring)
                {
                    Fill();
                    return (int)(written % ring.Length);
                }
            }
        }

        // count is in Ts, bufferOffset in bytes; past the ring's end the read goes on at 0.
        public void Read<T>(T[] data, int startIndex, int count, int bufferOffset, LockFlags flags) where T : struct
        {
            lock (ring)
            {
                Fill();
                int size = Buffer.ByteLength(data) / data.Length;
                for (int i = 0; i < count * size; i++)
                {
                    Buffer.SetByte(data, startIndex * size + i, ring[(bufferOffset + i) % ring.Length]);
                }
            }
        }

        // Up to the clock in whole frames; all that is due is read, keeping the source in time.
        private void Fill()
        {
            long due = clock.ElapsedTicks * bytesPerSecond / Stopwatch.Frequency / blockAlign * blockAlign;
            while (written < due)
            {
                int at = (int)(written % ring.Length);
                int n = (int)Math.Min(due - written, ring.Length - at);
                if (source != null)
                {
                    n = source.Read(ring, at, n);
                    if (n == 0)
                    {
                        source.Position = 0;
                    }
                }
                written += n;
            }
        }

        protected override void Dispose(bool disposing)
        {
            source?.Dispose();
        }
    }
}
