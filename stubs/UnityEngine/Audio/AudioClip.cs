// Stand-in for UnityEngine.AudioClip: sample data held in memory, read from PCM WAV files for Resources.Load.
using System;
using System.Buffers.Binary;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity's AudioClip, this stub has no GetData, SetData or Create; its samples,
    /// interleaved by channel, are reachable only through the internal data array.
    /// </summary>
    public sealed class AudioClip : Object
    {
        internal readonly float[] data;

        public int channels { get; }
        public int frequency { get; }
        public int samples { get { return data.Length / channels; } }
        public float length { get { return (float)samples / frequency; } }

        internal AudioClip(string name, float[] interleaved, int channels, int frequency)
        {
            this.name = name;
            data = interleaved;
            this.channels = channels;
            this.frequency = frequency;
        }

        // Reads a RIFF WAVE file: PCM 8/16/24/32-bit integer or 32-bit float, plain or extensible format.
        internal static AudioClip FromWav(string name, byte[] bytes)
        {
            // Unity also imports formats such as Ogg Vorbis, MP3 and AIFF; this stub reads only
            // integer or float PCM WAV, and for anything else it logs a warning and gives null.
            if (bytes == null || bytes.Length < 12 || Tag(bytes, 0) != "RIFF" || Tag(bytes, 8) != "WAVE") return Fail(name, "not a RIFF WAVE file");
            int format = 0, channels = 0, rate = 0, bits = 0, dataStart = -1, dataLength = 0;
            long pos = 12;
            while (pos + 8 <= bytes.Length)
            {
                int body = (int)pos + 8;
                long size = BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan((int)pos + 4));
                string id = Tag(bytes, (int)pos);
                if (id == "fmt " && size >= 16 && body + 16 <= bytes.Length)
                {
                    format = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(body));
                    channels = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(body + 2));
                    rate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(body + 4));
                    bits = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(body + 14));
                    if (format == 0xFFFE && size >= 26 && body + 26 <= bytes.Length) format = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(body + 24));
                }
                else if (id == "data" && dataStart < 0)
                {
                    dataStart = body;
                    dataLength = (int)Math.Min(size, bytes.Length - body);
                }
                pos = body + size + (size & 1);
            }
            if (channels <= 0 || rate <= 0 || dataStart < 0) return Fail(name, "no fmt or data chunk");
            bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32);
            if (!pcm && !(format == 3 && bits == 32)) return Fail(name, "unsupported format " + format + " with " + bits + " bits");
            int width = bits / 8;
            int frames = dataLength / (width * channels);
            var data = new float[frames * channels];
            for (int i = 0; i < data.Length; i++)
            {
                int o = dataStart + i * width;
                switch (bits)
                {
                    case 8: data[i] = (bytes[o] - 128) / 128f; break;
                    case 16: data[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(o)) / 32768f; break;
                    case 24: data[i] = (bytes[o] | bytes[o + 1] << 8 | (sbyte)bytes[o + 2] << 16) / 8388608f; break;
                    default:
                        data[i] = format == 3 ? BinaryPrimitives.ReadSingleLittleEndian(bytes.AsSpan(o))
                                              : BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(o)) / 2147483648f;
                        break;
                }
            }
            return new AudioClip(name, data, channels, rate);
        }

        private static string Tag(byte[] bytes, int at) { return Encoding.ASCII.GetString(bytes, at, 4); }

        private static AudioClip Fail(string name, string why)
        {
            Debug.LogWarning("Audio clip '" + name + "' could not be read: " + why + ".");
            return null;
        }
    }
}
