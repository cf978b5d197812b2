// Stand-in for FMOD's core API and FMOD for Unity (FMOD, FMODUnity), which no registry serves: an
// audio engine without a sound device. It decodes MP3 with NLayer, keeps each channel's position on
// a real clock, frees a channel once its sound has ended (FMOD's update, run once a frame) and
// computes the FFT spectrum from the decoded samples at that position.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;

namespace FMOD
{
    public enum RESULT
    {
        OK,
        ERR_FILE_NOTFOUND,
        ERR_FORMAT,
        ERR_INVALID_HANDLE,
        ERR_INVALID_PARAM
    }

    [Flags]
    public enum MODE : uint
    {
        DEFAULT = 0x00000000,
        LOOP_OFF = 0x00000001,
        _3D = 0x00000010,
        CREATESTREAM = 0x00000080,
        _3D_LINEARROLLOFF = 0x00200000
    }

    public enum TIMEUNIT : uint
    {
        MS = 0x00000001
    }

    public enum DSP_TYPE
    {
        UNKNOWN,
        FFT
    }

    public enum DSP_FFT
    {
        WINDOWSIZE,
        WINDOWTYPE,
        SPECTRUMDATA
    }

    public struct VECTOR
    {
        public float x, y, z;
    }

    /// <summary>
    /// The spectrum as it lies in unmanaged memory: one pointer per channel to length floats.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct DSP_PARAMETER_FFT
    {
        public int length;
        public int numchannels;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        internal IntPtr[] channelData;

        public float[][] spectrum
        {
            get
            {
                float[][] result = new float[numchannels][];

                for (int i = 0; i < numchannels; i++)
                {
                    result[i] = new float[length];
                    Marshal.Copy(channelData[i], result[i], 0, length);
                }

                return result;
            }
        }
    }

    /// <summary>
    /// What each handle stands for; a handle that is not here is invalid.
    /// </summary>
    internal static class Handles
    {
        private static readonly Dictionary<IntPtr, object> objects = new Dictionary<IntPtr, object>();
        private static long next;

        public static IntPtr Add(object target)
        {
            IntPtr handle = new IntPtr(++next);
            objects[handle] = target;
            return handle;
        }

        public static T Get<T>(IntPtr handle) where T : class => objects.TryGetValue(handle, out object o) ? o as T : null;

        public static void Remove(IntPtr handle) => objects.Remove(handle);

        public static IntPtr[] EndedChannels() =>
            objects.Where(o => o.Value is ChannelData c && c.Ended).Select(o => o.Key).ToArray();
    }

    internal class SoundData
    {
        public float[] samples;
        public int channels;
        public int rate;

        public uint LengthMs => (uint)(samples.LongLength / channels * 1000 / rate);
    }

    internal class ChannelData
    {
        public SoundData sound;
        public bool paused;
        public float volume = 1f;
        public VECTOR position;
        public float minDistance, maxDistance, dopplerLevel = 1f;
        public readonly List<DspData> dsps = new List<DspData>();
        private readonly Stopwatch clock = new Stopwatch();
        private double startMs;

        /// <summary>
        /// Where playback is: the position it was set to plus the real time it has run since.
        /// </summary>
        public uint PositionMs
        {
            get => (uint)Math.Min(startMs + clock.Elapsed.TotalMilliseconds, sound.LengthMs);
            set
            {
                startMs = Math.Min(value, sound.LengthMs);
                clock.Reset();

                if (!paused)
                    clock.Start();
            }
        }

        public bool Ended => PositionMs >= sound.LengthMs;

        public void SetPaused(bool value)
        {
            uint now = PositionMs;
            paused = value;
            PositionMs = now;
        }
    }

    internal class DspData
    {
        public int windowSize = 2048;
        public ChannelData channel;
        public IntPtr buffer;
    }

    public struct System
    {
        public IntPtr handle;

