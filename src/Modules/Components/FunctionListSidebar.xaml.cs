/*
 * Builds a clickable list of functions grouped under optional category titles, entirely in code,
 * and reports clicks through a callback. Setup rebuilds all rows from the given categories and
 * records each row by key in rowByKey; SetSelected walks that map to highlight the chosen row and
 * reset the rest. The selected key survives a Setup call and is reapplied to the new rows. Colors
 * are resource references, plus translucent selection and hover brushes derived from the brand
 * color.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace AIDesktopTools.Modules.Components
{
    /// <summary>
    /// 左侧只读功能清单：
    /// 可选标题、分类标题、每项带项目小点、选中态用品牌主色。
    /// </summary>
    public partial class FunctionListSidebar : UserControl
    {
        /// <summary>
        /// Key identifies the row in rowByKey and is passed to the callback; Title is only
        /// displayed.
        /// </summary>
        public class FuncItem
        {
            public string Key { get; set; }
            public string Title { get; set; }
        }

        public class FuncCategory
        {
            public string Title { get; set; }
            public List<FuncItem> Items { get; set; } = new List<FuncItem>();
        }

        /// <summary>
        /// Callback from Setup, invoked with a row's key after that row is clicked.
        /// </summary>
        private Action<string> onSelect;
        private string selectedKey;
        private Brush rowSelBrush;
        private Brush rowHoverBrush;

        public FunctionListSidebar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds the two row brushes once; the null check on rowSelBrush makes later calls do
        /// nothing, and a fixed color is used when the SCB_17 brush isn't found.
        /// </summary>
        private void EnsureStateBrushes()
        {
            if (rowSelBrush != null) return;
            Color brand = (this.TryFindResource("SCB_17") as SolidColorBrush)?.Color
                          ?? Color.FromRgb(0x02, 0x5E, 0xE5);
            // Selection uses alpha 0x33 (51/255, about 20% opacity) and hover uses 0x1A (26/255,
            // about 10%) over the brand RGB.
            rowSelBrush = new SolidColorBrush(Color.FromArgb(0x33, brand.R, brand.G, brand.B));
            rowSelBrush.Freeze();
            rowHoverBrush = new SolidColorBrush(Color.FromArgb(0x1A, brand.R, brand.G, brand.B));
            rowHoverBrush.Freeze();
        }

        /// <summary>
        /// Maps each key to its row; with duplicate keys only the last row is kept, so SetSelected
        /// styles only that one.
        /// </summary>
        private readonly Dictionary<string, Border> rowByKey = new Dictionary<string, Border>();

        public void Setup(string header, List<FuncCategory> categories, Action<string> onSelect)
        {
            EnsureStateBrushes();
            bool hasHeader = !string.IsNullOrEmpty(header);
            TB_Header.Text = header ?? "";
            TB_Header.Visibility = hasHeader ? Visibility.Visible : Visibility.Collapsed;
            G_HeaderUnderline.Visibility = hasHeader ? Visibility.Visible : Visibility.Collapsed;
            this.onSelect = onSelect;
            // Both the visuals and the map are cleared so SetSelected never restyles rows from an
            // earlier Setup.
            SP_Categories.Children.Clear();
            rowByKey.Clear();

            if (categories != null)
            {
                foreach (var c in categories)
                {
                    // Null categories are skipped; a category with no title still adds its rows,
                    // just without a heading.
                    if (c == null) continue;
                    if (!string.IsNullOrEmpty(c.Title))
                    {
                        var catTitle = new TextBlock
                        {
                            Text = c.Title,
                            FontSize = 12,
                            Margin = new Thickness(8, 12, 8, 4)
                        };
                        // A resource reference rather than a fixed brush, so the color follows
                        // changes to the SCB_3 resource.
                        catTitle.SetResourceReference(TextBlock.ForegroundProperty, "SCB_3");
                        SP_Categories.Children.Add(catTitle);
                    }
                    if (c.Items != null)
                    {
                        foreach (var it in c.Items)
                        {
                            // Items without a key are dropped because rows are addressed by key.
                            if (it == null || string.IsNullOrEmpty(it.Key)) continue;
                            SP_Categories.Children.Add(BuildRow(it));
                        }
                    }
                }
            }

            // Reapplies the previous selection to the rebuilt rows; if that key no longer exists,
            // no row is highlighted.
            if (selectedKey != null) SetSelected(selectedKey);
        }

        private Border BuildRow(FuncItem it)
        {
            var dot = new System.Windows.Shapes.Ellipse
            {
                Width = 6, Height = 6,
                Margin = new Thickness(2, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty, "SCB_3");

            var text = new TextBlock
            {
                Text = it.Title ?? "",
                FontSize = 13.5,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            text.SetResourceReference(TextBlock.ForegroundProperty, "SCB_1");

            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(dot);
            sp.Children.Add(text);

            // Copied to a local so each row's handlers capture their own key.
            string key = it.Key;
            var border = new Border
            {
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 1, 0, 1),
                CornerRadius = new CornerRadius(8),
                Background = Brushes.Transparent,
                Cursor = Cursors.Hand,
                Child = sp,
                Tag = key,
            };
            // Hover styling skips the selected row so its selection background is not overwritten
            // on enter or leave.
            border.MouseEnter += (s, e) => { if (key != selectedKey) border.Background = rowHoverBrush; };
            border.MouseLeave += (s, e) => { if (key != selectedKey) border.Background = Brushes.Transparent; };
            border.MouseLeftButtonDown += (s, e) =>
            {
                // Selects first, then calls back, so the callback runs with the row already
                // highlighted.
                SetSelected(key);
                onSelect?.Invoke(key);
            };
            rowByKey[key] = border;
            return border;
        }

        public void SetSelected(string key)
        {
            // The key is stored even if no row has it yet, so a later Setup can highlight it.
            selectedKey = key;
            EnsureStateBrushes();
            foreach (var kv in rowByKey)
            {
                bool sel = (kv.Key == key);
                kv.Value.Background = sel ? rowSelBrush : (Brush)Brushes.Transparent;
                // Relies on the layout from BuildRow: the dot at index 0 and the text at index 1.
                if (kv.Value.Child is StackPanel sp && sp.Children.Count == 2)
                {
                    if (sp.Children[0] is System.Windows.Shapes.Ellipse dot)
                        dot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
                            sel ? "SCB_17" : "SCB_3");
                    if (sp.Children[1] is TextBlock tb)
                    {
                        tb.SetResourceReference(TextBlock.ForegroundProperty,
                            sel ? "SCB_17" : "SCB_1");
                        tb.FontWeight = sel ? FontWeights.SemiBold : FontWeights.Normal;
                    }
                }
            }
        }
    }
}
