using System;
using zalleLixDepthSensorCalibration;

sealed class CalibrationState
{
    private int _colorImageWidth;
    private int _colorImageHeight;
    private VideoRotation _colorImageRotation;
    private double? _horizontalFieldOfView;
    private double? _verticalFieldOfView;
    private IDepthToColorApproximation _depthToColorCompensationApproximation;

    public int GetWidth()
    {
        return _colorImageWidth;
    }

    public void SetWidth(int value)
    {
        _colorImageWidth = value;
    }

    public int GetHeight()
    {
        return _colorImageHeight;
    }

    public void SetHeight(int value)
    {
        _colorImageHeight = value;
    }

    public VideoRotation GetRotation()
    {
        return _colorImageRotation;
    }

    public void SetRotation(VideoRotation value)
    {
        _colorImageRotation = value;
    }

    public double? GetHorizontalFieldOfView()
    {
        return _horizontalFieldOfView;
    }

    public void SetHorizontalFieldOfView(double? value)
    {
        _horizontalFieldOfView = value;
    }

    public double? GetVerticalFieldOfView()
    {
        return _verticalFieldOfView;
    }

    public void SetVerticalFieldOfView(double? value)
    {
        _verticalFieldOfView = value;
    }

    public IDepthToColorApproximation GetApproximation()
    {
        return _depthToColorCompensationApproximation;
    }

    public void SetApproximation(IDepthToColorApproximation value)
    {
        _depthToColorCompensationApproximation = value;
    }

    /// <summary>
    /// Returns a new state without rotation; this object is never modified. Throws
    /// InvalidOperationException when both this state and its approximation carry a rotation.
    /// </summary>
    public CalibrationState Rotated()
    {
        var clone = new CalibrationState();
        clone.SetRotation(VideoRotation.None);

        // Width and height, and the field of view below, are swapped together so that a 90 or
        // 270 degree rotation yields an unrotated state; the clone's rotation is therefore None.
        var size = GetRotation().SwapHorizontalAndVerticalIfNeeded(GetWidth(), GetHeight());
        clone.SetWidth(size.Item1);
        clone.SetHeight(size.Item2);
        var fieldOfView = GetRotation().SwapHorizontalAndVerticalIfNeeded(GetHorizontalFieldOfView(), GetVerticalFieldOfView());
        clone.SetHorizontalFieldOfView(fieldOfView.Item1);
        clone.SetVerticalFieldOfView(fieldOfView.Item2);

        if (GetApproximation() != null)
        {
            // A rotation is already folded into the approximation's coordinates rotator, so a
            // second one from the image cannot be applied on top of it.
            if (GetApproximation().CoordinatesRotator != null
                && GetApproximation().CoordinatesRotator.Rotation != VideoRotation.None
                && GetRotation() != VideoRotation.None
                )
            {
                // Cannot combine two rotations
                throw new InvalidOperationException();
            }

            // The approximation is copied rather than shared, so setting the rotator does not
            // change the original state.
            clone.SetApproximation(new DepthToColorApproximation(GetApproximation())
            {
                CoordinatesRotator = CoordinatesRotators.Get(GetRotation()),
            });
        }

        return clone;
    }
}
