/*
 * Declares enum option sets for residual axes, observation rejection and loss kind, plus a
 * point-qualification enum nested inside the partial Residuals class.
 */
using System;

namespace raltaTra
{
    public enum Residual3DMode 
    { 
        XYZ, 
        Y 
    };

    public enum ObservationRejectMode
    {
        Fast,
        Normal,
        Recommit
    };

    public enum LossKind
    {
        DefaultL2,
        Huber,
        SoftL1,
        Cauchy,
        Arctan,
        Tolerant,
        Tukey
    };

    #region Residuals
    public partial class Residuals
    {
        public enum PointQualification
        {
            Good,
            Rejected,
            No3D,
            /// <summary>
            /// Total comes last, so its underlying value is 3, the number of members declared
            /// before it.
            /// </summary>
            Total
        };
    }
    #endregion
}