        /// <summary>
        /// Decodes the whole file; a missing file or one with no MP3 frames is not opened.
        /// </summary>
        public RESULT createSound(string name, MODE mode, out Sound sound)
        {
            sound = default(Sound);

            if (!global::System.IO.File.Exists(name))
                return RESULT.ERR_FILE_NOTFOUND;

            try
            {
                // The mode is ignored in this stub: every file is decoded whole into memory as MP3
                // through NLayer. CREATESTREAM therefore streams nothing, and other formats that
                // FMOD would open give ERR_FORMAT here.
                using (NLayer.MpegFile file = new NLayer.MpegFile(name))
                {
                    List<float> samples = new List<float>();
                    float[] block = new float[8192];
                    int read;

                    while ((read = file.ReadSamples(block, 0, block.Length)) > 0)
                        samples.AddRange(block.Take(read));

                    if (samples.Count == 0 || file.SampleRate <= 0)
                        return RESULT.ERR_FORMAT;

                    sound.handle = Handles.Add(new SoundData { samples = samples.ToArray(), channels = file.Channels, rate = file.SampleRate });
                    return RESULT.OK;
                }
            }
            catch (Exception)
            {
                return RESULT.ERR_FORMAT;
            }
        }

        public RESULT getMasterChannelGroup(out ChannelGroup channelgroup)
        {
            // The group is only a copy of the system handle, and playSound ignores it, so no group
            // settings reach the channels as they would in FMOD.
            channelgroup = new ChannelGroup { handle = handle };
            return RESULT.OK;
        }

        public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
        {
            channel = default(Channel);
            SoundData data = Handles.Get<SoundData>(sound.handle);

            if (data == null)
                return RESULT.ERR_INVALID_HANDLE;

            ChannelData playing = new ChannelData { sound = data, paused = paused };
            playing.PositionMs = 0;
            channel.handle = Handles.Add(playing);
            return RESULT.OK;
        }

        /// <summary>
        /// Frees every channel whose sound has played to its end, so that its handle answers
        /// ERR_INVALID_HANDLE from then on. The game calls it once a frame.
        /// </summary>
        public RESULT update()
        {
            foreach (IntPtr ended in Handles.EndedChannels())
                new Channel { handle = ended }.stop();

            return RESULT.OK;
        }

        public RESULT createDSPByType(DSP_TYPE type, out DSP dsp)
        {
            dsp = default(DSP);

            if (type != DSP_TYPE.FFT)
                return RESULT.ERR_INVALID_PARAM;

            dsp.handle = Handles.Add(new DspData());
            return RESULT.OK;
        }
    }

    public struct ChannelGroup
    {
        public IntPtr handle;
    }

    public struct Sound
    {
        public IntPtr handle;

        public RESULT getLength(out uint length, TIMEUNIT lengthtype)
        {
            SoundData data = Handles.Get<SoundData>(handle);
            length = data?.LengthMs ?? 0;
            return data == null ? RESULT.ERR_INVALID_HANDLE : RESULT.OK;
        }

        public RESULT release()
        {
            if (Handles.Get<SoundData>(handle) == null)
                return RESULT.ERR_INVALID_HANDLE;

            Handles.Remove(handle);
            return RESULT.OK;
        }

        public bool hasHandle() => handle != IntPtr.Zero;
        public void clearHandle() => handle = IntPtr.Zero;
    }

    public struct Channel
    {
        public IntPtr handle;

        /// <summary>
        /// Runs the call on the channel; a stopped channel answers ERR_INVALID_HANDLE.
        /// </summary>
        private RESULT With(Action<ChannelData> action)
        {
            ChannelData data = Handles.Get<ChannelData>(handle);

            if (data == null)
                return RESULT.ERR_INVALID_HANDLE;

            action(data);
            return RESULT.OK;
        }

