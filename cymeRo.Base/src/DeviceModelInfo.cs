/*
 * Immutable description of a device model: a name, an image resource name and an optional
 * implementation note, all set once in the constructor and exposed through read-only properties.
 */
namespace cymeRo.Base
{
    /// <summary>
    /// Holds description of the device (camera) model.
    /// </summary>
    public class DeviceModelInfo
    {
        #region fields

        private readonly string name;
        private readonly string imageResourceName;

        #endregion

        #region constructors

        /// <summary>
        /// The note parameter defaults to null, so ImplementationNote stays null when no note is
        /// given.
        /// </summary>
        public DeviceModelInfo(string name, string imageResourceName, string implementationNote = null)
        {
            this.name = name;
            this.imageResourceName = imageResourceName;
            this.ImplementationNote = implementationNote;
        }

        #endregion

        #region properties

        public string Name => this.name;

        public string ImageResourceName => this.imageResourceName;

        public string ImplementationNote { get; }

        #endregion
    }
}
