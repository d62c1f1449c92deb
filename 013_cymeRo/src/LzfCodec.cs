using System.IO;
using zalleLixDepthSensorCalibration;
using cytaRia;
using cytaRia.Imaging;

internal sealed partial class LzfCodec : ICodecTransform
{

  readonly ulong[] _buffer = new ulong[16384];

  public LzfCodec() { }
}
