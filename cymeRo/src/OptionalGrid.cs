/*
 * Arranges frame sizes in a near-square two-dimensional grid, filled row by row, with unused
 * trailing cells left null. FromSequence picks the shape, FillGrid places the items, and
 * enumeration yields the non-null cells in row-major order, skipping the gaps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

internal sealed class OptionalGrid : IEnumerable<FrameSize>, IEnumerable
{
    private readonly FrameSize?[,] cells;

    /// <summary>
    /// Emits the indexer under the name Cell instead of the default Item.
    /// </summary>
    [System.Runtime.CompilerServices.IndexerName("Cell")]
    public FrameSize? this[int row, int column] => cells[row, column];

    public OptionalGrid(FrameSize?[,] cells)
    {
        this.cells = cells;
    }

    public int GetColumnCount()
    {
        return cells.GetLength(1);
    }

    public int GetRowCount()
    {
        return cells.GetLength(0);
    }

    public static OptionalGrid FromSequence(IEnumerable<FrameSize> sizes)
    {
        FrameSize[] items = sizes.ToArray();
        ComputeGridSize(items.Length, out var rows, out var columns);
        return FillGrid(items, rows, columns);
    }

    public static OptionalGrid FillGrid(IReadOnlyList<FrameSize> sizes, int rows, int columns)
    {
        FrameSize?[,] cells = new FrameSize?[rows, columns];
        int nextSize = 0;
        for (int i = 0; i < rows; i++)
        {
            for (int j = 0; j < columns; j++)
            {
                // Items beyond rows times columns are ignored, and cells after the last item stay
                // null. For example, 5 items in 2×3 leave the final cell empty.
                cells[i, j] = sizes[nextSize++];
                if (nextSize >= sizes.Count)
                {
                    break;
                }
            }
            if (nextSize >= sizes.Count)
            {
                break;
            }
        }
        return new OptionalGrid(cells);
    }

    public static int CeilingDivide(int dividend, int divisor)
    {
        // Decimal division keeps the fraction, so the ceiling rounds up. For example, 7 and 2 give
        // 4.
        return (int)Math.Ceiling(dividend / (decimal)divisor);
    }

    public IEnumerator<FrameSize> GetEnumerator()
    {
        return Enumerable.Select(Enumerable.Where(Enumerable.Cast<FrameSize?>(cells), (FrameSize? cell) => cell.HasValue), (FrameSize? cell) => cell.Value).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    private static void ComputeGridSize(int count, out int rows, out int columns)
    {
        if (count == 1)
        {
            rows = 1;
            columns = 1;
            return;
        }
        // Starting from the floor of the square root, the shape grows one axis at a time, columns
        // first, until it holds count. For example, 5 gives 2×2, which is too small, so it grows
        // to 3 columns by 2 rows. A count of 0 yields a 0×0 grid.
        int side = (int)Math.Floor(Math.Sqrt(count));
        int[] shape = new int[2] { side, side };
        int growAxis = 0;
        while (shape[0] * shape[1] < count)
        {
            shape[growAxis]++;
            growAxis = (growAxis + 1) % 2;
        }
        columns = shape[0];
        rows = shape[1];
    }
}
