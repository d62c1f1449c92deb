/*
 * Finds a floor plane in a depth frame after turning the frame to the configured video rotation.
 * The camera-space table is rotated once in the constructor so that it lines up with every rotated
 * frame. FloorDetector then fits the plane to the rotated frame.
 */
using System;
using zalleLixMath;
using zalleLixDepthSensorCalibration;

sealed class FloorPlaneDetector
{
	private readonly Rotator rotator;
	private readonly IDepthToCameraSpaceTable rotaterCameraSpaceTable;

	public FloorPlaneDetector(IDepthToCameraSpaceTable cameraSpaceTable, VideoRotation rotation)
	{
		rotator = new Rotator(rotation, cameraSpaceTable.Width, cameraSpaceTable.Height);
		rotaterCameraSpaceTable = rotator.Rotate(cameraSpaceTable);
	}

	public FloorPointResult ProcessDepthFrame(PixelBufferPair matData, out Plane chessboardPlane)
	{
		// An empty or missing frame yields an empty plane and reports too few floor points.
		if (matData.primary == null || matData.primary.Length == 0)
		{
			chessboardPlane = new Plane();
			return FloorPointResult.NotEnoughFloorPoints;
		}

		// The buffer is sized to the unrotated source dimensions, and Rotate returns the turned
		// array.
		var rotatedDepth = new ushort[rotator.SrcWidth * rotator.SrcHeight];
		Buffer.BlockCopy(matData.primary, 0, rotatedDepth, 0, matData.primary.Length);

		rotatedDepth = rotator.Rotate(rotatedDepth);

		int numberOfPixelFloorCandidates;
		chessboardPlane = FloorDetector.DetectFloor(rotatedDepth, rotaterCameraSpaceTable, out numberOfPixelFloorCandidates);
		// A plane is accepted only when more than 5% of pixels are candidates. For example,
		// 512x424 gives 217088 pixels, so the limit is 10854.
		var criticalPixelCount = rotatedDepth.Length / 20;
		if (chessboardPlane == new Plane() || numberOfPixelFloorCandidates <= criticalPixelCount)
			return FloorPointResult.NotEnoughFloorPoints;

		return FloorPointResult.Ok;
	}
}
