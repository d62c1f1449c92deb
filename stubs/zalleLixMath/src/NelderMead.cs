// Stand-in: replaces NelderMead of the maker's zalleLixMath library, which no part holds. Written from its callers.
using System;
using System.Linq;

namespace zalleLixMath
{
    /// <summary>
    /// Nelder-Mead downhill simplex minimisation.
    /// </summary>
    public static class NelderMead
    {
        /// <param name="function">Function to minimise.</param>
        /// <param name="initialSimplex">n + 1 starting vertices of n parameters each; not changed.</param>
        /// <param name="isConverged">Called with the simplex, best vertex first, before every step; true stops.</param>
        /// <param name="maxIterations">Stops after this many steps as well; null for no limit.</param>
        /// <returns>The best vertex found.</returns>
        public static double[] Minimize(Func<double[], double> function, double[][] initialSimplex, Func<double[][], bool> isConverged, int? maxIterations)
        {
            var simplex = initialSimplex.Select(v => (double[])v.Clone()).ToArray();
            var values = simplex.Select(function).ToArray();
            var n = simplex.Length - 1;

            for (var iteration = 0; maxIterations == null || iteration < maxIterations.Value; iteration++)
            {
                // Best vertex first, worst last.
                Array.Sort(values, simplex);
                if (isConverged(simplex))
                    break;

                var centroid = new double[n];
                for (var i = 0; i < n; i++)
                    for (var j = 0; j < n; j++)
                        centroid[j] += simplex[i][j] / n;

                var reflected = Combine(centroid, simplex[n], -1.0);
                var reflectedValue = function(reflected);
                if (reflectedValue < values[0])
                {
                    var expanded = Combine(centroid, simplex[n], -2.0);
                    var expandedValue = function(expanded);
                    if (expandedValue < reflectedValue)
                        Replace(simplex, values, n, expanded, expandedValue);
                    else
                        Replace(simplex, values, n, reflected, reflectedValue);
                }
                else if (reflectedValue < values[n - 1])
                {
                    Replace(simplex, values, n, reflected, reflectedValue);
                }
                else
                {
                    var contracted = Combine(centroid, simplex[n], 0.5);
                    var contractedValue = function(contracted);
                    if (contractedValue < values[n])
                    {
                        Replace(simplex, values, n, contracted, contractedValue);
                    }
                    else
                    {
                        // Shrink every vertex halfway towards the best one.
                        for (var i = 1; i <= n; i++)
                        {
                            simplex[i] = Combine(simplex[0], simplex[i], 0.5);
                            values[i] = function(simplex[i]);
                        }
                    }
                }
            }

            Array.Sort(values, simplex);
            return simplex[0];
        }

        /// <summary>
        /// origin + k * (point - origin).
        /// </summary>
        private static double[] Combine(double[] origin, double[] point, double k)
        {
            var result = new double[origin.Length];
            for (var j = 0; j < result.Length; j++)
                result[j] = origin[j] + k * (point[j] - origin[j]);
            return result;
        }

        private static void Replace(double[][] simplex, double[] values, int index, double[] vertex, double value)
        {
            simplex[index] = vertex;
            values[index] = value;
        }
    }
}