        /// <summary>
        /// With LOOP_OFF, the channel stops playing at the end of its sound.
        /// </summary>
        public RESULT isPlaying(out bool isplaying)
        {
            bool playing = false;
            RESULT result = With(c => playing = !c.Ended);
            isplaying = playing;
            return result;
        }

        public RESULT setPaused(bool paused) => With(c => c.SetPaused(paused));
        /// <summary>
        /// Volume, 3D attributes, distances and Doppler level are only stored; with no sound device
        /// nothing reads them, so they change neither playback nor the spectrum.
        /// </summary>
        public RESULT setVolume(float volume) => With(c => c.volume = volume);
        public RESULT set3DDopplerLevel(float level) => With(c => c.dopplerLevel = level);

        public RESULT set3DMinMaxDistance(float mindistance, float maxdistance) => With(c =>
        {
            c.minDistance = mindistance;
            c.maxDistance = maxdistance;
        });

        public RESULT set3DAttributes(ref VECTOR pos, ref VECTOR vel)
        {
            VECTOR position = pos;
            return With(c => c.position = position);
        }

        public RESULT setPosition(uint position, TIMEUNIT postype) => With(c => c.PositionMs = position);

        public RESULT getPosition(out uint position, TIMEUNIT postype)
        {
            uint current = 0;
            RESULT result = With(c => current = c.PositionMs);
            position = current;
            return result;
        }

        public RESULT addDSP(int index, DSP dsp)
        {
            DspData analyser = Handles.Get<DspData>(dsp.handle);

            if (analyser == null)
                return RESULT.ERR_INVALID_HANDLE;

            return With(c =>
            {
                c.dsps.Insert(Math.Min(index, c.dsps.Count), analyser);
                analyser.channel = c;
            });
        }

        public RESULT removeDSP(DSP dsp)
        {
            DspData analyser = Handles.Get<DspData>(dsp.handle);

            return With(c =>
            {
                if (analyser != null && c.dsps.Remove(analyser))
                    analyser.channel = null;
            });
        }

        public RESULT stop()
        {
            RESULT result = With(c =>
            {
                foreach (DspData analyser in c.dsps)
                    analyser.channel = null;
            });

            Handles.Remove(handle);
            return result;
        }

        public bool hasHandle() => handle != IntPtr.Zero;
        public void clearHandle() => handle = IntPtr.Zero;
    }

    public struct DSP
    {
        public IntPtr handle;

        public RESULT setParameterInt(int index, int value)
        {
            // Only the window size can be set in this stub; other parameters such as WINDOWTYPE
            // answer ERR_INVALID_PARAM, where FMOD accepts them, and the window always stays Hann.
            DspData data = Handles.Get<DspData>(handle);

            if (data == null)
                return RESULT.ERR_INVALID_HANDLE;

            // The window is a power of two from 128 to 32768 samples.
            if (index != (int)DSP_FFT.WINDOWSIZE || value < 128 || value > 32768 || (value & (value - 1)) != 0)
                return RESULT.ERR_INVALID_PARAM;

            data.windowSize = value;
            return RESULT.OK;
        }

