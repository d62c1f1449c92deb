using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace cymeRo.Core.Player.Composition
{
    /// <summary>
    /// Раскладка элементов видеокомпозиции по ячейкам сетки.
    /// </summary>
    internal sealed class VideoCompositionLayout : IEnumerable<ItemPosition>
    {
        /// <summary>
        /// Cells that receive no item stay null; the grid is filled row by row from the first
        /// dimension, so only the tail of the last filled row can be empty.
        /// </summary>
        private readonly ItemPosition?[,] _cells;

        /// <summary>
        /// Доступ по индексу к ячейкам.
        /// </summary>
        /// <param name="i1">Первый индекс.</param>
        /// <param name="i2">Второй индекс.</param>
        [IndexerName("Item")]
        public ItemPosition? this[int i1, int i2]
        {
            get { return _cells[i1, i2]; }
        }

        /// <summary>
        /// Создать раскладку по готовой сетке ячеек.
        /// </summary>
        /// <param name="itemsIds">Распределение элементов по ячейкам.</param>
        public VideoCompositionLayout(ItemPosition?[,] itemsIds)
        {
            _cells = itemsIds;
        }

        /// <summary>
        /// Число ячеек по второму измерению сетки.
        /// </summary>
        /// <returns>Число ячеек.</returns>
        public int GetXCells()
        {
            // The second dimension is treated as X, so a layout built by Create has yCells columns
            // here, not xCells.
            return _cells.GetLength(1);
        }

        /// <summary>
        /// Число ячеек по первому измерению сетки.
        /// </summary>
        /// <returns>Число ячеек.</returns>
        public int GetYCells()
        {
            return _cells.GetLength(0);
        }

        /// <summary>
        /// Создать раскладку для элементов.
        /// </summary>
        /// <param name="source">Элементы.</param>
        /// <returns>Расположение элементов в клетках.</returns>
        public static VideoCompositionLayout Create(IEnumerable<ItemPosition> source)
        {
            // The source is enumerated once into an array so the count and the placement see the
            // same items.
            var items = source.ToArray();
            var modelCount = items.Length;
            int nCellRows, nCellCols;
            // расположить ячейки в квадрате
            GetOptimalDimensions(modelCount, out nCellCols, out nCellRows);
            // определить 2d массив элементов в соответствии с отображением ячеек
            return Create(items, nCellCols, nCellRows);
        }

        /// <summary>
        /// Получить ячейки сетки.
        /// </summary>
        /// <param name="items">Размещение элементов.</param>
        /// <param name="xCells">Число ячеек по первому измерению.</param>
        /// <param name="yCells">Число ячеек по второму измерению.</param>
        /// <returns>Ячейки.</returns>
        public static VideoCompositionLayout Create(IReadOnlyList<ItemPosition> items, int xCells, int yCells)
        {
            // The first dimension is xCells, so the names are swapped relative to GetXCells and
            // GetYCells; Create(items) passes cols as xCells, which makes rows of length
            // nCellRows.
            var modelPositions = new ItemPosition?[xCells, yCells];
            int c = 0;
            for (int i = 0; i < xCells; i++)
            {
                for (int j = 0; j < yCells; j++)
                {
                    // Placing before the bound check means an empty items list throws here;
                    // callers must pass at least one item.
                    modelPositions[i, j] = new ItemPosition?(items[c++]);
                    // Both loops stop as soon as every item is placed, leaving remaining cells
                    // null; if there are more items than cells, the extra items are dropped.
                    if (c >= items.Count) break;
                }
                if (c >= items.Count) break;
            }

            return new VideoCompositionLayout(modelPositions);
        }

        /// <summary>
        /// Вычислить число строк или столбцов для оптимального отображения элементов.
        /// </summary>
        /// <param name="modelCount">Число элементов.</param>
        /// <param name="itemsPerLine">Число элементов в строке.</param>
        /// <returns>Число строк или столбцов.</returns>
        public static int ComputeLinesCount(int modelCount, int itemsPerLine)
        {
            // Decimal division avoids integer truncation, e.g. 7 items with 3 per line gives
            // ceiling(2.33) = 3 lines; itemsPerLine of zero throws.
            int result = (int)Math.Ceiling((decimal)modelCount / (decimal)itemsPerLine);
            return result;
        }

        /// <summary>
        /// Рассчитывает размеры сетки, близкой к квадратной.
        /// </summary>
        /// <param name="modelCount">Число элементов.</param>
        /// <param name="cols">Вернуть число столбцов.</param>
        /// <param name="rows">Вернуть число строк.</param>
        private static void GetOptimalDimensions(int modelCount, out int cols, out int rows)
        {
            // One item skips the loop; for zero items floor(sqrt(0)) is 0 and the loop ends at
            // once with a 0 by 0 grid.
            if (modelCount == 1)
            {
                cols = 1;
                rows = 1;
                return;
            }

            var sqrt = (int)Math.Floor(Math.Sqrt(modelCount));
            var n = new[] {sqrt, sqrt};

            var i = 0;
            // Growing the two sides in turn keeps them within one of each other, e.g. 7 items:
            // start 2x2, then 3x2, then 3x3.
            while (n[0]*n[1] < modelCount)
            {
                n[i]++;
                i = (i + 1)%2;
            }

            rows = n[0];
            cols = n[1];
        }

        /// <inheritdoc />
        public IEnumerator<ItemPosition> GetEnumerator()
        {
            // Enumeration follows row-major storage order and skips empty cells, so it yields the
            // items in placement order.
            return _cells.Cast<ItemPosition?>().Where(a => a.HasValue).Select(a => a.Value).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
