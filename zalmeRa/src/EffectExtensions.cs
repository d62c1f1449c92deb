/*
 * Runs compute effects by converting a problem size in threads into thread-group counts, using the
 * effect's "GroupSize" parameter. The effect's single pass is then applied, the dispatch runs, and
 * the pass is unapplied.
 */
using System.Linq;

using SharpDX;
using SharpDX.Toolkit.Graphics;

namespace zalmeRa
{
    public static class EffectExtensions
    {
        public static void ApplyAndDispatchAuto(this Effect shader, int problemSizeX)
        {
            // Missing dimensions are padded with 1, so a one-dimensional problem becomes (x, 1,
            // 1).
            ApplyAndDispatchAuto(shader, new Int3(problemSizeX, 1, 1));
        }

        public static void ApplyAndDispatchAuto(this Effect shader, int problemSizeX, int problemSizeY)
        {
            ApplyAndDispatchAuto(shader, new Int3(problemSizeX, problemSizeY, 1));

        }

        public static void ApplyAndDispatchAuto(this Effect shader, Int3 problemSize)
        {
            var groupSize = shader.GetThreadGroupSize();
            ApplyAndDispatchAuto(shader, problemSize, groupSize);
        }

        public static void ApplyAndDispatchAuto(this Effect shader, Int3 problemSize, Int3 groupSize)
        {
            var dispatchSize = shader.GetDispatchSize(problemSize, groupSize);
            ApplyAndDispatch(shader, dispatchSize);
        }


        public static void ApplyAndDispatch(this Effect shader, int dispatchSizeX)
        {
            ApplyAndDispatch(shader, new Int3(dispatchSizeX, 1, 1));
        }

        public static void ApplyAndDispatch(this Effect shader, int dispatchSizeX, int dispatchSizeY)
        {
            ApplyAndDispatch(shader, new Int3(dispatchSizeX, dispatchSizeY, 1));

        }

        public static void ApplyAndDispatch(this Effect shader, Int3 dispatchSize)
        {
            // Single throws unless the current technique has exactly one pass.
            var pass = shader.CurrentTechnique.Passes.Single();
            pass.Apply();
            shader.GraphicsDevice.Dispatch(dispatchSize.X, dispatchSize.Y, dispatchSize.Z);
            pass.UnApply(false);
        }

        public static Int3 GetDispatchSize(this Effect shader, Int3 problemSize)
        {
            var groupSize = shader.GetThreadGroupSize();
            return GetDispatchSize(shader, problemSize, groupSize);
        }

        public static Int3 GetDispatchSize(this Effect shader, Int3 problemSize, Int3 groupSize)
        {
            // Ceiling division in each axis: with 100 threads and a group of 64, (100 + 63) / 64
            // gives 2 groups; with exactly 128 threads, 191 / 64 also gives 2.
            var result = problemSize + groupSize - Int3.One;
            result.X /= groupSize.X;
            result.Y /= groupSize.Y;
            result.Z /= groupSize.Z;
            return result;
        }

        public static Int3 GetThreadGroupSize(this Effect shader)
        {
            var result = shader.Parameters["GroupSize"].GetValue<Int3>();
            // Rejecting any non-positive component also keeps GetDispatchSize from dividing by
            // zero when it gets its group size from here.
            if (result.X <= 0 || result.Y <= 0 || result.Z <= 0)
            {
                throw new System.InvalidOperationException("Shader has invalid group size.");
            }
            return result;
        }
    }
}