        /// <summary>
        /// The magnitude spectrum of the window of samples at the channel's position, one per
        /// channel of the sound; no channels while the DSP is attached to none.
        /// </summary>
        public RESULT getParameterData(int index, out IntPtr data, out uint length)
        {
            data = IntPtr.Zero;
            length = 0;
            DspData analyser = Handles.Get<DspData>(handle);

            if (analyser == null)
                return RESULT.ERR_INVALID_HANDLE;

            if (index != (int)DSP_FFT.SPECTRUMDATA)
                return RESULT.ERR_INVALID_PARAM;

            int bins = analyser.windowSize / 2;
            SoundData sound = analyser.channel?.sound;
            int channels = sound == null ? 0 : Math.Min(sound.channels, 32);
            int header = Marshal.SizeOf<DSP_PARAMETER_FFT>();

            if (analyser.buffer == IntPtr.Zero)
                analyser.buffer = Marshal.AllocHGlobal(header + 32 * bins * sizeof(float));

            DSP_PARAMETER_FFT parameter = new DSP_PARAMETER_FFT { length = bins, numchannels = channels, channelData = new IntPtr[32] };

            for (int c = 0; c < channels; c++)
            {
                parameter.channelData[c] = analyser.buffer + header + c * bins * sizeof(float);
                // The spectrum is taken straight from the sound's decoded samples at the channel
                // position, not from a mixed output as in FMOD, so channel volume does not scale
                // it.
                float[] magnitudes = Spectrum(sound, c, (long)analyser.channel.PositionMs * sound.rate / 1000, analyser.windowSize);
                Marshal.Copy(magnitudes, 0, parameter.channelData[c], bins);
            }

            Marshal.StructureToPtr(parameter, analyser.buffer, false);
            data = analyser.buffer;
            length = (uint)header;
            return RESULT.OK;
        }

        /// <summary>
        /// Hann-windowed FFT of one channel's samples from the given frame on; magnitudes scaled so
        /// that a full-scale sine gives about 1 in its bin.
        /// </summary>
        private static float[] Spectrum(SoundData sound, int channel, long startFrame, int size)
        {
            double[] re = new double[size], im = new double[size];

            for (int i = 0; i < size; i++)
            {
                long sample = (startFrame + i) * sound.channels + channel;
                double value = sample < sound.samples.LongLength ? sound.samples[sample] : 0.0;
                re[i] = value * 0.5 * (1 - Math.Cos(2 * Math.PI * i / (size - 1)));
            }

            for (int i = 1, j = 0; i < size; i++)
            {
                int bit = size >> 1;

                for (; (j & bit) != 0; bit >>= 1)
                    j ^= bit;

                j ^= bit;

                if (i < j)
                {
                    (re[i], re[j]) = (re[j], re[i]);
                    (im[i], im[j]) = (im[j], im[i]);
                }
            }

            for (int len = 2; len <= size; len <<= 1)
            {
                double angle = -2 * Math.PI / len;

                for (int i = 0; i < size; i += len)
                {
                    for (int k = 0; k < len / 2; k++)
                    {
                        double wr = Math.Cos(angle * k), wi = Math.Sin(angle * k);
                        int a = i + k, b = i + k + len / 2;
                        double br = re[b] * wr - im[b] * wi, bi = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - br;
                        im[b] = im[a] - bi;
                        re[a] += br;
                        im[a] += bi;
                    }
                }
            }

            float[] magnitudes = new float[size / 2];

            for (int k = 0; k < magnitudes.Length; k++)
                magnitudes[k] = (float)(Math.Sqrt(re[k] * re[k] + im[k] * im[k]) * 4.0 / size);

            return magnitudes;
        }

        public RESULT release()
        {
            DspData data = Handles.Get<DspData>(handle);

            if (data == null)
                return RESULT.ERR_INVALID_HANDLE;

            data.channel?.dsps.Remove(data);

            if (data.buffer != IntPtr.Zero)
                Marshal.FreeHGlobal(data.buffer);

            Handles.Remove(handle);
            return RESULT.OK;
        }

        public bool hasHandle() => handle != IntPtr.Zero;
        public void clearHandle() => handle = IntPtr.Zero;
    }
}

namespace FMODUnity
{
    public static class RuntimeManager
    {
        /// <summary>
        /// A fixed handle stands for the system, and nothing is created or initialised. The
        /// per-frame update is hooked up only when RuntimeManager is first used, through its static
        /// constructor.
        /// </summary>
        public static FMOD.System CoreSystem { get; } = new FMOD.System { handle = new IntPtr(-1) };

        /// <summary>
        /// FMOD is updated once a frame, before the scripts' Update.
        /// </summary>
        static RuntimeManager() => UnityEngine.Engine.earlyUpdate += () => CoreSystem.update();
    }
}
