/*
 * Drives the real main window the way a user would: it clicks Record, Pause and Stop, and pumps
 * the message loop in between. Once the recording task has finished, it reads the resulting .mp4
 * back with ffprobe and ffmpeg. Each test gets a fresh temp folder, reset Settings and a shown
 * form from the constructor, and Dispose closes the form and deletes the folder. Audio input comes
 * from tone WAV files whose paths are passed in the STUB_MIC_WAV and STUB_LOOPBACK_WAV environment
 * variables. Tone then measures each frequency's amplitude in the decoded track. Parallel runs are
 * turned off because the tests share Settings.Default, those environment variables and the screen.
 */
using NAudio.Wave;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using TorlaTro.Properties;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorlaTro.Tests
{
    /// <summary>
    /// Recording as a user does it: the main window's buttons drive the real WindowDuplicator over
    /// the stand-ins, and the .mp4 it leaves is read back with ffprobe and ffmpeg.
    /// </summary>
    public class RecordingTests : IDisposable
    {
        /// <summary>
        /// In a 2205-sample window at 44100 Hz these tones make 22 and 50 whole cycles, and in 1.5
        /// s they make 660 and 1500, so Tone can measure each one without the other leaking in.
        /// </summary>
        private const int micTone = 440, loopbackTone = 1000;
        /// <summary>
        /// A new GUID per test instance keeps each test's recordings apart, so Single in Stop sees
        /// only that test's file.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "torlatro-" + Guid.NewGuid().ToString("N"));
        private MainForm form;

        public RecordingTests()
        {
            Directory.CreateDirectory(folder);
            // Resetting stops levels, quality or folders set by one test from carrying into the
            // next.
            Settings.Default.Reset();
            Settings.Default.SaveFolder = folder;
            // A low rate keeps the encoder light; 1280x720 at 10 fps and 0.07 is 645 kbit/s.
            Settings.Default.VideoFPS = "10";
            // Cleared so a tone path set by an earlier test does not carry over.
            Environment.SetEnvironmentVariable("STUB_MIC_WAV", null);
            Environment.SetEnvironmentVariable("STUB_LOOPBACK_WAV", null);
            // The magenta fill is what the frame check looks for. The frame is indexed with screen
            // coordinates, and placing the form at the origin keeps the sampled points inside the
            // 1280x720 frame.
            form = new MainForm { ClientSize = new Size(800, 500), BackColor = Color.Magenta, StartPosition = FormStartPosition.Manual, Location = new Point(0, 0) };
            form.Show();
            // Lets the form paint and create its handles before a test clicks anything.
            Pump(0.5);
        }

        public void Dispose()
        {
            form.Close();
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Button handlers and painting run on this thread, so waiting has to keep calling
        /// DoEvents; Thread.Sleep alone would freeze the form.
        /// </summary>
        private static void Pump(double seconds)
        {
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Stop, and wait for the file to be finished; returns the one recording in the folder.
        /// </summary>
        private string Stop()
        {
            form.stopButton.PerformClick();
            // The file is only complete after the recording task ends, so reading it any earlier
            // could see a partial mp4.
            form.duplicator.task.Wait();
            // Single throws on zero or several matches, so it also asserts that exactly one
            // recording was written.
            return Directory.GetFiles(folder, "ScreenCapture_*.mp4").Single();
        }

        private string Record(double seconds)
        {
            form.recordButton.PerformClick();
            Pump(seconds);
            return Stop();
        }

        private Bitmap GrabPreview()
        {
            // CopyFromScreen needs screen coordinates, and it copies whatever is actually shown
            // there, so the form has to be visible and not covered.
            var area = form.previewPanel.RectangleToScreen(form.previewPanel.ClientRectangle);
            var image = new Bitmap(area.Width, area.Height);
            using (var graphics = Graphics.FromImage(image))
            {
                graphics.CopyFromScreen(area.Location, Point.Empty, area.Size);
            }
            return image;
        }

        /// <summary>
        /// Checks every fourth pixel in each direction, which is one pixel in sixteen. An empty
        /// bitmap counts as all black.
        /// </summary>
        private static bool AllBlack(Bitmap image)
        {
            for (int y = 0; y < image.Height; y += 4)
            {
                for (int x = 0; x < image.Width; x += 4)
                {
                    if (image.GetPixel(x, y).ToArgb() != Color.Black.ToArgb())
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        private static byte[] Run(string tool, string arguments)
        {
            // Only stdout is captured, and it holds the data. "-v error" keeps the tools' log
            // output down to errors.
            var info = new ProcessStartInfo(tool, "-v error " + arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (var process = Process.Start(info))
            using (var output = new MemoryStream())
            {
                // Reading all of stdout before WaitForExit keeps the child from blocking on a full
                // pipe.
                process.StandardOutput.BaseStream.CopyTo(output);
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
                return output.ToArray();
            }
        }

        private static string Probe(string file, string entries)
        {
            // nw=1 drops the section wrappers, leaving key=value lines, which are joined with
            // spaces, for example "codec_name=h264 width=1280 height=720".
            return Encoding.ASCII.GetString(Run("ffprobe", "-show_entries " + entries + " -of default=nw=1 \"" + file + "\"")).Replace("\n", " ").Trim();
        }

        private static double Duration(string file)
        {
            // Takes the value after '=' in "duration=..." and parses it with the invariant culture
            // so the '.' decimal point reads the same under any locale.
            return double.Parse(Probe(file, "format=duration").Split('=')[1], System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Mono 44.1 kHz samples of the file's audio track, or of one channel of it, FL or FR.
        /// </summary>
        private static short[] Audio(string file, string channel = null)
        {
            // "-ac 1" downmixes every channel, while the pan filter keeps only the named one.
            // Either way the audio is resampled to 44100 Hz and written as raw 16-bit
            // little-endian to stdout.
            byte[] raw = Run("ffmpeg", "-i \"" + file + "\" -vn " + (channel == null ? "-ac 1" : "-af pan=mono|c0=" + channel) + " -ar 44100 -f s16le -");
            var samples = new short[raw.Length / 2];
            // An odd trailing byte, if there is one, is dropped.
            Buffer.BlockCopy(raw, 0, samples, 0, samples.Length * 2);
            return samples;
        }

        /// <summary>
        /// Amplitude of one frequency over samples from..to, a whole number of its cycles long,
        /// and the root mean square of what is left beside it.
        /// </summary>
        private static double Tone(short[] samples, int frequency, int from, int to, out double rest)
        {
            // a and b are the cosine and sine correlations scaled by 2/N, so sqrt(a²+b²) is the
            // sinusoid's peak. A 0.5 full-scale tone gives about 0.5×32768 = 16384. The residual
            // is what remains after subtracting that fitted sinusoid.
            double w = 2 * Math.PI * frequency / 44100, a = 0, b = 0, sum = 0;
            for (int i = from; i < to; i++)
            {
                a += samples[i] * Math.Cos(w * i) * 2 / (to - from);
                b += samples[i] * Math.Sin(w * i) * 2 / (to - from);
            }
            for (int i = from; i < to; i++)
            {
                double r = samples[i] - a * Math.Cos(w * i) - b * Math.Sin(w * i);
                sum += r * r;
            }
            rest = Math.Sqrt(sum / (to - from));
            return Math.Sqrt(a * a + b * b);
        }

        private string WriteTone(int frequency, WaveFormat format, bool leftOnly = false)
        {
            // Named by frequency inside the test folder, so Dispose removes it.
            string path = Path.Combine(folder, frequency + ".wav");
            using (var writer = new WaveFileWriter(path, format))
            {
                // Writes SampleRate frames, which is one second of tone.
                for (int i = 0; i < format.SampleRate; i++)
                {
                    float sample = 0.5f * (float)Math.Sin(2 * Math.PI * frequency * i / format.SampleRate);
                    for (int channel = 0; channel < format.Channels; channel++)
                    {
                        // Samples are interleaved by channel. With leftOnly, every channel except
                        // the first gets silence.
                        writer.WriteSample(channel == 0 || !leftOnly ? sample : 0);
                    }
                }
            }
            return path;
        }

        [Fact]
        public void StartOpensTheMainWindowWithPreviewAndButtons()
        {
            Assert.True(form.previewPanel.Visible && form.previewPanel.Handle != IntPtr.Zero);
            Assert.Equal(new[] { "Record", "Pause", "Stop" }, new[] { form.recordButton, form.pauseButton, form.stopButton }.Select(b => b.Text));
        }

        [Fact]
        public void RecordWritesTheScreenWithThePointerAsH264AtTheSetBitrate()
        {
            Point pointer = form.PointToScreen(new Point(650, 250));
            // Moves the real cursor to a known screen point so the frame can be checked for its
            // shape there.
            Cursor.Position = pointer;
            form.recordButton.PerformClick();
            Pump(3);
            // The first frame, scaled, stays in the preview while recording.
            Assert.False(AllBlack(GrabPreview()));
            string file = Stop();

            Assert.Equal("codec_name=h264 width=1280 height=720", Probe(file, "stream=codec_name,width,height -select_streams v"));
            // x264 keeps its settings in the stream: 1280 x 720 x 10 fps x 0.07 is 645 kbit/s.
            Assert.Contains("bitrate=645 ", Encoding.ASCII.GetString(File.ReadAllBytes(file)));
            // -ss before -i seeks to 2 s, and one frame is decoded as packed RGB, 3 bytes per
            // pixel and 1280 pixels per row.
            byte[] frame = Run("ffmpeg", "-ss 2 -i \"" + file + "\" -frames:v 1 -f rawvideo -pix_fmt rgb24 -");
            // For a screen point (10, 2) the red byte is at (2×1280+10)×3 = 7710, followed by
            // green and blue.
            Func<Point, Color> at = p => Color.FromArgb(frame[(p.Y * 1280 + p.X) * 3], frame[(p.Y * 1280 + p.X) * 3 + 1], frame[(p.Y * 1280 + p.X) * 3 + 2]);
            Color formColor = at(form.PointToScreen(new Point(700, 100)));
            // Magenta is (255, 0, 255). The loose bounds allow for H.264 colour loss.
            Assert.True(formColor.R > 200 && formColor.G < 60 && formColor.B > 200, formColor.ToString());
            // The pointer's white fill below its tip, over the magenta form.
            int white = 0;
            // Counts bright pixels in a 12x16 box starting at the cursor tip. More than 10 must be
            // white.
            for (int y = 0; y < 16; y++)
            {
                for (int x = 0; x < 12; x++)
                {
                    Color c = at(new Point(pointer.X + x, pointer.Y + y));
                    white += c.R > 200 && c.G > 200 && c.B > 200 ? 1 : 0;
                }
            }
            Assert.True(white > 10, white + " white pixels");
        }

        [Fact]
        public void RecordMixesMicrophoneAndSystemSoundByTheirLevels()
        {
            // The two sources differ in sample type and rate (16-bit 44.1 kHz and float 48 kHz),
            // so they have to be converted before mixing.
            Environment.SetEnvironmentVariable("STUB_MIC_WAV", WriteTone(micTone, new WaveFormat(44100, 16, 2)));
            Environment.SetEnvironmentVariable("STUB_LOOPBACK_WAV", WriteTone(loopbackTone, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2)));
            Settings.Default.MicLevel = 80;
            Settings.Default.SoundLevel = 20;
            // An unknown microphone falls back to the first one.
            Settings.Default.AudioCaptureDevice = Guid.NewGuid().ToString();

            string file = Record(3);

            Assert.Contains("codec_name=aac", Probe(file, "stream=codec_name -select_streams a"));
            short[] audio = Audio(file);
            // Both tones are measured from 1 s to 2.5 s, 66150 samples, which skips the first
            // second.
            double rest, mic = Tone(audio, micTone, 44100, 110250, out rest), sound = Tone(audio, loopbackTone, 44100, 110250, out rest);
            // 0.8×16384 ≈ 13107, so the range is about 11141 to 15073.
            Assert.InRange(mic, 0.8 * 16384 * 0.85, 0.8 * 16384 * 1.15);
            // The 80:20 level split predicts a ratio of 4.
            Assert.InRange(mic / sound, 3.4, 4.6);
        }

        [Fact]
        public void AudioQualityRateIsTheRateOfBothSourcesWithTheirChannelsKept()
        {
            // AudioQuality is read as rate:bits, here 22050 Hz and 16 bits.
            Settings.Default.AudioQuality = "22050:16";
            Environment.SetEnvironmentVariable("STUB_MIC_WAV", WriteTone(micTone, new WaveFormat(22050, 16, 2)));
            // A 10 ms packet at 48 kHz comes to 220.5 frames at 22050 Hz; system sound is left only.
            Environment.SetEnvironmentVariable("STUB_LOOPBACK_WAV", WriteTone(loopbackTone, WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), true));

            string file = Record(3);

            Assert.Contains("sample_rate=22050", Probe(file, "stream=sample_rate -select_streams a"));
            short[] left = Audio(file, "FL"), right = Audio(file, "FR");
            // Steps through 50 ms windows from 1 s onward, so a gap in any single window shows up.
            for (int from = 44100; from + 2205 <= left.Length; from += 2205)
            {
                double rest;
                // The left channel carries system sound at half the 0.5 tone, 8192 ±15%. The right
                // channel must hold almost none of it, but all of the microphone's share.
                Assert.InRange(Tone(left, loopbackTone, from, from + 2205, out rest), 16384 * 0.5 * 0.85, 16384 * 0.5 * 1.15);
                Assert.InRange(Tone(right, loopbackTone, from, from + 2205, out rest), 0, 300);
                Assert.InRange(Tone(right, micTone, from, from + 2205, out rest), 16384 * 0.5 * 0.85, 16384 * 0.5 * 1.15);
            }
        }

        [Fact]
        public void SilentSystemSoundLeavesTheMicrophoneAtItsShareThroughout()
        {
            Environment.SetEnvironmentVariable("STUB_MIC_WAV", WriteTone(micTone, new WaveFormat(44100, 16, 2)));

            // Only the microphone path is set, so system sound stays silent.
            short[] audio = Audio(Record(3));

            // A 3 s recording should give between 2.5 and 3.5 seconds of samples.
            Assert.InRange(audio.Length, 2.5 * 44100, 3.5 * 44100);
            // Half of the 0.5 tone at 50:50, unbroken in every 50 ms (22 cycles) after the start,
            // also where the microphone's ring wraps.
            for (int from = 22050; from + 2205 <= audio.Length; from += 2205)
            {
                double rest;
                Assert.InRange(Tone(audio, micTone, from, from + 2205, out rest), 16384 * 0.5 * 0.85, 16384 * 0.5 * 1.15);
                // A dropout or click leaves energy beside the fitted tone, so a low residual shows
                // the tone is unbroken.
                Assert.True(rest < 1500, rest + " beside the tone at sample " + from);
            }
        }

        [Fact]
        public void PauseLeavesThePausedSpanOutOfTheFile()
        {
            // 1.5 s recorded, 2.5 s paused, then 1.5 s more gives about 3 s of content over 5.5 s
            // of wall time. The upper bound of 3.9 rules out the paused span.
            form.recordButton.PerformClick();
            Pump(1.5);
            form.pauseButton.PerformClick();
            Assert.Equal("Resume", form.pauseButton.Text);
            Pump(2.5);
            form.pauseButton.PerformClick();
            Pump(1.5);
            string file = Stop();

            Assert.InRange(Duration(file), 2.5, 3.9);
        }

        [Fact]
        public void StopFinishesTheFileClearsThePreviewAndWritesTheLog()
        {
            Settings.Default.EnableLog = true;
            // Logs go beside the executable. A snapshot taken beforehand lets the test find just
            // the new one, and it is deleted afterwards.
            string logFolder = Path.GetDirectoryName(Application.ExecutablePath);
            string[] logs = Directory.GetFiles(logFolder, "Log_*.txt");

            string file = Record(1.5);

            Assert.False(form.duplicator.videoEncoder.HasStarted);
            Assert.InRange(Duration(file), 1, 2.5);
            // After Stop the preview has to be black again, even though the first frame showed
            // during recording.
            Assert.True(AllBlack(GrabPreview()));
            string log = Directory.GetFiles(logFolder, "Log_*.txt").Except(logs).Single();
            File.Delete(log);
        }

        [Fact]
        public void MissingSaveFolderAndUnparsableFrameRateFallBackAndAreSaved()
        {
            // The Videos folder is where recordings go when the save folder is missing. Files
            // already there are noted so that only the new one is deleted.
            string videos = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos);
            string[] earlier = Directory.GetFiles(videos, "ScreenCapture_*.mp4");
            Settings.Default.SaveFolder = Path.Combine(folder, "gone");
            Settings.Default.VideoFPS = "fast";

            form.recordButton.PerformClick();
            Pump(1);
            form.stopButton.PerformClick();
            form.duplicator.task.Wait();

            File.Delete(Directory.GetFiles(videos, "ScreenCapture_*.mp4").Except(earlier).Single());
            // Reload reads the persisted values, so the assertion checks what was saved and not
            // only what is in memory.
            Settings.Default.Reload();
            Assert.Equal(new[] { videos, "60", "0.07" }, new[] { Settings.Default.SaveFolder, Settings.Default.VideoFPS, Settings.Default.VideoQuality });
        }

        [Fact]
        public void AudioQualityWithoutAColonStopsTheRecordingWithAMessage()
        {
            // A recording made before leaves its mixer ready for a loopback started after the
            // failure.
            Record(0.5);
            // Has no rate:bits colon.
            Settings.Default.AudioQuality = "44100";
            string message = null;
            // The message box is modal on this thread; a timer on it reads and closes the box.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (sender, e) =>
                {
                    // Any open form besides the main window is taken to be the message box.
                    Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form);
                    if (box != null)
                    {
                        // Reads the box's text from its non-public msgbox_text field and then
                        // closes it, which lets PerformClick return.
                        message = (string)box.GetType().GetField("msgbox_text", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(box);
                        box.Close();
                    }
                };
                timer.Start();
                form.recordButton.PerformClick();
            }
            form.duplicator.task.Wait();

            Assert.Equal("Initializing sound capture device failed. Please restart the application.", message);
            Assert.False(form.duplicator.videoEncoder.HasStarted);
            // The stopped recording leaves system sound capture stopped.
            var loopback = (NAudio.Wave.WasapiLoopbackCapture)typeof(WindowDuplicator).GetField("sCapture", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(form.duplicator);
            Assert.Equal(NAudio.CoreAudioApi.CaptureState.Stopped, loopback.CaptureState);
        }
    }
}
