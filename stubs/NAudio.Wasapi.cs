// Stand-in for WASAPI loopback capture (NAudio.Wasapi) on Linux, which lacks it: every 10 ms by the
// clock it sends a 10 ms packet of the float WAV in STUB_LOOPBACK_WAV, looped, or silence.
using NAudio.CoreAudioApi;
using System;
using System.Diagnostics;
using System.Threading;

namespace NAudio.Wave
{
    public class WasapiLoopbackCapture : IWaveIn
    {
        private readonly WaveFileReader source;
        private Thread thread;
        // CaptureState as an int, for Interlocked; 0 is Stopped.
        private int state;

        public WasapiLoopbackCapture()
        {
            string path = Environment.GetEnvironmentVariable("STUB_LOOPBACK_WAV");
            if (string.IsNullOrEmpty(path))
            {
                WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
            }
            else
            {
                source = new WaveFileReader(path);
                WaveFormat = source.WaveFormat;
            }
        }

        public WaveFormat WaveFormat { get; set; }

        public CaptureState CaptureState => (CaptureState)state;

        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public void StartRecording()
        {
            state = (int)CaptureState.Capturing;
            thread = new Thread(Capture) { IsBackground = true };
            thread.Start();
        }

        public void StopRecording()
        {
            // Only a running capture becomes Stopping; an ended one stays Stopped.
            Interlocked.CompareExchange(ref state, (int)CaptureState.Stopping, (int)CaptureState.Capturing);
        }

        private void Capture()
        {
            Exception error = null;
            try
            {
                var clock = Stopwatch.StartNew();
                // The engine's period: every packet holds 10 ms, however late its thread wakes.
                int packetFrames = WaveFormat.SampleRate / 100;
                long sent = 0;
                while (Volatile.Read(ref state) == (int)CaptureState.Capturing)
                {
                    Thread.Sleep(10);
                    long due = clock.ElapsedTicks * WaveFormat.SampleRate / Stopwatch.Frequency;
                    for (; sent + packetFrames <= due && state == (int)CaptureState.Capturing; sent += packetFrames)
                    {
                        var buffer = new byte[packetFrames * WaveFormat.BlockAlign];
                        for (int n = 0; source != null && n < buffer.Length; )
                        {
                            int got = source.Read(buffer, n, buffer.Length - n);
                            if (got == 0)
                            {
                                source.Position = 0;
                            }
                            n += got;
                        }
                        DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                    }
                }
            }
            catch (Exception e)
            {
                // As WASAPI capture does: a handler's exception ends it, not the program.
                error = e;
            }
            state = (int)CaptureState.Stopped;
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }

        public void Dispose()
        {
            StopRecording();
            thread?.Join();
            source?.Dispose();
        }
    }
}
