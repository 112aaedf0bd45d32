/*
 * Lays its children out row by row in a set number of equal-width columns, with cells either
 * ItemHeight tall or sharing the available height equally. Measure and arrange use the same sizing
 * rules, so each child is measured at the size of the cell it is later placed in.
 */
using System.Windows;
using System.Windows.Controls;

namespace AIDesktopTools.Elements
{
    public class UniformGridRowsAndColumns : Panel
    {
        /// <summary>
        /// Changing either property triggers a new measure pass.
        /// </summary>
        public static readonly DependencyProperty ColumnsProperty = DependencyProperty.Register("Columns" , typeof(int) , typeof(UniformGridRowsAndColumns) , new FrameworkPropertyMetadata(1 , FrameworkPropertyMetadataOptions.AffectsMeasure));
        public static readonly DependencyProperty ItemHeightProperty = DependencyProperty.Register("ItemHeight", typeof(double), typeof(UniformGridRowsAndColumns), new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public int Columns
        {
            get { return (int)GetValue(ColumnsProperty); }
            set { SetValue(ColumnsProperty, value); }
        }

        public double ItemHeight
        {
            get { return (double)GetValue(ItemHeightProperty); }
            set { SetValue(ItemHeightProperty, value); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // The row count rounds up. Seven children in 3 columns give (7 + 2) / 3 = 3 rows, and
            // the last row holds one child.
            int rows = (InternalChildren.Count + Columns - 1) / Columns;
            double childWidth = availableSize.Width / Columns;
            // A NaN ItemHeight divides the height among the rows. An infinite available height, or
            // no children (0 rows), gives a non-finite value that is reset to 0.
            double childHeight = double.IsNaN(ItemHeight) ? availableSize.Height / rows : ItemHeight;

            if (double.IsInfinity(childHeight) || double.IsNaN(childHeight))
                childHeight = 0;

            foreach (UIElement element in InternalChildren)
            {
                element.Measure(new Size(childWidth, childHeight));
            }

            double measuredWidth = Columns * childWidth;
            double measuredHeight = rows * childHeight;

            return new Size(measuredWidth, measuredHeight);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            int elementCount = InternalChildren.Count;
            int rows = (elementCount + Columns - 1) / Columns;
            double childWidth = finalSize.Width / Columns;
            double childHeight = double.IsNaN(ItemHeight) ? finalSize.Height / rows : ItemHeight;

            if (double.IsInfinity(childHeight) || double.IsNaN(childHeight))
                childHeight = 0;

            for (int i = 0; i < elementCount; i++)
            {
                // Child i goes to row i / Columns and column i % Columns. With 3 columns, child 4
                // lands in row 1, column 1.
                int row = i / Columns;
                int column = i % Columns;

                Rect childRect = new Rect(column * childWidth, row * childHeight, childWidth, childHeight);
                InternalChildren[i].Arrange(childRect);
            }

            double arrangedWidth = Columns * childWidth;
            double arrangedHeight = rows * childHeight;

            return new Size(arrangedWidth, arrangedHeight);
        }

    }
}
