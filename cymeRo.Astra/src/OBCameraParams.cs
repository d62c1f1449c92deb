/*
 * Holds the calibration of the depth and color cameras: intrinsics, a rotation and translation
 * between them, lens-distortion terms and a mirror flag. OpenNIHelpers fills it straight from
 * native memory, and CoordinateMapper uses it for its projections. Two built-in parameter sets are
 * also provided.
 */
using System.Runtime.InteropServices;

namespace cymeRo.Astra
{
    /// <summary>
    /// Sequential layout makes the field order and count define the native memory layout: 25 floats
    /// and one int, 104 bytes. TryGetCameraParams rejects any block of another size, so adding,
    /// removing or reordering fields breaks reading from the device.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct OBCameraParams
    {
        public float DepthCameraFocusX;
        public float DepthCameraFocusY;
        public float DepthCameraCenterX;
        public float DepthCameraCenterY;
        public float ColorCameraFocusX;
        public float ColorCameraFocusY;
        public float ColorCameraCenterX;
        public float ColorCameraCenterY;
        public float RotationXX;
        public float RotationXY;
        public float RotationXZ;
        public float RotationYX;
        public float RotationYY;
        public float RotationYZ;
        public float RotationZX;
        public float RotationZY;
        public float RotationZZ;
        public float TranslationX;
        public float TranslationY;
        public float TranslationZ;
        public float K1;
        public float K2;
        public float P1;
        public float P2;
        public float K3;
        /// <summary>
        /// Nonzero means the images are mirrored horizontally; CoordinateMapper tests only for
        /// nonzero.
        /// </summary>
        public int IsMirror;

        /// <summary>
        /// Requires both cameras' focal lengths to be non-NaN and positive, and the translation to
        /// be non-NaN. Centers, rotation, distortion terms and the mirror flag are not checked.
        /// </summary>
        public bool IsValid
        {
            get
            {
                return
                    !float.IsNaN(DepthCameraFocusX) && (DepthCameraFocusX > float.Epsilon) &&
                    !float.IsNaN(DepthCameraFocusY) && (DepthCameraFocusY > float.Epsilon) &&
                    !float.IsNaN(DepthCameraFocusX) &&
                    !float.IsNaN(DepthCameraFocusY) &&
                    !float.IsNaN(ColorCameraFocusX) && (ColorCameraFocusX > float.Epsilon) &&
                    !float.IsNaN(ColorCameraFocusY) && (ColorCameraFocusY > float.Epsilon) &&
                    !float.IsNaN(ColorCameraFocusX) &&
                    !float.IsNaN(ColorCameraFocusY) &&
                    !float.IsNaN(TranslationX) &&
                    !float.IsNaN(TranslationY) &&
                    !float.IsNaN(TranslationZ);
            }
        }

        /// <summary>
        /// Fields not set stay zero, so the off-diagonal rotation terms, TranslationY,
        /// TranslationZ, the distortion terms and IsMirror are all zero. This set and DefaultAstra
        /// differ only in focal lengths.
        /// </summary>
        public static readonly OBCameraParams DefaultAstraPro = new OBCameraParams()
        {
            DepthCameraFocusX = 570.0f,
            DepthCameraFocusY = 570.0f,
            DepthCameraCenterX = 320.0f,
            DepthCameraCenterY = 240.0f,
            ColorCameraFocusX = 588.0f,
            ColorCameraFocusY = 588.0f,
            ColorCameraCenterX = 320.0f,
            ColorCameraCenterY = 240.0f,
            RotationXX = 1.0f,
            RotationYY = 1.0f,
            RotationZZ = 1.0f,
            TranslationX = -25.0f
        };

        public static readonly OBCameraParams DefaultAstra = new OBCameraParams()
        {
            DepthCameraFocusX = 575.0f,
            DepthCameraFocusY = 575.0f,
            DepthCameraCenterX = 320.0f,
            DepthCameraCenterY = 240.0f,
            ColorCameraFocusX = 510.0f,
            ColorCameraFocusY = 510.0f,
            ColorCameraCenterX = 320.0f,
            ColorCameraCenterY = 240.0f,
            RotationXX = 1.0f,
            RotationYY = 1.0f,
            RotationZZ = 1.0f,
            TranslationX = -25.0f
        };
    }
}
