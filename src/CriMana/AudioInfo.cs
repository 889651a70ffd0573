/*
 * Holds an audio stream's sampling rate, channel count and total sample count.
 */
namespace CriMana
{
    public struct AudioInfo
    {
        public uint samplingRate;
        public uint numChannels;
        public uint totalSamples;
    }
}
