/*
 * Describes a sound format by channel layout, sample rate and bytes per channel, which is fixed at
 * 2. The display name is built from the channels and the frequency in kHz. Equality compares all
 * four fields, the == operator accepts null on either side, and the hash XORs the same fields so
 * equal modes hash equally.
 */
using System;
using System.Globalization;

namespace cymeRo.Base.SoundSource
{
    public sealed class SoundMode : IEquatable<SoundMode>
    {
        #region data fields

        public readonly string Name;

        public readonly SoundChannels Channels;

        public readonly int FrequencyHz;

        public readonly int BytesPerChannel = 2;

        #endregion

        #region constructors

        public SoundMode(SoundChannels channels, int frequencyHz)
        {
            // Invariant culture keeps a period as the decimal separator in every locale; 44100 Hz,
            // for example, is shown as 44.1 kHz after the channels name.
            this.Name = string.Format(CultureInfo.InvariantCulture, "{0} {1} kHz", channels, frequencyHz / 1000.0);
            this.Channels = channels;
            this.FrequencyHz = frequencyHz;
        }

        #endregion

        #region overriden methods

        public override string ToString()
        {
            return this.Name;
        }

        public override int GetHashCode()
        {
            return this.Name.GetHashCode() ^ (int)this.Channels ^ this.FrequencyHz ^ this.BytesPerChannel;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as SoundMode);
        }

        public bool Equals(SoundMode other)
        {
            // The cast to object makes this a reference null check instead of a call to the
            // overloaded == operator, which would recurse.
            return (object)other != null &&
                this.Name == other.Name &&
                this.Channels == other.Channels &&
                this.FrequencyHz == other.FrequencyHz &&
                this.BytesPerChannel == other.BytesPerChannel;
        }

        public static bool operator ==(SoundMode left, SoundMode right)
        {
            // Two null references are equal; a null left side never calls Equals.
            return (object)left == null ? (object)right == null : left.Equals(right);
        }

        public static bool operator !=(SoundMode left, SoundMode right)
        {
            return !(left == right);
        }

        #endregion
    }
}
