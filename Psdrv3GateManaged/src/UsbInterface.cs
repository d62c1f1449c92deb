namespace Psdrv3GateManaged
{
    /// <summary>
    /// A USB interface and its alternate setting.
    /// </summary>
    public struct UsbInterface
    {
        public readonly byte Id;

        public readonly byte AltId;

        public UsbInterface(byte id, byte altId)
        {
            Id = id;
            AltId = altId;
        }
    }
}
