using System;

namespace raltaTra
{
    public interface ISolverInterface : IDisposable
    {
        [Flags]
        enum FixVariablesMask
        {
            Rotation = 1
        };

        void SetData(SourceData data, Approximation approximation);
        void FixVariables(FixVariablesMask mask);
        void Prepare(out ObservationRejectSummary summary);

        /// <summary>
        /// With rejectObservations, rejects the outlying observations after each solve and solves again until none
        /// is left.
        /// </summary>
        SolverSummary Solve(IIterationCallback callback, bool rejectObservations);
        Approximation GetResult();
        Residuals GetResiduals();
    }

    public interface IIterationCallback
    {
        enum CallbackReturnType
        {
            Continue
        };

        struct IterationSummary
        {
            /// <summary>
            /// Length of the parameter step that led here.
            /// </summary>
            public double StepNorm;
        }

        void HandleRestart(SolverSummary summary, int restartIndex, ref ObservationRejectSummary rejectSummary, int rejectedCount, int totalCount);

        /// <summary>
        /// Called at every point the solver accepts; iteration counts within this solve, totalIterations over all
        /// its restarts.
        /// </summary>
        CallbackReturnType Step(ref IterationSummary summary, double cost, int iteration, int totalIterations);
    }

    /// <summary>
    /// Observations left out: No3D for want of a ground point, Rejected as outliers.
    /// </summary>
    public struct ObservationRejectSummary
    {
        public int No3D;
        public int Rejected;
    }

    /// <summary>
    /// Costs are half the weighted sum of squared residuals.
    /// </summary>
    public sealed class SolverSummary
    {
        public double InitialCost { get; set; }
        public double FinalCost { get; set; }
        public int Iterations { get; set; }
    }

    public static class SolverNet
    {
        public static ISolverInterface CreateSolver()
        {
            return new BundleSolver();
        }
    }
}
