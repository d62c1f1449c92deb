using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Drawing;
using System.Linq;
using System.Reflection;

namespace cymeRo.CameraCalibration
{
	/// <summary>
	/// Basic structure to store camera parameters such as focal length, offsets etc.
	/// </summary>
	[JsonObject(MemberSerialization.OptIn)]
	internal sealed class CameraParameters
    {
        public static readonly cytaRia.FileType FileType = new cytaRia.FileType("Camera calibration file", "ipicameracalibration");
		/// <summary>
		/// Scale is not part of CameraIntrinsics2, so it is set after FillFrom, which leaves Scale
		/// untouched.
		/// </summary>
		public CameraParameters(CameraIntrinsics2 calibrationResult, double scale)
		{
			FillFrom(calibrationResult);
			Scale = scale;
		}

		/// <summary>
		/// For FromJsonString: the reader sets the properties.
		/// </summary>
		[JsonConstructor]
		private CameraParameters()
		{
		}

		#region Camera Parameters
		/// <summary>
		/// Gets the camera image width.
		/// </summary>
		[JsonProperty]
		public int ImageWidth { get; set; }

		/// <summary>
		/// Gets the camera image height.
		/// </summary>
		[JsonProperty]
		public int ImageHeight { get; set; }

		/// <summary>
		/// Gets the focal length in pixels.
		/// </summary>
		[JsonProperty]
		public double FocalLengthPixels { get; set; }

		/// <summary>
		/// Gets the optical center position X.
		/// </summary>
		/// <value>
		/// The principal point X.
		/// </value>
		[JsonProperty]
		public double PrincipalPointX { get; set; }

		/// <summary>
		/// Gets the optical center position Y.
		/// </summary>
		/// <value>
		/// The principal point Y.
		/// </value>
		[JsonProperty]
		public double PrincipalPointY { get; set; }

		/// <summary>
		/// Gets the distortion coefficient k1.
		/// </summary>
		[JsonProperty]
		public double DistortionK1 { get; set; }

		/// <summary>
		/// Gets the distortion coefficient k2.
		/// </summary>
		[JsonProperty]
		public double DistortionK2 { get; set; }

		/// <summary>
		/// Gets the distortion coefficient k3.
		/// </summary>
		[JsonProperty]
		public double DistortionK3 { get; set; }

		/// <summary>
		/// Gets the distortion coefficient k4.
		/// </summary>
		[JsonProperty]
		public double DistortionK4 { get; set; }

		[JsonProperty]
		public double PixelAspectRatio { get; set; }

		[JsonProperty]
		public double PixelShear { get; set; }

		/// <summary>
		/// Kept outside the intrinsics and copied onto each undistorter built from these
		/// parameters.
		/// </summary>
		[JsonProperty]
		public double Scale { get; set; }
		#endregion

		#region Json serialization
		/// <summary>
		/// Because of MemberSerialization.OptIn, only [JsonProperty] members are written, so the
		/// static FileType is left out.
		/// </summary>
		public string ToJsonString()
		{
			return JsonConvert.SerializeObject(this, Formatting.Indented);
		}

		/// <summary>
		/// Parses json string and creates the <see cref="CameraParameters"/> from it
		/// </summary>
		/// <param name="json"></param>
		/// <returns></returns>
		public static CameraParameters FromJsonString(string json)
		{
			return JsonConvert.DeserializeObject<CameraParameters>(json);
		}
		#endregion

		public CameraIntrinsics2 ToCalibrationResult()
		{
			return new CameraIntrinsics2(ImageWidth, ImageHeight, FocalLengthPixels,
			                                 PrincipalPointX, PrincipalPointY,
			                                 DistortionK1, DistortionK2, DistortionK3, DistortionK4,
			                                 PixelAspectRatio, PixelShear);
		}

		/// <summary>
		/// Scale travels outside CameraIntrinsics2, so it must be set on the undistorter
		/// separately.
		/// </summary>
		public CameraUndistorter ToUndistort()
		{
			var ud = new CameraUndistorter(ToCalibrationResult());
			ud.Scale = Scale;
			return ud;
		}

		/// <summary>
		/// Each call creates a new SharpDXContext whose effects come from this assembly's
		/// "CameraCalibration" resources. The filter is sized to ImageWidth by ImageHeight.
		/// </summary>
		public LensCorrectionFilter ToUndistortSharpDX(SharpDX.Toolkit.Graphics.GraphicsDevice graphicsDevice)
		{
			var effectDataProvider = zalmeRa.EffectDataProviderFactory.DefaultForAssembly(Assembly.GetExecutingAssembly(), false, "CameraCalibration");
			var sdxUndist = new zalmeRa.SharpDXContext(graphicsDevice, effectDataProvider);
			var ud = new LensCorrectionFilter(sdxUndist, ImageWidth, ImageHeight);
			ud.CalibrationResult = ToCalibrationResult();
			ud.Scale = Scale;
			return ud;
		}

		/// <summary>
		/// Copies every intrinsic field except Scale, which CameraIntrinsics2 does not carry.
		/// Returns this so calls can be chained.
		/// </summary>
		public CameraParameters FillFrom(CameraIntrinsics2 calibrationResult)
		{
			this.ImageWidth = calibrationResult.Width();
			this.ImageHeight = calibrationResult.Height();
			this.FocalLengthPixels = calibrationResult.FocalLengthPixels;
			this.PrincipalPointX = calibrationResult.PrincipalPointX;
			this.PrincipalPointY = calibrationResult.PrincipalPointY;
			this.DistortionK1 = calibrationResult.DistortionK1;
			this.DistortionK2 = calibrationResult.DistortionK2;
			this.DistortionK3 = calibrationResult.DistortionK3;
			this.DistortionK4 = calibrationResult.DistortionK4;
			this.PixelAspectRatio = calibrationResult.PixelAspectRatio;
			this.PixelShear = calibrationResult.PixelShear;
			return this;
		}

		/// <summary>
		/// The intrinsics overload runs first because it does not touch Scale. Scale is then taken
		/// from the undistorter itself.
		/// </summary>
		public CameraParameters FillFrom(CameraUndistorter undistort)
		{
			this.FillFrom(undistort.CalibrationResult);
			this.Scale = undistort.Scale;
			return this;
		}
	}
}
