/*
 * Lays out its visible children as a form grid whose column count follows the width it is given.
 * BuildRows does the shared work: MeasureOverride and ArrangeOverride both call it with the
 * current width to group children into rows of cells, each carrying the width its child gets.
 * Measure sizes every child to its cell width and sums the tallest child of each row plus RowGap
 * between rows. Arrange then places children left to right from the DesiredSize left by that pass,
 * so it depends on measure having run first.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace dalsaNo.Helpers
{
    /// <summary>
    /// Lưới form tự xếp 1 hoặc 2 cột theo bề rộng thực tế.
    ///
    /// - Control có FullWidth=True sẽ tách dòng riêng.
    /// </summary>
    public sealed class AdaptiveFieldGrid : Panel
    {
        /// <summary>
        /// AffectsParentMeasure makes a change on a child re-measure this panel, so the child moves
        /// to or from its own full-width row at once.
        /// </summary>
        public static readonly DependencyProperty FullWidthProperty =
            DependencyProperty.RegisterAttached(
                "FullWidth",
                typeof(bool),
                typeof(AdaptiveFieldGrid),
                new FrameworkPropertyMetadata(
                    false,
                    FrameworkPropertyMetadataOptions.AffectsParentMeasure));

        public static void SetFullWidth(DependencyObject element, bool value)
            => element.SetValue(FullWidthProperty, value);

        public static bool GetFullWidth(DependencyObject element)
            => (bool)element.GetValue(FullWidthProperty);

        public static readonly DependencyProperty MinColumnWidthProperty =
            DependencyProperty.Register(
                nameof(MinColumnWidth),
                typeof(double),
                typeof(AdaptiveFieldGrid),
                new FrameworkPropertyMetadata(
                    280d,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty ColumnGapProperty =
            DependencyProperty.Register(
                nameof(ColumnGap),
                typeof(double),
                typeof(AdaptiveFieldGrid),
                new FrameworkPropertyMetadata(
                    16d,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));

        public static readonly DependencyProperty RowGapProperty =
            DependencyProperty.Register(
                nameof(RowGap),
                typeof(double),
                typeof(AdaptiveFieldGrid),
                new FrameworkPropertyMetadata(
                    12d,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>
        /// BuildRows treats any value below 1 as one column.
        /// </summary>
        public static readonly DependencyProperty MaxColumnsProperty =
            DependencyProperty.Register(
                nameof(MaxColumns),
                typeof(int),
                typeof(AdaptiveFieldGrid),
                new FrameworkPropertyMetadata(
                    2,
                    FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double MinColumnWidth
        {
            get => (double)GetValue(MinColumnWidthProperty);
            set => SetValue(MinColumnWidthProperty, value);
        }

        public double ColumnGap
        {
            get => (double)GetValue(ColumnGapProperty);
            set => SetValue(ColumnGapProperty, value);
        }

        public double RowGap
        {
            get => (double)GetValue(RowGapProperty);
            set => SetValue(RowGapProperty, value);
        }

        public int MaxColumns
        {
            get => (int)GetValue(MaxColumnsProperty);
            set => SetValue(MaxColumnsProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var rows = BuildRows(availableSize.Width);
            var total = 0d;

            for (var i = 0; i < rows.Count; i++)
            {
                var rowHeight = 0d;
                foreach (var cell in rows[i])
                {
                    // Height is unbounded so each child reports its natural height; the row then
                    // takes the tallest.
                    cell.Child.Measure(new Size(cell.Width, double.PositiveInfinity));
                    rowHeight = Math.Max(rowHeight,
                        cell.Child.DesiredSize.Height);
                }

                total += rowHeight;
                if (i < rows.Count - 1)
                    total += RowGap;
            }

            // Under an unconstrained width the panel asks for its widest row, gaps included;
            // otherwise it takes the whole width it was offered.
            var desiredW = double.IsInfinity(availableSize.Width)
                ? RowsWidth(rows)
                : availableSize.Width;

            return new Size(Math.Max(0, desiredW), Math.Max(0, total));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var rows = BuildRows(finalSize.Width);
            var y = 0d;

            for (var r = 0; r < rows.Count; r++)
            {
                var x = 0d;
                var rowHeight = 0d;
                foreach (var cell in rows[r])
                    rowHeight = Math.Max(rowHeight,
                        cell.Child.DesiredSize.Height);

                foreach (var cell in rows[r])
                {
                    // Each child keeps its own desired height rather than stretching to the row,
                    // so shorter fields sit at the top of their row.
                    var h = cell.Child.DesiredSize.Height;
                    if (double.IsNaN(h) || h < 0)
                        h = 0;
                    if (h > rowHeight)
                        h = rowHeight;

                    cell.Child.Arrange(new Rect(x, y, cell.Width, h));
                    x += cell.Width + ColumnGap;
                }

                y += rowHeight;
                if (r < rows.Count - 1)
                    y += RowGap;
            }

            return finalSize;
        }

        /// <summary>
        /// Groups visible children into rows and fixes each cell's width; collapsed children are
        /// left out, so they take no slot and add no row.
        /// </summary>
        private List<List<Cell>> BuildRows(double availableWidth)
        {
            var widthKnown = !double.IsInfinity(availableWidth)
                && !double.IsNaN(availableWidth) && availableWidth > 0;
            // With no usable width (infinite, NaN or not positive) a single column at least 280
            // wide is assumed.
            var contentWidth = widthKnown
                ? availableWidth
                : Math.Max(MinColumnWidth, 280d);

            var cols = 1;
            var maxCols = Math.Max(1, MaxColumns);
            // The minimum used for choosing the column count never drops below 120, whatever
            // MinColumnWidth is set to.
            var minWidth = Math.Max(120d, MinColumnWidth);
            var gap = Math.Max(0d, ColumnGap);

            if (widthKnown)
            {
                // Adds a column while that many columns at the minimum width plus the gaps between
                // them still fit. With defaults at 600 wide, 280*2+16 = 576 fits, giving 2
                // columns; at 500 it does not, leaving 1.
                while (cols < maxCols &&
                    minWidth * (cols + 1) + gap * cols <= contentWidth)
                    cols++;
            }

            // Gaps are taken out before the rest is split evenly, so at 600 wide with 2 columns
            // each cell is (600-16)/2 = 292.
            var columnWidth = cols <= 1
                ? contentWidth
                : Math.Max(0, (contentWidth - gap * (cols - 1)) / cols);

            var rows = new List<List<Cell>>();
            var current = new List<Cell>();

            foreach (UIElement child in InternalChildren)
            {
                if (child.Visibility == Visibility.Collapsed)
                    continue;

                // A full-width child first closes any partly filled row, then takes a row of its
                // own spanning contentWidth, so the following fields start a fresh row.
                if (GetFullWidth(child))
                {
                    if (current.Count > 0)
                    {
                        rows.Add(current);
                        current = [];
                    }

                    rows.Add([new Cell(child, contentWidth)]);
                    continue;
                }

                current.Add(new Cell(child, columnWidth));
                // A row closes once it holds cols cells; a last, shorter row is added after the
                // loop.
                if (current.Count >= cols)
                {
                    rows.Add(current);
                    current = [];
                }
            }

            if (current.Count > 0)
                rows.Add(current);

            return rows;
        }

        /// <summary>
        /// Sums each row's cell widths with ColumnGap between neighbours and returns the widest
        /// row; no rows gives 0.
        /// </summary>
        private double RowsWidth(List<List<Cell>> rows)
        {
            var width = 0d;
            foreach (var row in rows)
            {
                var rowWidth = 0d;
                for (var i = 0; i < row.Count; i++)
                {
                    rowWidth += row[i].Width;
                    if (i < row.Count - 1)
                        rowWidth += ColumnGap;
                }

                width = Math.Max(width, rowWidth);
            }

            return width;
        }

        private readonly record struct Cell(UIElement Child, double Width);
    }
}
