namespace cymeRo.Base.GyroSource.Helpers
{
    /// <summary>
    /// A three-axis measurement, as <see cref="IImuFilter"/> takes accelerometer and gyroscope data.
    /// </summary>
    public struct Xyz<T>
    {
        public T X, Y, Z;
    }

    /// <summary>
    /// A rotation quaternion, as <see cref="IImuFilter"/> holds the orientation.
    /// </summary>
    public struct Wxyz<T>
    {
        public T W, X, Y, Z;
    }
}
