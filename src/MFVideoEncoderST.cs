using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.MediaFoundation;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace TorlaTro
{
    /// <summary>
    /// Writes the frames and mixed audio of WindowDuplicator into an .mp4 through a Media
    /// Foundation sink writer: H.264 from RGB32 textures and AAC from 16-bit stereo PCM at the
    /// AudioQuality rate. Video comes from the capture thread and audio from the loopback callback,
    /// so every write and the final Stop are serialized on one lock.
    /// </summary>
    internal class MFVideoEncoderST : IDisposable
    {
        private const int audioChannels = 2, audioBitsPerSample = 16;
        private const int audioBlockAlign = audioChannels * audioBitsPerSample / 8;
        /// <summary>
        /// 128 kbit/s, one of the four rates the Media Foundation AAC encoder accepts.
        /// </summary>
        private const int aacBytesPerSecond = 16000;

        private readonly object writeLock = new object();
        private DXGIDeviceManager deviceManager;
        private SinkWriter sinkWriter;
        private int videoStreamIndex, audioStreamIndex;
        private int vidWidth, vidHeight;
        private long frameDuration;
        /// <summary>
        /// The rate WindowDuplicator mixes at: AudioQuality's "rate" part, 44100 when it has none.
        /// </summary>
        private int audioSampleRate;
        /// <summary>
        /// Stopwatch ticks at initEncoder; sample times count from here.
        /// </summary>
        private long startTicks;

        /// <summary>
        /// True from initEncoder until Stop has finished the file.
        /// </summary>
        public bool HasStarted { get; private set; }

        #region Method

        /// <summary>
        /// Opens the sink writer on path with a video stream of width x height at maxFrameRate, its
        /// average bitrate width * height * maxFrameRate * quality (1920x1080 at 60 and 0.07 gives
        /// about 8.7 Mbit/s), and a stereo AAC audio stream. disableThrottle is 1 to let the
        /// writer take samples faster than real time.
        /// </summary>
        public void initEncoder(string path, int width, int height, SharpDX.Direct3D11.Device device, double maxFrameRate, int disableThrottle, double quality)
        {
            vidWidth = width;
            vidHeight = height;
            // Frame rates such as 29.97 are kept as a thousandths fraction.
            long rateNumerator = (long)Math.Round(maxFrameRate * 1000);
            frameDuration = TimeSpan.TicksPerSecond * 1000 / rateNumerator;
            int rate;
            audioSampleRate = int.TryParse(Properties.Settings.Default.AudioQuality.Split(':')[0], out rate) ? rate : 44100;

            MediaManager.Startup();
            // The writer reads frames straight from the capture device's textures.
            deviceManager = new DXGIDeviceManager();
            deviceManager.ResetDevice(device);

            using (var attributes = new MediaAttributes(3))
            {
                attributes.Set(SinkWriterAttributeKeys.ReadwriteEnableHardwareTransforms, 1);
                attributes.Set(SinkWriterAttributeKeys.DisableThrottling, disableThrottle);
                attributes.Set(SinkWriterAttributeKeys.D3DManager, deviceManager);
                sinkWriter = MediaFactory.CreateSinkWriterFromURL(path, IntPtr.Zero, attributes);
            }

            using (var outType = NewVideoType(VideoFormatGuids.H264, width, height, rateNumerator))
            using (var inType = NewVideoType(VideoFormatGuids.Rgb32, width, height, rateNumerator))
            {
                outType.Set(MediaTypeAttributeKeys.AvgBitrate, (int)(width * height * maxFrameRate * quality));
                sinkWriter.AddStream(outType, out videoStreamIndex);
                sinkWriter.SetInputMediaType(videoStreamIndex, inType, null);
            }

            using (var outType = NewAudioType(AudioFormatGuids.Aac))
            using (var inType = NewAudioType(AudioFormatGuids.Pcm))
            {
                outType.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, aacBytesPerSecond);
                sinkWriter.AddStream(outType, out audioStreamIndex);
                inType.Set(MediaTypeAttributeKeys.AudioBlockAlignment, audioBlockAlign);
                inType.Set(MediaTypeAttributeKeys.AudioAvgBytesPerSecond, audioSampleRate * audioBlockAlign);
                sinkWriter.SetInputMediaType(audioStreamIndex, inType, null);
            }

            sinkWriter.BeginWriting();
            startTicks = Stopwatch.GetTimestamp();
            HasStarted = true;
        }

        /// <summary>
        /// The encoded stream and what the writer is given share size, rate and scan; they differ
        /// in subtype.
        /// </summary>
        private static MediaType NewVideoType(Guid subtype, int width, int height, long rateNumerator)
        {
            var type = new MediaType();
            type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
            type.Set(MediaTypeAttributeKeys.Subtype, subtype);
            type.Set(MediaTypeAttributeKeys.InterlaceMode, (int)VideoInterlaceMode.Progressive);
            type.Set(MediaTypeAttributeKeys.FrameSize, Pack(width, height));
            type.Set(MediaTypeAttributeKeys.FrameRate, Pack(rateNumerator, 1000));
            type.Set(MediaTypeAttributeKeys.PixelAspectRatio, Pack(1, 1));
            return type;
        }

        private MediaType NewAudioType(Guid subtype)
        {
            var type = new MediaType();
            type.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Audio);
            type.Set(MediaTypeAttributeKeys.Subtype, subtype);
            type.Set(MediaTypeAttributeKeys.AudioNumChannels, audioChannels);
            type.Set(MediaTypeAttributeKeys.AudioSamplesPerSecond, audioSampleRate);
            type.Set(MediaTypeAttributeKeys.AudioBitsPerSample, audioBitsPerSample);
            return type;
        }

        /// <summary>
        /// Media Foundation packs sizes and ratios as the high and low halves of one 64-bit value.
        /// </summary>
        private static long Pack(long high, long low)
        {
            return (high << 32) | low;
        }

        /// <summary>
        /// Stopwatch ticks, already less the paused span, to 100 ns units since initEncoder.
        /// </summary>
        private long ToSampleTime(long stopwatchTicks)
        {
            return (long)((stopwatchTicks - startTicks) * (double)TimeSpan.TicksPerSecond / Stopwatch.Frequency);
        }

        public void WriteVideoSample(Texture2D frame, long stopwatchTicks)
        {
            lock (writeLock)
            {
                // Writes that race with Stop find the writer gone and are dropped.
                if (sinkWriter == null)
                {
                    return;
                }

                MediaBuffer buffer;
                MediaFactory.CreateDXGISurfaceBuffer(typeof(Texture2D).GUID, frame, 0, false, out buffer);
                using (buffer)
                {
                    buffer.CurrentLength = vidWidth * vidHeight * 4;
                    WriteSample(videoStreamIndex, buffer, ToSampleTime(stopwatchTicks), frameDuration);
                }
            }
        }

        /// <summary>
        /// Writes the first byteCount bytes of data, 16-bit stereo PCM at audioSampleRate.
        /// </summary>
        public void WriteAudioSample(short[] data, int byteCount, long stopwatchTicks)
        {
            lock (writeLock)
            {
                // The mixer calls with zero bytes when neither source had anything new.
                if (sinkWriter == null || byteCount <= 0)
                {
                    return;
                }

                MediaBuffer buffer;
                MediaFactory.CreateMemoryBuffer(byteCount, out buffer);
                using (buffer)
                {
                    int maxLength, currentLength;
                    IntPtr target = buffer.Lock(out maxLength, out currentLength);
                    Marshal.Copy(data, 0, target, byteCount / 2);
                    buffer.Unlock();
                    buffer.CurrentLength = byteCount;
                    long duration = byteCount * TimeSpan.TicksPerSecond / (audioSampleRate * audioBlockAlign);
                    WriteSample(audioStreamIndex, buffer, ToSampleTime(stopwatchTicks), duration);
                }
            }
        }

        private void WriteSample(int streamIndex, MediaBuffer buffer, long sampleTime, long duration)
        {
            using (var sample = MediaFactory.CreateSample())
            {
                sample.AddBuffer(buffer);
                sample.SampleTime = sampleTime;
                sample.SampleDuration = duration;
                sinkWriter.WriteSample(streamIndex, sample);
            }
        }

        /// <summary>
        /// Finishes the file on the thread pool, since finalizing waits for the encoders to drain;
        /// HasStarted turns false once the file is complete.
        /// </summary>
        public void Stop()
        {
            Task.Run(() =>
            {
                // Cleared even when finishing fails, since the caller waits on it.
                try
                {
                    lock (writeLock)
                    {
                        if (sinkWriter != null)
                        {
                            try
                            {
                                sinkWriter.Finalize();
                            }
                            finally
                            {
                                ReleaseWriter();
                            }
                        }
                    }
                }
                finally
                {
                    HasStarted = false;
                }
            });
        }

        private void ReleaseWriter()
        {
            sinkWriter.Dispose();
            sinkWriter = null;
            deviceManager.Dispose();
            deviceManager = null;
            MediaManager.Shutdown();
        }

        #endregion

        #region IDisposable Support

        /// <summary>
        /// A writer never stopped is dropped unfinished; after Stop there is nothing left to release.
        /// </summary>
        public void Dispose()
        {
            lock (writeLock)
            {
                if (sinkWriter != null)
                {
                    ReleaseWriter();
                    HasStarted = false;
                }
            }
        }

        #endregion
    }
}
