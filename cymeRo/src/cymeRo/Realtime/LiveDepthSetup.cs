/*
 * Turns one sensor's raw infrared frame into a float4 depth texture with the depthFromRaw.fx
 * compute shader. Pose vectors and pre-filter buffers are kept in arrays indexed by sensor. The
 * pixel-to-camera-space table lives in a single GPU texture that is re-uploaded when Process
 * switches to a different sensor. Callers set poses through the four-argument
 * UpdateCacheAndEffectForKinectChange and then call Process per frame. The returned texture is the
 * same object on every call and is overwritten by the next dispatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using zalleLixDepthSensorCalibration;
using zalmeRa;
using zalleLixMath;
using cymeRo.Base.VideoSource;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.Toolkit.Graphics;
using Buffer = SharpDX.Toolkit.Graphics.Buffer;
using PixelFormat = SharpDX.Toolkit.Graphics.PixelFormat;
using Texture2D = SharpDX.Toolkit.Graphics.Texture2D;

namespace cymeRo.Realtime
{
	internal sealed class LiveDepthSetup : DisposableComponent
	{
		private static readonly PixelFormat _depthFormat = PixelFormat.R32G32B32A32.Float;
		private readonly Effect _effect;
		private readonly int _pixelCount;
		/// <summary>
		/// One immutable buffer per pre-filter entry, picked by sensor index in Process, so the
		/// list needs an entry for every index passed there.
		/// </summary>
		private readonly Buffer[] _multiShotFilterParts;
		private readonly Int3 _parallelisation;
		private readonly Texture2D _resultTexture;
		private EffectParameter _cameraSpaceFactorsParam;
		private EffectParameter _kinectPosParam;
		private EffectParameter _kinectRightVectorParam;
		private EffectParameter _kinectUpVectorParam;
		private EffectParameter _kinectZVectorParam;
		private Vector3[] _posOfKinectCache;
		private Vector3[] _rightVectorOfKinectCache;
		private Vector3[] _upVectorOfKinectCache;
		private Texture2DBase _xyFieldOfViewFactorsTable;
		private IDepthToCameraSpaceTable[] _xyFieldOfViewFactorsTableCache;
		/// <summary>
		/// Index of the sensor whose table is currently uploaded; -1 means none is loaded yet,
		/// which forces the first upload.
		/// </summary>
		private int _xyFieldOfViewFactorsTableIndex = -1;
		private IReadOnlyList<IDepthSensor> _allKinects;
		private VideoResolution _res;
		private GraphicsDevice _device;
		private double _vertFov;

		public LiveDepthSetup(SharpDXContext ctx, IReadOnlyList<IDepthSensor> kinects, VideoResolution resolution, double kinectFov, SpecDepthSensorModel sensorType, int rawInfraredDepthPreFilter, Size2 filterSubdivision, IReadOnlyList<byte[]> rawInfraredPreFilter)
		{
			_allKinects = kinects;
			_res = resolution;
			_device = ctx.Device;
			_vertFov = kinectFov;

			_effect = SharpDXFactory.CreateEffect(this.disposeCollector, ctx, "depthFromRaw.fx");
			_effect.Parameters["W"].SetValue(resolution.Width);
			_effect.Parameters["H"].SetValue(resolution.Height);
			_pixelCount = resolution.TotalPixels;
			// Integer division truncates: 512x424 with an 8x8 subdivision gives 64x53 thread
			// groups.
			var threadGroups = new Int3(resolution.Width / filterSubdivision.Width, resolution.Height / filterSubdivision.Height, 1);
			_parallelisation = _effect.GetDispatchSize(threadGroups);

			_multiShotFilterParts = new Buffer[rawInfraredPreFilter.Count];
			for (var i = 0; i < _multiShotFilterParts.Length; i++)
			{
				_multiShotFilterParts[i] = SharpDXFactory.CreateImmutableBuffer(this.disposeCollector, _effect.GraphicsDevice, rawInfraredPreFilter[i], 4);
			}

			_resultTexture = SharpDXFactory.AllocTexture2D(this.disposeCollector, _device, resolution.Width, resolution.Height, _depthFormat, TextureFlags.ShaderResource | TextureFlags.UnorderedAccess, usage: ResourceUsage.Default);
			_effect.Parameters["zs"].SetResource(_resultTexture);
			if (sensorType == SpecDepthSensorModel.Kinect4Azure || sensorType == SpecDepthSensorModel.Kinect4AzureWfov)
			{
				_effect.Parameters["isKinect4Azure"].SetValue(true);
			}
			else if(sensorType == SpecDepthSensorModel.PsEye)
			{
				_effect.Parameters["isPsEye"].SetValue(true);
			}

			_kinectPosParam = _effect.Parameters["p0"];
			_kinectRightVectorParam = _effect.Parameters["x"];
			_kinectUpVectorParam = _effect.Parameters["y"];
			_kinectZVectorParam = _effect.Parameters["z"];
			_cameraSpaceFactorsParam = _effect.Parameters["cameraSpaceXY"];
			
			// Poses must exist before any Process call. Each sensor starts at the origin with
			// right = -Z and up = +Y, which makes the derived z axis (-Z) × Y = +X.
			SetupCacheIfNeeded(kinects.Count);
			_xyFieldOfViewFactorsTableCache = new IDepthToCameraSpaceTable[kinects.Count];
			// Starts with a depth limiter of 1.7; the static overload shows how it becomes the
			// shader factor.
			SetFieldOfViewFactors(1.7f);
		}

		public Texture2D Process(Buffer rawIfd, int kinectIndex)
		{
			// Reloads the field-of-view table only when the sensor or its table differs from the
			// cached one.
			UpdateCacheAndEffectForKinectChange(kinectIndex);
			_effect.Parameters["IFD"].SetResource(_multiShotFilterParts[kinectIndex]);
			_effect.Parameters["RawIfd"].SetResource(rawIfd);
			_kinectPosParam.SetValue(_posOfKinectCache[kinectIndex]);
			Vector3 x = _rightVectorOfKinectCache[kinectIndex];
			Vector3 y = _upVectorOfKinectCache[kinectIndex];
			// z is not cached; it is rebuilt from right × up on every call, so it follows any pose
			// update.
			Vector3 z = Vector3.Cross(x, y);
			_kinectRightVectorParam.SetValue(x);
			_kinectUpVectorParam.SetValue(y);
			_kinectZVectorParam.SetValue(z);
			_effect.ApplyAndDispatch(_parallelisation);
			return _resultTexture;
		}

		public void UpdateCacheAndEffectForKinectChange(int index)
		{
			IDepthToCameraSpaceTable expected;
			var kinect = _allKinects[index];
			expected = kinect.DepthToCameraSpaceTable;
			// A sensor table whose size differs from the output is skipped entirely, leaving
			// whatever table was bound before in use.
			if (expected != null && (expected.Width != _res.Width || expected.Height != _res.Height))
			{
				return; // Do not use since resolution differs.
			}

			// The single GPU table is shared by all sensors, so switching sensors or a changed
			// cached reference forces a re-upload.
			if (!ReferenceEquals(expected, _xyFieldOfViewFactorsTableCache[index]) || _xyFieldOfViewFactorsTable == null || _xyFieldOfViewFactorsTableIndex != index)
			{
				if (_xyFieldOfViewFactorsTable == null)
				{
					_xyFieldOfViewFactorsTable = SharpDXFactory.AllocTexture2D(this.disposeCollector, _device, _res.Width, _res.Height, _depthFormat, TextureFlags.ShaderResource, usage: ResourceUsage.Dynamic);
				}

				// New arrays are zeroed, so the two padding floats per texel stay 0.
				var asArray = new float[_res.Width * _res.Height * 4];
				_xyFieldOfViewFactorsTableCache[index] = expected;
				_xyFieldOfViewFactorsTableIndex = index;
				if (expected == null)
				{
					// Sensors without a table get one built from their field of view, with 60 and
					// 45 degrees used when the sensor reports none. The cache keeps null for them,
					// so later calls with the same index skip this rebuild.
					expected = new DepthToCameraSpaceTable(_res.Width, _res.Height, kinect.GetHorizontalFieldOfViewInDegrees(kinect.DefaultMode.PrimaryChannelDescriptor) ?? 60d, kinect.GetVerticalFieldOfViewInDegrees(kinect.DefaultMode.PrimaryChannelDescriptor) ?? 45d);
				}

				var table = expected.AsArray;
				var offs = 0;
				// Each entry fills one RGBA texel: entry 0 writes floats 0 and 1, entry 1 writes
				// floats 4 and 5, and the Z and W slots are skipped.
				for (var i = 0; i < table.Length; i++)
				{
					var v = table[i];

					asArray[offs++] = (float)v.X;
					asArray[offs++] = (float)v.Y;
					offs += 2;
				}

				_xyFieldOfViewFactorsTable.SetData(asArray);
				_cameraSpaceFactorsParam.SetResource(_xyFieldOfViewFactorsTable);
			}
		}

		public void UpdateCacheAndEffectForKinectChange(int index, Vector3d kinectPosInWorldSpace, Vector3d kinectRightAxisUnit, Vector3d kinectUpAxisUnit)
		{
			// Only the caches change here; the shader sees the new pose on the next Process for
			// this index. Vectors are narrowed from double to float.
			_posOfKinectCache[index] = ConvertTypes(kinectPosInWorldSpace);
			_rightVectorOfKinectCache[index] = ConvertTypes(kinectRightAxisUnit);
			_upVectorOfKinectCache[index] = ConvertTypes(kinectUpAxisUnit);
		}

		private static void SetFieldOfViewFactors(double fov, float depthLimiter, out float depthLimiterFactor, out float depthLimit)
		{
			depthLimit = 6f;
			const double aspectCorrection = 0.8;// Hardcoded cos aspect ratio is not always equals to resolution.
			// Math.Tan works in radians, so fov is read as radians. For fov = π/2, tan(π/4) = 1,
			// and a limiter of 1.7 gives 0.8 × 1.7 / 2 = 0.68. depthLimit is fixed at 6.
			depthLimiterFactor = (float)((aspectCorrection * depthLimiter) / (2 * Math.Tan(fov / 2.0)));
		}


		public void SetFieldOfViewFactors(float depthLimiter)
		{
			float depthLimit, depthLimiterFactor;
			SetFieldOfViewFactors(_vertFov, depthLimiter, out depthLimiterFactor, out depthLimit);
			_effect.Parameters["depthLimit"].SetValue(depthLimit);
			_effect.Parameters["depthLimitCorrected"].SetValue(depthLimiterFactor);
		}

		private Vector3 ConvertTypes(Vector3d v)
		{
			return new Vector3((float)v.X, (float)v.Y, (float)v.Z);
		}

		private void SetupCacheIfNeeded(int kinects)
		{
			_posOfKinectCache = new Vector3[kinects];
			_rightVectorOfKinectCache = new Vector3[kinects];
			_upVectorOfKinectCache = new Vector3[kinects];
			for (int i = 0; i < kinects; i++)
			{
				UpdateCacheAndEffectForKinectChange(i, Vector3d.Zero, -Vector3d.UnitZ, Vector3d.UnitY);
			}
		}
	}
}
