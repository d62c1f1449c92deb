/*
 * Code Contracts class bound to IJpegCompressorFactory; Create stays abstract, so it declares no
 * conditions.
 */
namespace ellaZa.Migration.Contracts {
    using ellaZa.Codecs.ImageLike.Color;
    using System.Diagnostics.Contracts;
    
    [ContractClassForAttribute(typeof(IJpegCompressorFactory))]
    internal abstract class JpegCompressorFactoryContract : IJpegCompressorFactory {
        
        public abstract IJpegCompressor Create();
    }
}
