/*
 * Registers a contract class for IImageLikeItemTailReadonly that adds no rules: every property
 * only throws, which gives the abstract class the interface's members.
 */
using System;
using System.Diagnostics.Contracts;

namespace ellaZa.Codecs.ImageLike.Contracts
{
    [ContractClassFor(typeof (IImageLikeItemTailReadonly))]
    abstract class ImageLikeItemTailReadonlyContract : IImageLikeItemTailReadonly
    {
        /// <summary>
        /// StatisticalValue is written with its namespace because only System and the contracts
        /// namespace are imported.
        /// </summary>
        public zalleLixMath.StatisticalValue FramesPerSecond => throw new NotImplementedException();

        public zalleLixMath.StatisticalValue BadFramesPerSecond => throw new NotImplementedException();

        public zalleLixMath.StatisticalValue FrameGapsPerSecond => throw new NotImplementedException();

        public int LongestBadFramesSegment => throw new NotImplementedException();

        public int LongestFramesGap => throw new NotImplementedException();

        public int TotalBadFrames => throw new NotImplementedException();

        public int TotalFrameGaps => throw new NotImplementedException();
    }
}
