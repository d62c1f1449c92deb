/*
 * Holds a named grid of detected image points together with a rejection mask, transformed
 * positions and optional error statistics. The mask and transformed arrays have the same shape as
 * the points. The constructor takes the point array as given, derives the row and column counts
 * from its two dimensions and allocates the mask and transformed arrays to match. A point with a
 * NaN coordinate counts as missing. Such a point is skipped when locating the centre and makes the
 * Try accessors return false, which the counting methods rely on.
 */
using System;
using zalleLixMath;

#nullable enable
internal sealed class ImageGrid
{
    private readonly string name;
    private readonly int width;
    private readonly int height;
    private readonly Vector2d[,] points;
    private readonly bool[,] rejectedMask;
    private readonly Vector2d[,] transformedPoints;
    /// <summary>
    /// Stays null until SetErrorStatistics is called.
    /// </summary>
    private CameraIntrinsics? errorStatistics;
    private readonly int rowCount;
    private readonly int columnCount;
    private readonly int centerRow;
    private readonly int centerColumn;

    public ImageGrid(string name, int width, int height, Vector2d[,] depthValues)
    {
        if (name == null)
        {
            throw new ArgumentNullException("name");
        }
        if (depthValues == null)
        {
            throw new ArgumentNullException("depthValues");
        }
        this.name = name;
        this.width = width;
        this.height = height;
        // The array is stored by reference, so later changes made by the caller show through
        // GetPoints.
        points = depthValues;
        rowCount = GetPoints().GetLength(0);
        columnCount = GetPoints().GetLength(1);
        rejectedMask = new bool[GetRowCount(), GetColumnCount()];
        transformedPoints = new Vector2d[GetRowCount(), GetColumnCount()];
        (centerRow, centerColumn) = FindCenter();
    }

    /// <summary>
    /// Picks the column and the row independently: the column whose point X is nearest half the
    /// width, and the row whose point Y is nearest half the height. With width 640 the target X is
    /// 320, so points at X 300 and 330 give distances 20 and 10, and the column of the second point
    /// wins. Strict comparison keeps the first of equal distances, and either index stays -1 when
    /// no point has that coordinate.
    /// </summary>
    private (int row, int column) FindCenter()
    {
        double centerX = GetWidth() * 0.5;
        double centerY = GetHeight() * 0.5;
        int centerRow = -1;
        int centerColumn = -1;
        double bestDistanceX = double.MaxValue;
        double bestDistanceY = double.MaxValue;
        for (int i = 0; i < GetRowCount(); i++)
        {
            for (int j = 0; j < GetColumnCount(); j++)
            {
                Vector2d vector2d = GetPoints()[i, j];
                if (!double.IsNaN(vector2d.X))
                {
                    double distanceX = Math.Abs(vector2d.X - centerX);
                    if (distanceX < bestDistanceX)
                    {
                        bestDistanceX = distanceX;
                        centerColumn = j;
                    }
                }
                if (!double.IsNaN(vector2d.Y))
                {
                    double distanceY = Math.Abs(vector2d.Y - centerY);
                    if (distanceY < bestDistanceY)
                    {
                        bestDistanceY = distanceY;
                        centerRow = i;
                    }
                }
            }
        }
        // The first element of the tuple holds the row and the second holds the column, matching
        // the deconstruction in the constructor.
        return (row: centerRow, column: centerColumn);
    }

    public string GetName()
    {
        return name;
    }

    public int GetWidth()
    {
        return width;
    }

    public int GetHeight()
    {
        return height;
    }

    public Vector2d[,] GetPoints()
    {
        return points;
    }

    public bool[,] GetRejectedMask()
    {
        return rejectedMask;
    }

    public Vector2d[,] GetTransformedPoints()
    {
        return transformedPoints;
    }

    public CameraIntrinsics? GetErrorStatistics()
    {
        return errorStatistics;
    }

    public void SetErrorStatistics(CameraIntrinsics? value)
    {
        errorStatistics = value;
    }

    public int GetRowCount()
    {
        return rowCount;
    }

    public int GetColumnCount()
    {
        return columnCount;
    }

    public int GetCenterRow()
    {
        return centerRow;
    }

    public int GetCenterColumn()
    {
        return centerColumn;
    }

    /// <summary>
    /// Fails with NaN outputs for out-of-range indices or a cell with a NaN coordinate, so callers
    /// can loop over every cell without their own bounds checks.
    /// </summary>
    public bool TryGetPoint(int row, int column, out double x, out double y, out bool isRejected)
    {
        x = double.NaN;
        y = double.NaN;
        isRejected = false;
        if (row < 0 || row >= GetRowCount())
        {
            return false;
        }
        if (column < 0 || column >= GetColumnCount())
        {
            return false;
        }
        Vector2d vector2d = GetPoints()[row, column];
        if (double.IsNaN(vector2d.X) || double.IsNaN(vector2d.Y))
        {
            return false;
        }
        x = vector2d.X;
        y = vector2d.Y;
        // Reports the mask entry for the cell. The mask starts all false and is only filled in
        // through GetRejectedMask.
        isRejected = GetRejectedMask()[row, column];
        return true;
    }

    /// <summary>
    /// Both the original and the transformed point must have no NaN coordinates. The length is that
    /// of their difference: original (1, 1) and transformed (4, 5) differ by (3, 4), giving length
    /// 5.
    /// </summary>
    public bool TryGetTransformedPoint(int row, int column, out double x, out double y, out double length)
    {
        x = double.NaN;
        y = double.NaN;
        length = double.NaN;
        if (row < 0 || row >= GetRowCount())
        {
            return false;
        }
        if (column < 0 || column >= GetColumnCount())
        {
            return false;
        }
        Vector2d vector2d = GetPoints()[row, column];
        if (double.IsNaN(vector2d.X) || double.IsNaN(vector2d.Y))
        {
            return false;
        }
        Vector2d vector2d2 = GetTransformedPoints()[row, column];
        if (double.IsNaN(vector2d2.X) || double.IsNaN(vector2d2.Y))
        {
            return false;
        }
        x = vector2d2.X;
        y = vector2d2.Y;
        length = (vector2d2 - vector2d).Length;
        return true;
    }

    /// <summary>
    /// Counts cells with both coordinates present, whether they are rejected or not.
    /// </summary>
    public int CountValid()
    {
        int count = 0;
        for (int i = 0; i < GetRowCount(); i++)
        {
            for (int j = 0; j < GetColumnCount(); j++)
            {
                double x;
                double y;
                bool isRejected;
                if (TryGetPoint(i, j, out x, out y, out isRejected))
                {
                    count++;
                }
            }
        }
        return count;
    }

    /// <summary>
    /// Counts only present cells whose mask entry is set; a mask flag on a cell with a NaN
    /// coordinate is not counted.
    /// </summary>
    public int CountMasked()
    {
        int count = 0;
        for (int i = 0; i < GetRowCount(); i++)
        {
            for (int j = 0; j < GetColumnCount(); j++)
            {
                bool isRejected;
                double x;
                double y;
                if (TryGetPoint(i, j, out x, out y, out isRejected) && isRejected)
                {
                    count++;
                }
            }
        }
        return count;
    }
}
#nullable restore
