// Stand-in for the Nodify library (not served by any registry): only the members AIDesktopTools uses.
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("https://miroiu.github.io/nodify", "Nodify")]

namespace Nodify
{
    public class ItemContainer : ContentControl
    {
        public static readonly DependencyProperty LocationProperty = DependencyProperty.Register(
            nameof(Location), typeof(Point), typeof(ItemContainer), new FrameworkPropertyMetadata(default(Point)));
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register(
            nameof(IsSelected), typeof(bool), typeof(ItemContainer), new FrameworkPropertyMetadata(false));
        public Point Location { get => (Point)GetValue(LocationProperty); set => SetValue(LocationProperty, value); }
        public bool IsSelected { get => (bool)GetValue(IsSelectedProperty); set => SetValue(IsSelectedProperty, value); }
    }

    public class NodifyEditor : ItemsControl
    {
        public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register(
            nameof(SelectedItems), typeof(IList), typeof(NodifyEditor), new FrameworkPropertyMetadata(null));
        public static readonly DependencyProperty ViewportZoomProperty = DependencyProperty.Register(
            nameof(ViewportZoom), typeof(double), typeof(NodifyEditor), new FrameworkPropertyMetadata(1d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public static readonly DependencyProperty ViewportLocationProperty = DependencyProperty.Register(
            nameof(ViewportLocation), typeof(Point), typeof(NodifyEditor), new FrameworkPropertyMetadata(default(Point), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));
        public IList SelectedItems { get => (IList)GetValue(SelectedItemsProperty); set => SetValue(SelectedItemsProperty, value); }
        public double ViewportZoom { get => (double)GetValue(ViewportZoomProperty); set => SetValue(ViewportZoomProperty, value); }
        public Point ViewportLocation { get => (Point)GetValue(ViewportLocationProperty); set => SetValue(ViewportLocationProperty, value); }
        protected override DependencyObject GetContainerForItemOverride() => new ItemContainer();
        protected override bool IsItemItsOwnContainerOverride(object item) => item is ItemContainer;
    }
}
