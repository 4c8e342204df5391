/*
 * Records one monitor to a video file with mixed microphone and system sound, and shows a live
 * preview in a window. startRecording builds the Direct3D device, the desktop duplication and a
 * swap chain on Hwnd, starts the encoder, then runs a capture thread that calls acquireFrame until
 * stopVideoEvent is set. Frames taken from the duplication pass through DrawCursor, which paints
 * the pointer onto tx and draws tx into the swap chain, and the encoder receives txR with a
 * timestamp less the paused time. Audio comes from a DirectSound capture buffer and a WASAPI
 * loopback capture; each loopback packet runs sBufferCallback, which mixes both into mixedData and
 * hands the result to the same encoder. stopRecording stops audio first, then stops the video
 * thread and the encoder on a task; isPausedRecording and pauseTimeDuration are shared by both
 * paths, so paused time is cut from both timelines.
 */
using NAudio;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using SharpDX;
using SharpDX.Direct2D1;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DirectSound;
using SharpDX.DXGI;
using SharpDX.Mathematics.Interop;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace TorlaTro
{
    internal class WindowDuplicator : IDisposable
    {
        /// <summary>
        /// Relative weights of microphone and system sound; sBufferCallback turns them into
        /// fractions that sum to 1, and SetAudioDevices reloads both from settings.
        /// </summary>
        private float micLevel = 50, soundLevel = 50;
        /// <summary>
        /// Defaults for the DirectSound format and the target rate of the loopback resampling; a
        /// non-empty AudioQuality setting replaces both.
        /// </summary>
        private int bitsPerSample = 16, sampleRate = 44100;

        private SharpDX.DXGI.Factory1 factory;
        private SharpDX.DXGI.Adapter1 adapter;
        private SharpDX.Direct3D11.Device d3dDevice;
        private SwapChain1 _swapChain;
        private SharpDX.Direct2D1.Device _2D1Device;
        private SharpDX.Direct2D1.DeviceContext _backBufferDc;               
        private DirectSoundCapture dxSoundCapture;
        private CaptureBuffer cBuffer;
        private MemoryStream memStream;
        private RawSourceWaveStream inputStream;
        private WaveToSampleProvider sampleStream;
        private WdlResamplingSampleProvider resamplingProvider;
        private SampleToWaveProvider16 ieeeToPCM;
        private WasapiLoopbackCapture sCapture;
        private float micNormalizedLevel, soundNormalizedLevel;
        private byte[] soundResampledData;
        /// <summary>
        /// mixedData accumulates the mix as 16-bit samples and carries unwritten samples over to
        /// the next callback; micData receives the microphone samples read from cBuffer.
        /// </summary>
        private short[] mixedData, micData;
        /// <summary>
        /// micOffset and soundOffset are the byte positions in mixedData where the next microphone
        /// and system data are added; bufLen is the capture buffer size in bytes, and captMicBufPos
        /// and prevMicBufPos are the capture cursor now and at the previous callback.
        /// </summary>
        private int micBytesCount, soundBytesCount, bytesToRecord, soundOffset, micOffset, bufLen, captMicBufPos, prevMicBufPos;
        /// <summary>
        /// Size in pixels at which tx is drawn into the swap chain; initDevices sets it for the
        /// preview, and the video layout replaces it when capture starts.
        /// </summary>
        public Size2 RenderSize { get; private set; }

        private OutputDuplication duplicatedOutput;
        private SharpDX.DXGI.Output1 output;
        /// <summary>
        /// Never assigned in this class, so both stay 0 and initDevices uses the first adapter and
        /// its first output.
        /// </summary>
        private uint numAdapter, numOutput;
        /// <summary>
        /// Window the swap chain presents into; it must be set before initDevices builds the swap
        /// chain.
        /// </summary>
        public IntPtr Hwnd;
        private SharpDX.Direct2D1.DeviceContext dc;
        /// <summary>
        /// Output-sized copy of the last presented desktop frame, sent again when only the pointer
        /// changed.
        /// </summary>
        private Texture2D prevFrame;
        private SharpDX.Direct2D1.Bitmap _pointerBitmap;
        private RawPoint _pointerPosition;
        private RawPoint _pointerHotspot;
        private bool _pointerVisible;
        private Lazy<Size2> _screenSize;      
        private Thread VideoCaptureThread;
        public MFVideoEncoderST videoEncoder;
        private ManualResetEvent stopVideoEvent;
        public bool isPausedRecording;
        /// <summary>
        /// Stopwatch ticks spent paused; this is subtracted from every audio and video timestamp.
        /// </summary>
        public long pauseTimeDuration;
        /// <summary>
        /// Set when DXGI reports that duplication is unsupported for this output.
        /// </summary>
        public bool UnsupportedDevice;
        
        private int vidWidth, vidHeight;
        
        /// <summary>
        /// Size of the preview area in the window; its height sets the preview scale and must be
        /// set before initDevices.
        /// </summary>
        public SharpDX.Size2 previewSize;
        
        /// <summary>
        /// When true, the next DrawCursor also draws and presents the preview, then clears it, so
        /// this happens once per start.
        /// </summary>
        private bool grabSS;
        /// <summary>
        /// Stopwatch timestamp of the last written video frame; it is 0 at thread start.
        /// </summary>
        private long prevPresentTime;
        private long vCurTime;
        public System.Windows.Forms.FormWindowState winState;

        public Task task;

        private bool initDeviceFlag = false, initSoundDeviceFlag = false;

        /// <summary>
        /// tx is the output-sized frame the pointer is drawn on; txR is the video-sized texture
        /// handed to the encoder.
        /// </summary>
        private Texture2D tx;
        private Texture2D txR;
        /// <summary>
        /// Set while paused, so the first unpaused pass can add the paused span to
        /// pauseTimeDuration.
        /// </summary>
        private bool pauseFlag;        
        private OutputDuplicateFrameInformation frameInfo;
        private SharpDX.DXGI.Resource screenResource;     
        private bool encodeTx;
        private SharpDX.Size2 newSize;
        /// <summary>
        /// Offsets that centre RenderSize inside the vidWidth x vidHeight swap chain.
        /// </summary>
        private int renderX;
        private int renderY;

        #region Method

        //Init
        private void initDevices()
        {
            // Set first and cleared by each failing step, so startRecording can read success from
            // the flag even when no exception escapes.
            initDeviceFlag = true;

            try
            {
                UnsupportedDevice = false;
                // Releases the objects of any earlier call before building new ones, so the method
                // can run again for a retry.
                if (dc != null)
                {
                    dc.Dispose();
                }
                if (prevFrame != null)
                {
                    prevFrame.Dispose();
                }
                if (duplicatedOutput != null)
                {
                    duplicatedOutput.Dispose();
                }
                if (output != null)
                {
                    output.Dispose();
                }
                if (_2D1Device != null)
                {
                    _2D1Device.Dispose();
                }
                if (_backBufferDc != null)
                {
                    _backBufferDc.Dispose();
                }
                if (_swapChain != null)
                {
                    _swapChain.Dispose();
                }
                if (d3dDevice != null)
                {
                    d3dDevice.Dispose();
                }
                if (adapter != null)
                {
                    adapter.Dispose();
                }
                if (factory != null)
                {
                    factory.Dispose();
                }

                factory = new SharpDX.DXGI.Factory1();
                adapter = factory.GetAdapter1((int)numAdapter);
                // BgraSupport is required for the Direct2D interop that Create2D1Device builds on
                // this device.
                DeviceCreationFlags flags = DeviceCreationFlags.BgraSupport;
                flags |= DeviceCreationFlags.VideoSupport;

                d3dDevice = new SharpDX.Direct3D11.Device(adapter, flags);
                // Multithread protection serializes use of the device's immediate context, which
                // the capture thread uses and which initEncoder also receives with the device.
                using (var mt = d3dDevice.QueryInterface<DeviceMultithread>())
                {
                    mt.SetMultithreadProtected(true);
                }
                grabSS = true;
            }
            catch (Exception ex)
            {
                initDeviceFlag = false;
                throw new Exception("Device init error" + ex.InnerException);
            }

            try
            {
                // Output1 is the interface that provides DuplicateOutput.
                output = new SharpDX.DXGI.Output1(adapter.GetOutput(((int)numOutput)).NativePointer);
                // The output's own size, as its desktop origin need not be 0,0 (a monitor placed
                // right of the primary).
                Size2 outputSize = CreateScreenSize();
                // The video frame takes the output's size, so at this point the swap chain and txR
                // match the desktop.
                vidWidth = outputSize.Width;
                vidHeight = outputSize.Height;
            }
            catch (Exception ex)
            {                
                initDeviceFlag = false;
                throw new Exception("output init error" + ex.InnerException);
            }

            try
            {
                // A SharpDX error here clears initDeviceFlag without throwing, so the remaining
                // steps still run and startRecording tries again; only the Unsupported code also
                // sets UnsupportedDevice.
                duplicatedOutput = output.DuplicateOutput(d3dDevice);                
            }
            catch (SharpDXException ex)
            {
                initDeviceFlag = false;
                if (ex.ResultCode == SharpDX.DXGI.ResultCode.Unsupported)
                {                   
                    UnsupportedDevice = true;
                }                
            }
            catch (Exception exc) {
                initDeviceFlag = false;
                throw new Exception("duplicatedOutput error " + exc.Message + Environment.NewLine);
            }

            try
            {               
                // Order matters: the swap chain needs vidWidth, vidHeight and Hwnd, the
                // back-buffer context needs both the swap chain and the Direct2D device, and the
                // preview size reads _screenSize.
                prevFrame = CreateTexture2D();
                _swapChain = CreateSwapChain();
                _2D1Device = Create2D1Device();
                _backBufferDc = CreateBackBufferDc();
                _screenSize = new Lazy<Size2>(CreateScreenSize, true);
                
                // Preview width follows the output's aspect at the preview height; for example, a
                // 1920x1080 output with a 360-pixel-high preview gives 360*1920/1080 = 640.
                // StartVideoCaptureThread later replaces this value with the video layout.
                RenderSize = new Size2(previewSize.Height * _screenSize.Value.Width / _screenSize.Value.Height, previewSize.Height);
            }
            catch (Exception ex)
            {
                initDeviceFlag = false;
                throw new Exception(ex.Message + Environment.NewLine);
            }
        }

        /// <summary>
        /// Output-sized BGRA texture used for tx and prevFrame; CopyResource from a desktop frame
        /// needs matching dimensions and format, and the render-target bind lets DrawCursor wrap it
        /// as a Direct2D bitmap and draw on it.
        /// </summary>
        private Texture2D CreateTexture2D()
        {
            Size2 outputSize = CreateScreenSize();
            var texDesc = new Texture2DDescription()
            {
                CpuAccessFlags = CpuAccessFlags.None,
                BindFlags = BindFlags.ShaderResource | BindFlags.RenderTarget,
                Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                Width = outputSize.Width,
                Height = outputSize.Height,
                OptionFlags = ResourceOptionFlags.None,
                MipLevels = 1,
                ArraySize = 1,
                SampleDescription = { Count = 1, Quality = 0 },
                Usage = ResourceUsage.Default
            };
            return new Texture2D(d3dDevice, texDesc);
        }

        /// <summary>
        /// Video-sized texture that matches the swap chain buffers, so buffer 0 can be copied into
        /// it for the encoder.
        /// </summary>
        private Texture2D CreateTexture2DResize()
        {
            var texDesc = new Texture2DDescription()
            {
                CpuAccessFlags = CpuAccessFlags.None,
                BindFlags = BindFlags.RenderTarget,
                Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                Width = vidWidth,
                Height = vidHeight,
                OptionFlags = ResourceOptionFlags.None,
                MipLevels = 1,
                ArraySize = 1,
                SampleDescription = { Count = 1, Quality = 0 },
                Usage = ResourceUsage.Default
            };
            return new Texture2D(d3dDevice, texDesc);
        }

        /// <summary>
        /// Direct2D device on the same DXGI device as d3dDevice, so Direct2D can draw into textures
        /// made by d3dDevice.
        /// </summary>
        private SharpDX.Direct2D1.Device Create2D1Device()
        {
            using (var factory = new SharpDX.Direct2D1.Factory1())
            using (var dxgiDevice = d3dDevice.QueryInterface<SharpDX.DXGI.Device>())
            {
                return new SharpDX.Direct2D1.Device(factory, dxgiDevice);
            }
        }

        /// <summary>
        /// Context whose target is swap chain buffer 0; drawing with it and then presenting shows
        /// the result in the Hwnd window.
        /// </summary>
        private SharpDX.Direct2D1.DeviceContext CreateBackBufferDc()
        {
            var context = new SharpDX.Direct2D1.DeviceContext(_2D1Device, DeviceContextOptions.EnableMultithreadedOptimizations);
            using (var backBuffer = _swapChain.GetBackBuffer<SharpDX.DXGI.Surface>(0))
            using (var bitmap = new Bitmap1(context, backBuffer))
            {
                context.Target = bitmap;
                return context;
            }
        }

        private SwapChain1 CreateSwapChain()
        {
            using (var dxFactory = new SharpDX.DXGI.Factory2())
            using (var dxgiDevice = d3dDevice.QueryInterface<SharpDX.DXGI.Device1>())
            {
                // Flip-discard with two buffers and no scaling, sized to the video frame rather
                // than to the window.
                var swapChainDescription1 = new SwapChainDescription1
                {             
                    SampleDescription = new SharpDX.DXGI.SampleDescription(1, 0),
                    SwapEffect = SharpDX.DXGI.SwapEffect.FlipDiscard,                    
                    Scaling = SharpDX.DXGI.Scaling.None,
                    Usage = SharpDX.DXGI.Usage.RenderTargetOutput,
                    Format = SharpDX.DXGI.Format.B8G8R8A8_UNorm,
                    BufferCount = 2,
                    Width = vidWidth,
                    Height = vidHeight
                };
                // Limits the frames this device may queue for presentation to one.
                dxgiDevice.MaximumFrameLatency = 1;
                return new SwapChain1(dxFactory, dxgiDevice, Hwnd, ref swapChainDescription1);
            }
        }

        /// <summary>
        /// The output's own size. _screenSize keeps its first value; textures and the video layout
        /// call it afresh. Returns zero size when no output exists, which would make later
        /// width/height divisions fail.
        /// </summary>
        private Size2 CreateScreenSize()
        {
            if (output == null)
            {
                return default(Size2);
            }
            else
            {
                return new Size2(output.Description.DesktopBounds.Right - output.Description.DesktopBounds.Left,
                                       output.Description.DesktopBounds.Bottom - output.Description.DesktopBounds.Top);
            }
        }

        private void SetAudioDevices()
        {
            initSoundDeviceFlag = true;

            Guid audioDevGuid = Guid.Empty;
            bool captDevFound = false;
            // The previous recording's devices are released before they are replaced.
            if (sCapture != null) { sCapture.Dispose(); }
            if (cBuffer != null) { cBuffer.Dispose(); }
            if (dxSoundCapture != null) { dxSoundCapture.Dispose(); }
            dxSoundCapture = null;
            cBuffer = null;

            sCapture = null;

            try
            {
                // AudioQuality has the form rate:bits, for example 48000:16; a value that does not
                // parse lands in the outer catch and clears initSoundDeviceFlag.
                if (Properties.Settings.Default.AudioQuality != "")
                {
                    string[] vals = Properties.Settings.Default.AudioQuality.Split(':');
                    sampleRate = Convert.ToInt32(vals[0]);
                    bitsPerSample = Convert.ToInt32(vals[1]);
                }

                // Two channels; at 44100 Hz and 16 bits, blockAlign is 2*2 = 4 and avgBytesPerSec
                // is 176400.
                int channels = 2;
                int blockAlign = channels * (bitsPerSample / 8);
                int avgBytesPerSec = sampleRate * blockAlign;

                SharpDX.Multimedia.WaveFormat wFormat = SharpDX.Multimedia.WaveFormat.CreateCustomFormat(
                    SharpDX.Multimedia.WaveFormatEncoding.Pcm,
                    sampleRate,
                    channels,
                    avgBytesPerSec,
                    blockAlign,
                    bitsPerSample);

                var captureBufferDesc = new CaptureBufferDescription();
                // The capture buffer holds one second of audio and is started looping, so the
                // capture cursor wraps back to 0 every second.
                captureBufferDesc.BufferBytes = avgBytesPerSec;
                captureBufferDesc.Format = wFormat;
                micLevel = Properties.Settings.Default.MicLevel;
                soundLevel = Properties.Settings.Default.SoundLevel;
                // mixedData has avgBytesPerSec shorts, which is two seconds of audio in this
                // format.
                mixedData = new short[avgBytesPerSec];

                try
                {
                    // Device errors are swallowed by the inner catch and leave cBuffer null, so
                    // recording goes on with system sound only.
                    List<DeviceInformation> devices = DirectSoundCapture.GetDevices();
                    // The saved device is used only if some device's DriverGuid matches it;
                    // otherwise the first device with a non-empty DriverGuid is taken.
                    if (devices.Count >= 1 && Properties.Settings.Default.AudioCaptureDevice != "")
                    {
                        audioDevGuid = new Guid(Properties.Settings.Default.AudioCaptureDevice);
                        foreach (DeviceInformation device in devices)
                        {                                                       
                            if (device.DriverGuid != Guid.Empty)
                            {
                                if (device.DriverGuid == audioDevGuid)
                                {
                                    captDevFound = true;
                                    break;
                                }
                            }                            
                        }
                    }

                    if (!captDevFound)
                    {
                        foreach (DeviceInformation device in devices)
                        {
                            if (device.DriverGuid != Guid.Empty)
                            {
                                audioDevGuid = device.DriverGuid;
                                captDevFound = true;
                                break;
                            }
                        }
                    }

                    if (captDevFound)
                    {
                        dxSoundCapture = new DirectSoundCapture(audioDevGuid);
                        if (dxSoundCapture != null)
                        {
                            cBuffer = new CaptureBuffer(dxSoundCapture, captureBufferDesc);
                            // bufLen is the buffer size in bytes, and micData gets that many
                            // shorts.
                            bufLen = captureBufferDesc.BufferBytes;
                            micData = new short[bufLen];                            
                        }                       
                    }
                }
                catch (Exception)
                {
                }
            }
            catch (Exception)
            {
                initSoundDeviceFlag = false;
            }

            try
            {               
                // Loopback capture of the default output device; its DataAvailable events drive
                // all of the mixing.
                sCapture = new WasapiLoopbackCapture();
                if (sCapture != null)
                {
                    sCapture.DataAvailable += new EventHandler<WaveInEventArgs>(sBufferCallback);
                }
            }
            catch (Exception)
            {
                initSoundDeviceFlag = false;
            }
        }

        //Control
        public void StartAudioCapture()
        {
            // Each recording starts filling mixedData from the front.
            soundOffset = 0;
            micOffset = 0;
           
            if (cBuffer != null)
            {
                // true makes the capture buffer loop.
                cBuffer.Start(true);                               
            }
                       
            if (sCapture != null)
            {
                try
                {
                    sCapture.StartRecording();
                }
                catch
                {
                    // A loopback that fails to start is dropped; sBufferCallback runs only on its
                    // events, so no audio is written at all.
                    sCapture.Dispose();
                    sCapture = null;
                }
            }          
        }

        public void StopAudioCapture() {
            if (cBuffer != null)
            {
                cBuffer.Stop();
            }

            if (sCapture != null)
            {
                sCapture.StopRecording();
                // Polls until the loopback's state reaches Stopped.
                while (sCapture.CaptureState != NAudio.CoreAudioApi.CaptureState.Stopped)
                {
                    Thread.Sleep(10);
                }
            }            
        }
        


        /// <summary>
        /// Runs per loopback packet: resamples system sound to the microphone's rate at 16 bits,
        /// reads new microphone bytes, adds both into mixedData scaled by their weights, and writes
        /// the aligned part to the encoder.
        /// </summary>
        private void sBufferCallback(object sender, WaveInEventArgs e)
        {  
            // While paused nothing is read, mixed or written, and prevMicBufPos keeps its value,
            // so the first call after resuming measures the microphone span from there.
            if (!isPausedRecording)
            {
                // For example, micLevel 30 and soundLevel 70 give weights 0.3 and 0.7.
                micNormalizedLevel = micLevel / (micLevel + soundLevel);
                soundNormalizedLevel = soundLevel / (micLevel + soundLevel);

                int extraSoundBytes = 0;
                micBytesCount = 0;
                soundBytesCount = 0;
                bytesToRecord = 0;
                if (e.BytesRecorded > 0)
                {
                    try
                    {
                        // Each packet gets a fresh chain: raw bytes in the loopback format,
                        // converted to float samples, resampled, then converted back to 16-bit
                        // PCM.
                        memStream = new MemoryStream(e.Buffer, 0, e.BytesRecorded);
                        inputStream = new RawSourceWaveStream(memStream, sCapture.WaveFormat);
                        sampleStream = new WaveToSampleProvider(inputStream);
                        // To the microphone's AudioQuality rate, which the encoder also takes.
                        resamplingProvider = new WdlResamplingSampleProvider(sampleStream, sampleRate);
                        ieeeToPCM = new SampleToWaveProvider16(resamplingProvider);
                        // The byte count is scaled by the ratio of byte rates; for example, 3840
                        // bytes of 48000 Hz stereo float (384000 B/s) into 44100 Hz 16-bit stereo
                        // (176400 B/s) gives 3840*176400/384000 = 1764 bytes.
                        soundBytesCount = (int)(e.BytesRecorded * ((float)ieeeToPCM.WaveFormat.AverageBytesPerSecond / sCapture.WaveFormat.AverageBytesPerSecond));
                        // Whole frames only, so the byte pairs below stay inside the array and
                        // the channels stay in step.
                        soundBytesCount -= soundBytesCount % ieeeToPCM.WaveFormat.BlockAlign;
                        soundResampledData = new byte[soundBytesCount];
                        // Read's return value is not used; any bytes it leaves unfilled stay zero
                        // from the new array.
                        ieeeToPCM.Read(soundResampledData, 0, soundBytesCount);
                    }
                    catch (Exception)
                    {
                    }
                }

                if (cBuffer != null)
                {
                    // The bytes between prevMicBufPos and the current capture cursor are the new
                    // microphone data.
                    captMicBufPos = cBuffer.CurrentCapturePosition;
                    if (captMicBufPos != prevMicBufPos)
                    {
                        try
                        {
                            // A forward span is read in one part; a span that wrapped past the
                            // buffer end is read as the tail from prevMicBufPos to bufLen and then
                            // the head from 0.
                            if (captMicBufPos - prevMicBufPos > 0)
                            {
                                cBuffer.Read(micData, 0, captMicBufPos - prevMicBufPos, prevMicBufPos, LockFlags.FromWriteCursor);                                
                                micBytesCount = captMicBufPos - prevMicBufPos;
                            }
                            else
                            {
                                lock (cBuffer)//lock object in case audio buffer is getting disposed
                                {
                                    cBuffer.Read(micData, 0, bufLen - prevMicBufPos, prevMicBufPos, LockFlags.FromWriteCursor);
                                    // The head lands at short index (bufLen - prevMicBufPos)/2,
                                    // just after the tail; for example, bufLen 176400, prev 176000
                                    // and capt 400 give a 400-byte tail, the head from short 200,
                                    // and micBytesCount 800.
                                    cBuffer.Read(micData, (bufLen - prevMicBufPos) / 2, captMicBufPos, 0, LockFlags.FromWriteCursor);

                                }                               
                                micBytesCount = bufLen - prevMicBufPos + captMicBufPos;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }                   
                }

                if (soundBytesCount > 0)
                {
                    // A loopback packet made only of zero bytes counts as no system sound, so the
                    // microphone-only case below applies.
                    bool nonZeroFound = false;
                    for (int i = 0; i < soundBytesCount; i++)
                    {
                        if (soundResampledData[i] != 0)
                        {
                            nonZeroFound = true;
                            break;
                        }
                    }

                    if (!nonZeroFound)
                    {
                        soundBytesCount = 0;
                    }
                }                             
                
                if (soundBytesCount > 0)
                {
                    // Bytes are paired little-endian into 16-bit samples, weighted and added at
                    // byte offset soundOffset; the short casts make a sum past the 16-bit range
                    // wrap rather than clip.
                    for (int i = 0; i < soundBytesCount; i += 2)
                    {
                        short sample = (short)(soundResampledData[i] | (soundResampledData[i + 1] << 8));
                        mixedData[(i + soundOffset) / 2] += (short)(sample * soundNormalizedLevel);
                    }
                    soundOffset += soundBytesCount;
                }

                if (micBytesCount > 0)
                {                   
                    // If the microphone span would run past bufLen bytes of the mix, it starts
                    // over at the front of mixedData.
                    if (micOffset + micBytesCount > bufLen)
                    {
                        micOffset = 0;
                    }                    
                    for (int i = 0; i < micBytesCount; i += 2)
                    {
                        // micData[i/2] is the sample for byte i; it is weighted and added at byte
                        // offset micOffset.
                        mixedData[(i + micOffset) / 2] += (short)(micData[i / 2] * micNormalizedLevel);
                    }                    
                    micOffset += micBytesCount;                   
                }

                // The four cases set bytesToRecord: with no new data the larger carried offset is
                // flushed, with one source its whole offset is written, and with both only the
                // span they share is written while the longer source's excess is carried.
                if (micBytesCount == 0 && soundBytesCount == 0)
                {
                    bytesToRecord = soundOffset > micOffset ? soundOffset : micOffset;
                    micOffset = 0;
                    soundOffset = 0;                    
                    extraSoundBytes = 0;
                }

                if (micBytesCount == 0 && soundBytesCount > 0)
                {
                    bytesToRecord = soundOffset;                    
                    micOffset = 0;
                    soundOffset = 0;
                    extraSoundBytes = 0;
                }

                if (micBytesCount > 0 && soundBytesCount == 0)
                {
                    bytesToRecord = micOffset;                    
                    micOffset = 0;
                    soundOffset = 0;
                    extraSoundBytes = 0;
                }

                if (micBytesCount > 0 && soundBytesCount > 0)
                {
                    // For example, soundOffset 1764 and micOffset 1600 write 1600 bytes and leave
                    // soundOffset 164, micOffset 0 and extraSoundBytes 164.
                    bytesToRecord = soundOffset < micOffset ? soundOffset : micOffset;
                    micOffset = micOffset - bytesToRecord;
                    soundOffset = soundOffset - bytesToRecord;
                    extraSoundBytes = (soundOffset) < (micOffset) ? micOffset : soundOffset;
                }

                long audSampleTime = Stopwatch.GetTimestamp();
                // Called on every unpaused callback, also when bytesToRecord is 0; the timestamp
                // is the current Stopwatch value less the paused time.
                videoEncoder.WriteAudioSample(mixedData, bytesToRecord, audSampleTime - pauseTimeDuration);
                
                //leftover bytes
                for (int i = 0; i < extraSoundBytes / 2; i++)
                {
                    // Moves the carried bytes to the front; in the example above, shorts 800 to
                    // 881 move to 0 to 81, and the next loop zeroes the rest so the next call adds
                    // onto silence.
                    mixedData[i] = mixedData[i + (bytesToRecord / 2)];
                }

                for (int i = extraSoundBytes / 2; i < mixedData.Length - 1; i++)
                {
                    mixedData[i] = 0;
                }

                // The next call's microphone span starts from this cursor.
                prevMicBufPos = captMicBufPos;
            }
        }

        private void StartVideoCaptureThread()
        {
            // With prevPresentTime at 0, the first pointer-only pass sees a gap far above the
            // threshold and sends prevFrame.
            pauseTimeDuration = 0;            
            prevPresentTime = 0;

            // Context for drawing the pointer onto tx, made anew at each start.
            dc = new SharpDX.Direct2D1.DeviceContext(_2D1Device, DeviceContextOptions.EnableMultithreadedOptimizations);
            
            newSize = CreateScreenSize();
            // Fits the output into the video frame at full video height; while the output keeps
            // the size read in initDevices, this equals vidWidth x vidHeight and both offsets are
            // 0.
            RenderSize = new Size2(vidHeight * (newSize.Width) / (newSize.Height), vidHeight);
            renderX = (vidWidth - RenderSize.Width) / 2;
            renderY = (vidHeight - RenderSize.Height) / 2;

            tx = CreateTexture2D();

            this.grabSS = true;
            
            // The stop event is checked after each pass, so at least one pass runs and stopping
            // waits for the pass in progress.
            do
            {
                acquireFrame();
            }
            while (!stopVideoEvent.WaitOne(0));
        }

        private void acquireFrame()
        {
            encodeTx = false;
            try
            {
                if (!isPausedRecording)
                {
                    // First pass after a pause: the time since the last written frame is added to
                    // pauseTimeDuration, and nothing is captured in this pass.
                    if (pauseFlag)
                    {
                        vCurTime = Stopwatch.GetTimestamp();
                        pauseTimeDuration += (vCurTime - prevPresentTime);
                        pauseFlag = false;
                        return;
                    }

                    // A new txR is made on each unpaused pass; it is disposed below only when
                    // nothing is written.
                    txR = CreateTexture2DResize();

                    // Waits up to 30 ms; a timeout throws and is handled in the catch.
                    duplicatedOutput.AcquireNextFrame(30, out frameInfo, out screenResource);

                    //Mouse update time
                    if (frameInfo.LastMouseUpdateTime != 0)
                    {
                        // A nonzero LastMouseUpdateTime means the pointer moved or changed; a new
                        // shape is fetched only when a shape buffer size is reported.
                        _pointerVisible = frameInfo.PointerPosition.Visible;
                        _pointerPosition = frameInfo.PointerPosition.Position;
                        if (frameInfo.PointerShapeBufferSize != 0)
                            ComputePointerBitmap(ref frameInfo);
                    }

                    //Video update time          
                    if (frameInfo.LastPresentTime != 0)
                    {
                        // A new desktop image is copied into tx for drawing and into prevFrame for
                        // later reuse, and the frame is then released back to the duplication.
                        using (screenResource)
                        using (var screenTexture2D = screenResource.QueryInterface<SharpDX.Direct3D11.Resource>())
                        {
                            d3dDevice.ImmediateContext.CopyResource(screenTexture2D, this.tx);
                            d3dDevice.ImmediateContext.CopyResource(screenTexture2D, this.prevFrame);
                            duplicatedOutput.ReleaseFrame();
                            encodeTx = true;
                        }
                    }
                    else
                    {                      
                        long currTimestamp = Stopwatch.GetTimestamp();
                        // Both times are in TimeSpan ticks of 100 ns, so 70000 is 7 ms; for
                        // example, 10 ms since the last written frame gives 100000 > 70000, and
                        // prevFrame is sent again with the current pointer.
                        long currFrameTime = (TimeSpan.TicksPerSecond * currTimestamp) / Stopwatch.Frequency;
                        long prevFrameTime = (TimeSpan.TicksPerSecond * prevPresentTime) / Stopwatch.Frequency;
                                                         
                        if ((currFrameTime - prevFrameTime) > 70000)
                        {                           
                            d3dDevice.ImmediateContext.CopyResource(prevFrame, this.tx);
                            encodeTx = true;                            
                        }
                        else
                        {
                            txR.Dispose();
                        }

                        // The frame is released on both paths before the next AcquireNextFrame.
                        duplicatedOutput.ReleaseFrame();
                        screenResource.Dispose();
                    }

                    if (encodeTx)
                    {
                        // txR receives swap chain buffer 0 as it stands before DrawCursor draws
                        // this frame into the back buffer.
                        using (var frameTexture2D = SharpDX.Direct3D11.Resource.FromSwapChain<Texture2D>(_swapChain, 0))
                        {
                            d3dDevice.ImmediateContext.CopyResource(frameTexture2D, txR);
                        }

                        // Draws the pointer onto tx and tx into the back buffer; the preview is
                        // presented only when grabSS is set.
                        DrawCursor();
                        vCurTime = Stopwatch.GetTimestamp();
                       
                        // Timestamp less the paused time, on the same clock as the audio.
                        videoEncoder.WriteVideoSample(txR, vCurTime - pauseTimeDuration);
                        prevPresentTime = vCurTime;
                    }                   
                }
                else
                {
                    pauseFlag = true;
                    Thread.Sleep(10);
                }
            }
            catch (SharpDXException ex)
            {
                // On a timeout, a frame is still written from buffer 0 with the current timestamp,
                // without DrawCursor.
                if (ex.ResultCode.Code == SharpDX.DXGI.ResultCode.WaitTimeout.Code)
                {
                    //no frame output get latest available Texture2D
                    using (var frameTexture2D = SharpDX.Direct3D11.Resource.FromSwapChain<Texture2D>(_swapChain, 0))
                    {
                        d3dDevice.ImmediateContext.CopyResource(frameTexture2D, this.txR);
                    }
                    vCurTime = Stopwatch.GetTimestamp();
                    videoEncoder.WriteVideoSample(txR, vCurTime - pauseTimeDuration);
                    prevPresentTime = vCurTime;
                }
                else {                    
                    // Any other DXGI error rebuilds the duplication.
                    InitDuplicateOutput();
                }                
            }
        }

        void DrawCursor()
        {            
            // tx is wrapped as a Direct2D bitmap of dc; it is both the pointer's draw target and
            // the image drawn to the back buffer.
            using (var aSurface = tx.QueryInterface<SharpDX.DXGI.Surface>())
            using (var bitmap = new SharpDX.Direct2D1.Bitmap1(dc, aSurface))
            {
                //Preview
                if (grabSS)
                {
                    grabSS = false;
                    // Same preview scale as in initDevices; for example, a 640x360 preview of a
                    // 1920x1080 output gives 640x360 at offset 0,0.
                    SharpDX.Size2 previewRenderSize = new SharpDX.Size2(previewSize.Height * _screenSize.Value.Width / _screenSize.Value.Height, previewSize.Height);
                    int previewX = (previewSize.Width - previewRenderSize.Width) / 2;
                    int previewY = (previewSize.Height - previewRenderSize.Height) / 2;

                    _backBufferDc.BeginDraw();
                    _backBufferDc.DrawBitmap(bitmap, new RawRectangleF(previewX, previewY, previewX + previewRenderSize.Width,
                        previewY + previewRenderSize.Height), 1.0f, BitmapInterpolationMode.NearestNeighbor);
                    _backBufferDc.EndDraw();
                    // Sync interval 1 makes Present wait for a vertical blank.
                    _swapChain.Present(1, PresentFlags.None);
                }

                //Video
                if (_pointerVisible)
                {
                    // The pointer is drawn on tx at native scale: renderSize equals _screenSize
                    // and the offsets are 0.
                    dc.Target = bitmap;
                    
                    dc.BeginDraw();
                    DrawPointerBitmap(dc, true, 0, 0, _screenSize.Value);
                    dc.EndDraw();                  
                }

                // tx is drawn into the back buffer at the video layout; no Present follows here.
                _backBufferDc.BeginDraw();
                _backBufferDc.AntialiasMode = SharpDX.Direct2D1.AntialiasMode.PerPrimitive;
                _backBufferDc.DrawBitmap(bitmap, new RawRectangleF(renderX, renderY, renderX + (RenderSize.Width),
                    renderY + RenderSize.Height), 1.0f, BitmapInterpolationMode.NearestNeighbor);                
                _backBufferDc.EndDraw();
            }            
        }

        private void InitDuplicateOutput()
        {
            try
            {
                // The lost duplication is released once its replacement is made, so a failed
                // attempt leaves it to report the loss again and be retried on the next pass.
                var lostOutput = duplicatedOutput;
                duplicatedOutput = output.DuplicateOutput(d3dDevice);
                lostOutput.Dispose();
                // Layout for a possibly changed output size; for example, an output that is now
                // 1280x1024 in a 1920x1080 video gives RenderSize 1350x1080 and renderX
                // (1920-1350)/2 = 285.
                newSize = CreateScreenSize();
                RenderSize = new Size2(vidHeight * (newSize.Width) / (newSize.Height), vidHeight);
                renderX = (vidWidth - RenderSize.Width) / 2;
                renderY = (vidHeight - RenderSize.Height) / 2;
                               
                if (!tx.IsDisposed)
                {
                    tx.Dispose();
                }
                // tx follows the output's current size, so CopyResource from new frames fits it.
                tx = CreateTexture2D();
                
                // prevFrame is recreated when the width or the height differs from the video
                // size.
                if (vidHeight != newSize.Height || vidWidth != newSize.Width) {                    
                    if (!prevFrame.IsDisposed)
                    {
                        prevFrame.Dispose();
                    }
                    prevFrame = CreateTexture2D();
                }
                // Clears the back buffer to black, so areas outside the new layout are black.
                _backBufferDc.BeginDraw();
                _backBufferDc.Clear(new RawColor4(0, 0, 0, 1)); //default black
                _backBufferDc.EndDraw();                               
            }
            catch (SharpDXException ex)
            {                
                // Unsupported sets UnsupportedDevice; other DXGI errors are swallowed.
                if (ex.ResultCode == SharpDX.DXGI.ResultCode.Unsupported)
                {
                    UnsupportedDevice = true;
                }                
            }
            catch (Exception exc)
            {
                throw new Exception("duplicatedOutput error " + exc.Message +Environment.NewLine);
            }                       
        }

        private void ComputePointerBitmap(ref OutputDuplicateFrameInformation frameInfo)
        {
            // The old shape is disposed first, so if fetching the new one fails, no pointer is
            // drawn until a shape arrives.
            var oldPointerBitmap = _pointerBitmap;
            _pointerBitmap = null;
            if (oldPointerBitmap != null)
            {
                oldPointerBitmap.Dispose();
            }

            var ptrShapeBuffer = Marshal.AllocHGlobal(frameInfo.PointerShapeBufferSize);
            OutputDuplicatePointerShapeInformation sInfo;
            try
            {
                int shapeBufferSize;
                // On failure the buffer is freed and the error is rethrown to the caller.
                duplicatedOutput.GetFramePointerShape(frameInfo.PointerShapeBufferSize, ptrShapeBuffer, out shapeBufferSize, out sInfo);
            }
            catch
            {
                Marshal.FreeHGlobal(ptrShapeBuffer);
                throw;
            }

            try
            {
                _pointerHotspot = sInfo.HotSpot;
                int realSize;
                Size2 size;
                int stride;
                // Monochrome shapes are converted to 32-bit pixels; their reported height covers
                // two masks, so the image is half as tall.
                if (sInfo.Type == (int)OutputDuplicatePointerShapeType.Monochrome)
                {
                    var ptr = ComputeMonochromePointerShape(sInfo, ptrShapeBuffer, out realSize);
                    Marshal.FreeHGlobal(ptrShapeBuffer);
                    ptrShapeBuffer = ptr;
                    size = new Size2(sInfo.Width, sInfo.Height / 2);
                    stride = sInfo.Width * 4;
                }
                else
                {
                    // Color shapes are used as delivered, with the reported pitch as stride.
                    realSize = frameInfo.PointerShapeBufferSize;
                    size = new Size2(sInfo.Width, sInfo.Height);
                    stride = sInfo.Pitch;
                }                
                
                var bitmapProperties = new BitmapProperties()
                {                    
                    PixelFormat = new SharpDX.Direct2D1.PixelFormat(SharpDX.DXGI.Format.B8G8R8A8_UNorm, SharpDX.Direct2D1.AlphaMode.Premultiplied)
                };

                // Created on _backBufferDc, which shares its Direct2D device with dc, so
                // DrawPointerBitmap can draw it with dc.
                _pointerBitmap = new SharpDX.Direct2D1.Bitmap(_backBufferDc, size, new DataPointer(ptrShapeBuffer, realSize), stride, bitmapProperties);
            }
            finally
            {                
                Marshal.FreeHGlobal(ptrShapeBuffer);
            }
        }

        /// <summary>
        /// Turns the AND mask (top half of the rows) and the XOR mask (bottom half) into
        /// premultiplied BGRA: AND 1 with XOR 0 is transparent, AND 1 with XOR 1 is opaque black,
        /// AND 0 with XOR 0 is opaque black, and AND 0 with XOR 1 is opaque white. For example, a
        /// 32x64 shape gives 32x32 pixels and 4096 bytes. The caller frees the returned buffer.
        /// </summary>
        private static IntPtr ComputeMonochromePointerShape(
            OutputDuplicatePointerShapeInformation shapeInfo, IntPtr inBuffer, out int size)
        {
            size = shapeInfo.Width * (shapeInfo.Height / 2) * 4;
            var outBuffer = Marshal.AllocHGlobal(size);
            for (var y = 0; y < shapeInfo.Height / 2; y++)
            {
                var specMask = 0x80;
                for (var x = 0; x < shapeInfo.Width; x++)
                {
                    // Pixel x's bit is in byte x/8 of its row, most significant bit first;
                    // specMask walks from 0x80 down to 0x01 and restarts every eight pixels.
                    var andMask = (Marshal.ReadByte(inBuffer, x / 8 + y * shapeInfo.Pitch) & specMask) != 0;
                    var xorMask =
                        (Marshal.ReadByte(inBuffer, x / 8 + (y + shapeInfo.Height / 2) * shapeInfo.Pitch) &
                         specMask) != 0;
                    uint outPixel;
                    if (andMask)
                    {
                        outPixel = xorMask ? 0xFF000000 : 0x00000000;
                    }
                    else
                    {
                        outPixel = xorMask ? 0xFFFFFFFF : 0xFF000000;
                    }
                    // Written as a little-endian 32-bit value, so the high byte 0xFF lands in the
                    // alpha byte of BGRA.
                    Marshal.WriteInt32(outBuffer, y * shapeInfo.Width * 4 + x * 4, (int)outPixel);
                    if (specMask == 0x01)
                    {
                        specMask = 0x80;
                    }
                    else
                    {
                        specMask = specMask >> 1;
                    }
                }
            }
            return outBuffer;
        }

        /// <summary>
        /// Places the pointer bitmap so that its hotspot sits at the pointer position; with no
        /// context or no shape it draws nothing.
        /// </summary>
        private void DrawPointerBitmap(
            SharpDX.Direct2D1.DeviceContext dc, bool proportional, int renderX, int renderY, Size2 renderSize)
        {
            if (dc == null)
            {
                return;
            }

            var ptrBitmap = _pointerBitmap;
            if (ptrBitmap == null)
            {
                return;
            }

            RawRectangleF ptrRect;
            // Proportional mode scales both position and bitmap size from the output to
            // renderSize; for example, pointer 100,50, hotspot 2,3 and a 32x32 bitmap, at a
            // renderSize equal to the output, give the rectangle 98,47 to 130,79.
            if (proportional)
            {
                var left = (_pointerPosition.X - _pointerHotspot.X) * renderSize.Width / _screenSize.Value.Width + renderX;
                var top = (_pointerPosition.Y - _pointerHotspot.Y) * renderSize.Height / _screenSize.Value.Height + renderY;
                ptrRect = new RawRectangleF(left, top,
                    left + ptrBitmap.Size.Width * renderSize.Width / _screenSize.Value.Width,
                    top + ptrBitmap.Size.Height * renderSize.Height / _screenSize.Value.Height);
            }
            else
            {
                // Otherwise only the position is scaled; the hotspot and the bitmap keep their
                // native size.
                var left = _pointerPosition.X * renderSize.Width / _screenSize.Value.Width - _pointerHotspot.X + renderX;
                var top = _pointerPosition.Y * renderSize.Height / _screenSize.Value.Height - _pointerHotspot.Y + renderY;
                ptrRect = new RawRectangleF(left,
                    top, left + ptrBitmap.Size.Width, top + ptrBitmap.Size.Height);
            }
           
            dc.DrawBitmap(ptrBitmap, ptrRect, 1f, BitmapInterpolationMode.NearestNeighbor);
        }

        public void stopRecording()
        {
            StopAudioCapture(); //call here because of audio packets incrementing on disposal after stop is called
            // Video shutdown waits for the thread and the encoder, so it runs on a task kept in
            // task.
            task = Task.Run(() => { stopVid(); return; });            
        }

        private void FreeVideo()
        {
            VideoCaptureThread = null;
            stopVideoEvent.Close();
            stopVideoEvent = null;
        }

        public void WaitForStopVideo()
        {
            if (VideoCaptureThread != null)
            {
                // Join returns once the loop sees stopVideoEvent; only then is the event closed.
                VideoCaptureThread.Join();
                FreeVideo();
            }
        }

        public void stopVid()
        {
            if (this.stopVideoEvent != null)
            {
                this.stopVideoEvent.Set();
                this.WaitForStopVideo();
            }

            // In stopRecording the audio capture has already stopped, and here the thread has been
            // joined, so Stop and Dispose run after the sample writes.
            videoEncoder.Stop();
            while (videoEncoder.HasStarted)
            {
                Thread.Sleep(10);
            }

            videoEncoder.Dispose();

            if (Properties.Settings.Default.EnableLog)
            {
                // Creates an empty file named Log_ plus the current time, beside the executable.
                StreamWriter outputFile = new StreamWriter(Path.GetDirectoryName(Application.ExecutablePath) + "\\Log_" + DateTime.Now.ToString("MMddyyyhhmmss") + ".txt");
                outputFile.Close();
            }            

            // Clears the preview to black and presents it, then resets isPausedRecording for the
            // next recording.
            _backBufferDc.BeginDraw();
            _backBufferDc.Clear(new RawColor4(0, 0, 0, 1)); //default black
            _backBufferDc.EndDraw();
            _swapChain.Present(1, PresentFlags.None);
            isPausedRecording = false;
        }        
        
        public void startRecording()
        {           
            int count = 1;
            prevMicBufPos = 0;
            // Up to three attempts to build the devices; recording does not start after a message
            // if all fail.
            while (!initDeviceFlag && count <= 3)
            {
                try { initDevices(); } catch (Exception) { }
                if (initDeviceFlag) { count = 4; }
                count++;
            }
            if (!initDeviceFlag) { MessageBox.Show("Initializing device failed. Please restart the application"); return; }
            
            // A new encoder for each recording; the previous one was disposed in stopVid.
            videoEncoder = new MFVideoEncoderST();                       
            string destFolder = "";
            // A missing save folder falls back to the user's Videos folder, and that setting is
            // saved.
            if (System.IO.Directory.Exists(Properties.Settings.Default.SaveFolder))
            {
                destFolder = Properties.Settings.Default.SaveFolder;
            }
            else
            {
                destFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
                Properties.Settings.Default.SaveFolder = destFolder;
                Properties.Settings.Default.Save();
            }
            // The file name carries the local date and time to the second.
            string vidPath = destFolder + "\\ScreenCapture_"
                + DateTime.Now.ToString("yyyy-MM-dd-HH'h'mm'm'ss's'") + ".mp4";

            double vMaxFrameRate;
            int dThrottle;
            double vQuality;

            try
            {
                // Any parse failure resets all three values to 60 fps, DisableThrottle false and
                // quality 0.07, and saves them.
                vMaxFrameRate = float.Parse(Properties.Settings.Default.VideoFPS);
                dThrottle = Properties.Settings.Default.DisableThrottle ? 1 : 0;
                vQuality = float.Parse(Properties.Settings.Default.VideoQuality);
            }
            catch (Exception)
            {
                vMaxFrameRate = 60;
                dThrottle = 0;
                vQuality = 0.07;
                Properties.Settings.Default.VideoFPS = vMaxFrameRate.ToString();
                Properties.Settings.Default.DisableThrottle = false;
                Properties.Settings.Default.VideoQuality = vQuality.ToString();
                Properties.Settings.Default.Save();
            }

            // The encoder is ready before the capture thread starts writing, and it receives
            // d3dDevice for the textures it is given.
            videoEncoder.initEncoder(vidPath, vidWidth, vidHeight, d3dDevice, vMaxFrameRate, dThrottle, vQuality);

            this.stopVideoEvent = new ManualResetEvent(false);
            this.VideoCaptureThread = new Thread(new ThreadStart(StartVideoCaptureThread));
            this.VideoCaptureThread.Name = "Screen Capture";
            this.VideoCaptureThread.Priority = ThreadPriority.Highest;
            // Background thread at highest priority; it does not keep the process alive.
            this.VideoCaptureThread.IsBackground = true;

            this.VideoCaptureThread.Start();

            // Audio is set up after video has started; if it fails, stopRecording ends the video
            // before the message is shown.
            SetAudioDevices();
            if (!initSoundDeviceFlag) { stopRecording(); MessageBox.Show("Initializing sound capture device failed. Please restart the application."); return; }

            StartAudioCapture();
        }

        #endregion

        #region IDisposable Support
        private bool disposedValue = false; // To detect redundant calls

        protected virtual void Dispose(bool disposing)
        {
            // Repeat calls do nothing; any exception while releasing is swallowed, and the object
            // still counts as disposed.
            if (!disposedValue)
            {
                try
                {
                    if (_pointerBitmap != null)
                    {
                        _pointerBitmap.Dispose();
                    }

                    if (cBuffer != null)
                    {
                        cBuffer.Dispose();
                    }

                    if (d3dDevice != null)
                    {
                        d3dDevice.Dispose();
                    }

                    if (dxSoundCapture != null)
                    {
                        dxSoundCapture.Dispose();
                    }

                    if (factory != null)
                    {
                        factory.Dispose();
                    }

                    if (inputStream != null)
                    {
                        inputStream.Dispose();
                    }

                    if (memStream != null)
                    {
                        memStream.Dispose();
                    }
                    
                    if (_pointerBitmap != null)
                    {
                        _pointerBitmap.Dispose();
                    }

                    if (output != null)
                    {
                        output.Dispose();
                    }

                    if (sCapture != null)
                    {
                        sCapture.Dispose();
                    }

                    if (videoEncoder != null)
                    {                        
                        videoEncoder.Dispose();                        
                    }

                    if (dc != null)
                    {
                        dc.Dispose();
                    }

                    if (stopVideoEvent != null)
                    {
                        stopVideoEvent.Dispose();
                    }
                }
                catch (Exception)
                {

                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
}
