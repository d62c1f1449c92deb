/*
 * Runs an action and swallows any exception it throws, so a chain of cleanup steps keeps going
 * when one fails.
 */
using System;

namespace cymeRo.KinectPsdrv3.Internals
{
    #region Helpers static class

    internal static class Helpers
    {
        #region CallNoThrow extension method

        public static void CallNoThrow(this Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }

    #endregion
}
