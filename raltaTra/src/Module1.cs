using System;

internal unsafe partial class Module1
{
    /// <summary>
    /// In an unchecked context the cast keeps only the low 32 bits, so 0x1_0000_0005 becomes 5 and
    /// distinct ids above uint.MaxValue can collide.
    /// </summary>
    internal static uint ToUintId(ulong id)
    {
        return (uint)id;
    }

    /// <summary>
    /// Widening from uint is lossless, so every id that ToUintId returns unchanged round-trips
    /// exactly.
    /// </summary>
    internal static ulong ToUlongId(uint id)
    {
        return id;
    }

    /// <summary>
    /// This cast also keeps only the low 32 bits in an unchecked context, with the same collisions
    /// as ToUintId.
    /// </summary>
    internal static uint ToUintIdChecked(ulong id)
    {
        return (uint)id;
    }

    internal static ulong ToUlongIdChecked(uint id)
    {
        return id;
    }

    /// <summary>
    /// This cast keeps only the low 32 bits in an unchecked context, like the two narrowing methods
    /// above.
    /// </summary>
    internal static uint ToUintIdSafe(ulong id)
    {
        return (uint)id;
    }

    internal static ulong ToUlongIdSafe(uint id)
    {
        return id;
    }

    internal static zalleLixSolver.Residual3DMode ToCppResidual3DMode(raltaTra.Residual3DMode mode)
    {
        // Each case maps by member name, so reordering or renumbering either enum does not change
        // the result.
        switch (mode)
        {
            case raltaTra.Residual3DMode.XYZ:
                return zalleLixSolver.Residual3DMode.XYZ;
            case raltaTra.Residual3DMode.Y:
                return zalleLixSolver.Residual3DMode.Y;
        }
        // Reached only for a value outside the declared members, such as (Residual3DMode)7 cast
        // from an int; the numeric value goes into the message.
        throw new ApplicationException(string.Format("ToCpp(raltaTra::Residual3DMode mode): invalid mode {0}.", (int)mode));
    }

    internal static zalleLixSolver.ObservationRejectMode ToCppObservationRejectMode(raltaTra.ObservationRejectMode mode)
    {
        switch (mode)
        {
            case raltaTra.ObservationRejectMode.Fast:
                return zalleLixSolver.ObservationRejectMode.Fast;
            case raltaTra.ObservationRejectMode.Normal:
                return zalleLixSolver.ObservationRejectMode.Normal;
            case raltaTra.ObservationRejectMode.Recommit:
                return zalleLixSolver.ObservationRejectMode.Recommit;
        }
        // Reached only for an undeclared value cast into the enum; a member added to the managed
        // enum also lands here until it gets its own case.
        throw new ApplicationException(string.Format("ToCpp(raltaTra::ObservationRejectMode mode): invalid mode {0}.", (int)mode));
    }

    internal static zalleLixSolver.LossKind ToCppLossKind(raltaTra.LossKind lossKind)
    {
        switch (lossKind)
        {
            case raltaTra.LossKind.DefaultL2:
                return zalleLixSolver.LossKind.DefaultL2;
            case raltaTra.LossKind.Huber:
                return zalleLixSolver.LossKind.Huber;
            case raltaTra.LossKind.SoftL1:
                return zalleLixSolver.LossKind.SoftL1;
            case raltaTra.LossKind.Cauchy:
                return zalleLixSolver.LossKind.Cauchy;
            case raltaTra.LossKind.Arctan:
                return zalleLixSolver.LossKind.Arctan;
            case raltaTra.LossKind.Tolerant:
                return zalleLixSolver.LossKind.Tolerant;
            case raltaTra.LossKind.Tukey:
                return zalleLixSolver.LossKind.Tukey;
            default:
                // Any LossKind without a case throws here rather than falling back to DefaultL2.
                throw new ApplicationException(string.Format("ToCpp(raltaTra::LossKind lossKind): invalid loss kind {0}.", (int)lossKind));
        }
    }

    /// <summary>
    /// Total is passed through like the other flags, so callers see it as a qualification value
    /// too.
    /// </summary>
    internal static raltaTra.Residuals.PointQualification ToNetPointQualification(zalleLixSolver.Residuals.PointQualification pq)
    {
        switch (pq)
        {
            case zalleLixSolver.Residuals.PointQualification.Good:
                return raltaTra.Residuals.PointQualification.Good;
            case zalleLixSolver.Residuals.PointQualification.Rejected:
                return raltaTra.Residuals.PointQualification.Rejected;
            case zalleLixSolver.Residuals.PointQualification.No3D:
                return raltaTra.Residuals.PointQualification.No3D;
            case zalleLixSolver.Residuals.PointQualification.Total:
                return raltaTra.Residuals.PointQualification.Total;
        }
        // A native value with no managed counterpart throws instead of being cast across by
        // number.
        throw new ApplicationException(string.Format("ToNet(zalleLixSolver::Residuals::PointQualification pq): invalid pq {0}.", (int)pq));
    }

    internal static raltaTra.Residuals.Observation ToNetObservation(zalleLixSolver.Residuals.Observation* res)
    {
        return euj(res);
    }

    internal static raltaTra.Residuals.Observation3D ToNetObservation3D(zalleLixSolver.Residuals.Observation3D* res)
    {
        return euk(res);
    }
}
