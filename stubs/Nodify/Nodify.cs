// Stand-in for the Nodify library (not served by any registry): only the members AIDesktopTools uses.
// NodifyEditor places its items at ItemContainer.Location in world coordinates; screen = (world - ViewportLocation) * ViewportZoom.
// Click selects (Ctrl toggles), left-drag moves an item, right/middle-drag on the background pans, the wheel zooms.
using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("https://miroiu.github.io/nodify", "Nodify")]

namespace Nodify
{
    public class ItemContainer : ContentControl
    {
        public static readonly DependencyProperty LocationProperty = DependencyProperty.Register(
            nameof(Location), typeof(Point), typeof(ItemContainer), new FrameworkPropertyMetadata(default(Point),
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault | FrameworkPropertyMetadataOptions.AffectsParentArrange));
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            nameof(IsSelected), typeof(bool), typeof(ItemContainer), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public Point Location { get => (Point)GetValue(LocationProperty); set => SetValue(LocationProperty, value); }
        public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }
        NodifyEditor Editor => ItemsControl.ItemsControlFromItemContainer(this) as NodifyEditor;
        Point dragStart, startLocation;

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            var editor = Editor;
            if (editor == null) return;
            editor.Select(this, (Keyboard.Modifiers & ModifierKeys.Control) != 0);
            dragStart = e.GetPosition(editor);
            startLocation = Location;
            CaptureMouse();
            e.Handled = true;
        }

        /// <summary>
        /// Only this container moves while dragging; in Nodify, dragging a selected container moves
        /// every selected container together.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            var editor = Editor;
            if (IsMouseCaptured && editor != null)
                Location = startLocation + (e.GetPosition(editor) - dragStart) / editor.ViewportZoom;
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e) => ReleaseMouseCapture();
    }

    /// <summary>Items panel: arranges each ItemContainer at its Location; the editor's viewport transform maps it to the screen.</summary>
    class NodifyCanvas : Panel
    {
        public NodifyCanvas() => Loaded += (s, e) => RenderTransform = (ItemsControl.GetItemsOwner(this) as NodifyEditor)?.ViewportTransform ?? Transform.Identity;

        protected override Size MeasureOverride(Size availableSize)
        {
            foreach (UIElement c in InternalChildren) c.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return new Size();
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (UIElement c in InternalChildren) c.Arrange(new Rect(c is ItemContainer ic ? ic.Location : new Point(), c.DesiredSize));
            return finalSize;
        }
    }

    public class NodifyEditor : ItemsControl
    {
        public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register(
            nameof(SelectedItems), typeof(IList), typeof(NodifyEditor), new FrameworkPropertyMetadata(null));
        public static readonly DependencyProperty ViewportZoomProperty = DependencyProperty.Register(
            nameof(ViewportZoom), typeof(double), typeof(NodifyEditor), new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnViewportChanged));
        public static readonly DependencyProperty ViewportLocationProperty = DependencyProperty.Register(
            nameof(ViewportLocation), typeof(Point), typeof(NodifyEditor), new FrameworkPropertyMetadata(default(Point), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnViewportChanged));
        public IList SelectedItems { get => (IList)GetValue(SelectedItemsProperty); set => SetValue(SelectedItemsProperty, value); }
        public double ViewportZoom { get => (double)GetValue(ViewportZoomProperty); set => SetValue(ViewportZoomProperty, value); }
        public Point ViewportLocation { get => (Point)GetValue(ViewportLocationProperty); set => SetValue(ViewportLocationProperty, value); }
        internal Transform ViewportTransform { get; }
        readonly TranslateTransform translate = new TranslateTransform();
        readonly ScaleTransform scale = new ScaleTransform();
        Point panStart, panLocation;

        static NodifyEditor()
        {
            var panel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(NodifyCanvas)));
            panel.Seal();
            ItemsPanelProperty.OverrideMetadata(typeof(NodifyEditor), new FrameworkPropertyMetadata(panel));
        }

        public NodifyEditor()
        {
            ClipToBounds = true;
            var g = new TransformGroup();
            g.Children.Add(translate);
            g.Children.Add(scale);
            ViewportTransform = g;
        }

        static void OnViewportChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var ed = (NodifyEditor)d;
            ed.translate.X = -ed.ViewportLocation.X;
            ed.translate.Y = -ed.ViewportLocation.Y;
            ed.scale.ScaleX = ed.scale.ScaleY = ed.ViewportZoom;
        }

        protected override DependencyObject GetContainerForItemOverride() => new ItemContainer();
        protected override bool IsItemItsOwnContainerOverride(object item) => item is ItemContainer;

        /// <summary>Selects the container (Ctrl toggles it, otherwise it becomes the only one) and refreshes SelectedItems.</summary>
        internal void Select(ItemContainer container, bool toggle)
        {
            foreach (var item in Items)
                if (!toggle && ItemContainerGenerator.ContainerFromItem(item) is ItemContainer c && c != container) c.IsSelected = false;
            if (container != null) container.IsSelected = !toggle || !container.IsSelected;
            var list = SelectedItems;
            if (list == null) return;
            list.Clear();
            foreach (var item in Items)
                if (ItemContainerGenerator.ContainerFromItem(item) is ItemContainer c && c.IsSelected) list.Add(item);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if ((Keyboard.Modifiers & ModifierKeys.Control) == 0) Select(null, false);
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Handled || e.ChangedButton == MouseButton.Left) return;
            panStart = e.GetPosition(this);
            panLocation = ViewportLocation;
            CaptureMouse();
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (IsMouseCaptured) ViewportLocation = panLocation - (e.GetPosition(this) - panStart) / ViewportZoom;
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.ChangedButton != MouseButton.Left) ReleaseMouseCapture();
        }

        // Zooms around the cursor, keeping the world point under it in place.
        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            base.OnMouseWheel(e);
            Point p = e.GetPosition(this);
            // The zoom is clamped to a fixed 0.1–2 range. Nodify reads these bounds from its
            // settable MinViewportZoom and MaxViewportZoom properties.
            double zoom = Math.Max(0.1, Math.Min(2, ViewportZoom * (e.Delta > 0 ? 1.1 : 1 / 1.1)));
            Point world = new Point(p.X / ViewportZoom + ViewportLocation.X, p.Y / ViewportZoom + ViewportLocation.Y);
            ViewportZoom = zoom;
            ViewportLocation = new Point(world.X - p.X / zoom, world.Y - p.Y / zoom);
            e.Handled = true;
        }
    }
}
