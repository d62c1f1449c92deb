/*
 * Extension methods that run single-pass compute effects. The thread group size is read from the
 * effect's GroupSize parameter, the number of groups is the problem size divided by it and rounded
 * up in each dimension, and the dispatch is made between applying and unapplying the effect's only
 * pass. Omitted dimensions default to 1.
 */
namespace cymeRo.Rendering.SharpDX
{
    using System;
    using System.Linq;
    using global::SharpDX;
    using global::SharpDX.Toolkit.Graphics;

    internal static class EffectExtensions
    {
        public static void DispatchAuto(this Effect shader, int problemSizeX)
        {
            shader.DispatchAuto(new Int3(problemSizeX, 1, 1));
        }

        public static void DispatchAuto(this Effect shader, int problemSizeX, int problemSizeY)
        {
            shader.DispatchAuto(new Int3(problemSizeX, problemSizeY, 1));
        }

        public static void DispatchAuto(this Effect shader, Int3 problemSize)
        {
            var groupSize = GetThreadGroupSize(shader);
            shader.DispatchAuto(problemSize, groupSize);
        }

        public static void DispatchAuto(this Effect shader, Int3 problemSize, Int3 groupSize)
        {
            var dispatchPasses = GetDispatchSize(shader, problemSize, groupSize);
            Dispatch(shader, dispatchPasses);
        }

        public static void Dispatch(this Effect shader, int dispatchSizeX)
        {
            Dispatch(shader, new Int3(dispatchSizeX, 1, 1));
        }

        public static void Dispatch(this Effect shader, int dispatchSizeX, int dispatchSizeY)
        {
            Dispatch(shader, new Int3(dispatchSizeX, dispatchSizeY, 1));
        }

        public static void Dispatch(this Effect shader, Int3 dispatchSize)
        {
            // Single throws unless the current technique has exactly one pass.
            var pass = shader.CurrentTechnique.Passes.Single();

            pass.Apply();
            shader.GraphicsDevice.Dispatch(dispatchSize.X, dispatchSize.Y, dispatchSize.Z);
            // Unapplies the pass right after the dispatch, so its state is not left on the device.
            pass.UnApply(false);
        }

        public static Int3 GetDispatchSize(this Effect shader, Int3 problemSize)
        {
            var groupSize = GetThreadGroupSize(shader);
            return GetDispatchSize(shader, problemSize, groupSize);
        }

        /// <summary>
        /// Rounds up per axis: a problem size of (1920, 1080, 1) with groups of (16, 16, 1) gives
        /// (1935/16, 1095/16, 1/1) = (120, 68, 1), and 68 groups cover 1088 rows, which is at least
        /// 1080.
        /// </summary>
        public static Int3 GetDispatchSize(this Effect shader, Int3 problemSize, Int3 groupSize)
        {
            var numDispatches = problemSize + groupSize - Int3.One;
            numDispatches.X /= groupSize.X;
            numDispatches.Y /= groupSize.Y;
            numDispatches.Z /= groupSize.Z;
            return numDispatches;
        }

        public static Int3 GetThreadGroupSize(this Effect shader)
        {
            var groupSize = shader.Parameters["GroupSize"].GetValue<Int3>();

            // A zero or negative size would make GetDispatchSize divide by zero or return
            // nonsense, so it is rejected here.
            if (groupSize.X <= 0 || groupSize.Y <= 0 || groupSize.Z <= 0)
            {
                throw new InvalidOperationException("Shader has invalid group size.");
            }

            return groupSize;
        }
    }
}
