using System;
using System.Collections.Generic;
using System.Linq;

namespace cymeRo.Base.VideoSource
{
    /// <summary>
    /// Defines a video mode which follows another mode recursively.
    /// </summary>
    /// <remarks>
    /// 'Compounding' two modes is very much like multiplication - when we multiply wheels and roads,
    /// we get cars, but we cannot multiply bricks and ocean floors.
    /// </remarks>
    public sealed class CompoundVideoMode : IList<VideoMode>
    {
        /// <summary>
        /// The member modes, one per source in source order; never changed after construction.
        /// </summary>
        private readonly IList<VideoMode> modes;
        /// <summary>
        /// Hash and text come from the first mode only. Compounded modes share name and rate, so
        /// equal instances keep equal hashes.
        /// </summary>
        private readonly int hashCode;
        private readonly string toString;

        /// <summary>
        /// Gets video modes which can be compounded to enclose all modes from the indexed enumerable.
        /// </summary>
        /// <param name="modesForSources">
        /// An enumerable of indexed enumerable of modes; outer enumerable is indexed by sources,
        /// inner by modes associated with each source.
        /// </param>
        /// <returns> A new enumerable of compound modes. </returns>
        public static IEnumerable<CompoundVideoMode> GetCompoundModes(IEnumerable<IEnumerable<VideoMode>> modesForSources)
        {
            // The first source's modes are the candidates. A candidate is kept only if every
            // source offers a compatible mode, and each source contributes its first compatible
            // mode.
            if (!modesForSources.Any())
            {
                return new CompoundVideoMode[0];
            }

            // The result is materialized into a list so that later enumeration does not re-run the
            // queries over the source enumerables.
            return
                modesForSources.First()
                    .Where(
                        mode =>
                            modesForSources.All(
                                modes => modes.Any(m => m.CanBeCompoundedWith(mode))
                            )
                    )
                    .Select(
                        mode =>
                            new CompoundVideoMode(
                                modesForSources.Select(
                                    modes =>
                                        modes.First(m => m.CanBeCompoundedWith(mode))
                                )
                            )
                    ).ToList();
        }

        /// <summary>
        /// Searches through compound modes enumerable to get one, which corresponds to
        ///  enumerable of default modes.
        /// </summary>
        /// <param name="compoundModes">
        /// An enumerable of compound modes.
        /// </param>
        /// <param name="defaultModes">
        /// An enumerable of default modes.
        /// </param>
        /// <returns>
        /// A compound mode that corresponds to the default modes; first mode of the enumerable,
        /// if nothing found; <c>null</c> if <paramref name="compoundModes"/> is empty.
        /// </returns>
        public static CompoundVideoMode GetDefaultCompoundMode(IEnumerable<CompoundVideoMode> compoundModes, IEnumerable<VideoMode> defaultModes)
        {
            if (!compoundModes.Any())
            {
                return null;
            }

            // A match needs the same modes in the same order. If none matches, the first compound
            // mode is returned.
            return compoundModes.Where(mode => mode.SequenceEqual(defaultModes)).FirstOrDefault() ?? compoundModes.FirstOrDefault();
        }

        /// <summary>
        /// Creates a compound video mode from a sequence of modes; will throw if the modes
        /// cannot be compounded, according <see cref="VideoMode.CanBeCompoundedWith(VideoMode)"/>.
        /// </summary>
        /// <param name="modes"> A sequence of modes to compound. </param>
        public CompoundVideoMode(IEnumerable<VideoMode> modes)
        {
            // An empty sequence throws from First. Compatibility is checked against the first mode
            // only.
            var firstMode = modes.First();

            if (!modes.All(m => m.CanBeCompoundedWith(firstMode)))
            {
                throw new ArgumentOutOfRangeException("modes", "Modes cannot be compounded.");
            }

            this.modes = modes.ToList();
            hashCode = firstMode.GetHashCode();
            toString = firstMode.ToString();
        }
        /// <inheritdoc/>
        public override string ToString()
        {
            return toString;
        }
        /// <inheritdoc/>
        public int IndexOf(VideoMode item)
        {
            return modes.IndexOf(item);
        }
        /// <summary>
        /// Not supported.
        /// </summary>
        public void Insert(int index, VideoMode item)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Not supported.
        /// </summary>
        public void RemoveAt(int index)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Gets a video mode by its index.
        /// </summary>
        /// <param name="index"> An index to get. </param>
        /// <returns>
        /// Video mode which corresponds to the supplied index.
        /// </returns>
        public VideoMode this[int index] { get { return modes[index]; } set { throw new NotSupportedException(); } }
        /// <summary>
        /// Not supported.
        /// </summary>
        public void Add(VideoMode item)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Not supported.
        /// </summary>
        public void Clear()
        {
            throw new NotSupportedException();
        }
        /// <inheritdoc/>
        public bool Contains(VideoMode item)
        {
            return modes.Contains(item);
        }
        /// <inheritdoc/>
        public void CopyTo(VideoMode[] array, int arrayIndex)
        {
            modes.CopyTo(array, arrayIndex);
        }
        /// <inheritdoc/>
        public int Count
        {
            get { return modes.Count; }
        }
        /// <inheritdoc/>
        public bool IsReadOnly
        {
            get { return true; }
        }
        /// <summary>
        /// Not supported.
        /// </summary>
        public bool Remove(VideoMode item)
        {
            throw new NotSupportedException();
        }
        /// <inheritdoc/>
        public IEnumerator<VideoMode> GetEnumerator()
        {
            return modes.GetEnumerator();
        }
        /// <inheritdoc/>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return ((System.Collections.IEnumerable)modes).GetEnumerator();
        }
        /// <inheritdoc/>
        public override bool Equals(object obj)
        {
            if ((object)this == obj)
            {
                return true;
            }

            var other = obj as CompoundVideoMode;

            if ((object)other == null)
            {
                return false;
            }

            // Equality compares members in order, so the same modes in another order are not
            // equal.
            return this.modes.SequenceEqual(other.modes);
        }
        /// <inheritdoc/>
        public override int GetHashCode()
        {
            return hashCode;
        }
        /// <inheritdoc/>
        public static bool operator ==(CompoundVideoMode left, CompoundVideoMode right)
        {
            if ((object)left == null)
            {
                return (object)right == null;
            }

            return left.Equals(right);
        }
        /// <inheritdoc/>
        public static bool operator !=(CompoundVideoMode left, CompoundVideoMode right)
        {
            return !(left == right);
        }
        /// <summary>
        /// Gets whether the video mode is able to produce a depth channel; the secondary channel.
        /// </summary>
        public bool HasSecondaryChannel
        {
            // First is safe here because construction guarantees at least one mode.
            get { return modes.First().HasSecondaryChannel; }
        }
        /// <summary>
        /// Gets the frames per second.
        /// </summary>
        public int FramesPerSecond
        {
            get { return modes.First().FramesPerSecond; }
        }
    }
}
