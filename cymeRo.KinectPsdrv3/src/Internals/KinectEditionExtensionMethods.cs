/*
 * Boolean tests of an Edition value, each an equality check against Edition.ForXbox or
 * Edition.ForWindows.
 */
namespace cymeRo.KinectPsdrv3.Internals
{
    #region KinectEditionExtensionMethods static class

    internal static class KinectEditionExtensionMethods
    {
        #region Public methods

        public static bool IsForXbox(this Edition value)
        {
            return value == Edition.ForXbox;
        }

        public static bool IsForWidows(this Edition value)
        {
            return value == Edition.ForWindows;
        }

        #endregion
    }

    #endregion
}
