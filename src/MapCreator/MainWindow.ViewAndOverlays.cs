/*
 * Manages the drawing canvas's view state and helper overlays. Redo swaps in a XAML snapshot of
 * the canvas, and each snapshot carries its scroll offsets and zoom in the canvas Tag as
 * invariant-culture "h,v,scale" text. A middle-button drag pans the scroll viewer and the wheel
 * zooms. RestoreCanvasFromXaml rebuilds the children and reattaches handlers, since handlers are
 * not saved in XAML. The overlay fields that SetupVisuals creates are shared by the redo, restore
 * and road-border code. Road outlines are not stored in the drawing; RefreshRoadBorders rebuilds
 * them from tagged polylines on a separate overlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;


namespace MapCreator;

public partial class MainWindow : Window
{
    /// <summary>
    /// The current canvas goes onto the undo stack before the redo snapshot is applied, so a later
    /// undo can return to this exact state, view included.
    /// </summary>
    private void Redo_Click(object sender, RoutedEventArgs e)
    {
        if (redoStack.Count > 0)
        {
            // Overlays are detached first so the serialized snapshot holds only drawing elements;
            // RestoreCanvasFromXaml adds them back.
            DrawingCanvas.Children.Remove(selectionOverlay);
            DrawingCanvas.Children.Remove(exportOverlay);
            DrawingCanvas.Children.Remove(areaSelectOverlay);
            DrawingCanvas.Children.Remove(roadBorderOverlay);

            // Invariant formatting keeps '.' as the decimal separator, matching the invariant
            // parse on restore. For example, offsets 120.5 and 40 at scale 1.25 give
            // "120.5,40,1.25". A comma-decimal culture would split that into extra parts.
            DrawingCanvas.Tag = FormattableString.Invariant($"{MainScrollViewer.HorizontalOffset},{MainScrollViewer.VerticalOffset},{MapScaleTransform.ScaleX}");
            undoStack.Push(GetSafeXaml(DrawingCanvas));

            RestoreCanvasFromXaml(redoStack.Pop());
            isModified = true;
        }
    }

    /// <summary>
    /// Parses the snapshot, applies its saved view, then moves its children onto DrawingCanvas. Any
    /// parse, cast or rebuild exception is caught and shown in a message box along with the
    /// exception text.
    /// </summary>
    private void RestoreCanvasFromXaml(string xaml)
    {
        try
        {
            var loaded = (Canvas)System.Windows.Markup.XamlReader.Parse(xaml);
            // The previous selection refers to elements that are about to be discarded, so it is
            // emptied and its visuals are refreshed.
            selectedElements.Clear();
            UpdateSelectionVisuals();

            string tag = loaded.Tag as string;
            if (tag != null && tag.Contains(","))
            {
                var parts = tag.Split(',');
                // At least two numeric parts are needed to restore the scroll position; the third
                // part, the scale, is optional. A tag like "10,20" restores scroll only and keeps
                // the current zoom.
                if (parts.Length >= 2 && double.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out double hOffset) && double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out double vOffset))
                {
                    if (parts.Length >= 3 && double.TryParse(parts[2], System.Globalization.CultureInfo.InvariantCulture, out double scale))
                    {
                        MapScaleTransform.ScaleX = scale;
                        MapScaleTransform.ScaleY = scale;
                    }

                    // Scrolling is deferred to ContextIdle so it runs after layout has applied the
                    // new scale and content. ScrollViewer clamps offsets to its current extent, so
                    // scrolling right away could land short.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        MainScrollViewer.ScrollToHorizontalOffset(hOffset);
                        MainScrollViewer.ScrollToVerticalOffset(vOffset);
                    }), System.Windows.Threading.DispatcherPriority.ContextIdle);
                }
            }

            // Clearing also removes the overlays. They are re-added in the same order SetupVisuals
            // uses, ahead of the drawing elements.
            DrawingCanvas.Children.Clear();
            DrawingCanvas.Children.Add(roadBorderOverlay);
            DrawingCanvas.Children.Add(selectionOverlay);
            DrawingCanvas.Children.Add(exportOverlay);
            DrawingCanvas.Children.Add(areaSelectOverlay); 

            // The children are copied out and detached from the parsed canvas because a UIElement
            // can have only one visual parent. Adding them while still attached would throw.
            var children = loaded.Children.Cast<UIElement>().ToList();
            loaded.Children.Clear();
            foreach (var element in children)
            {
                DrawingCanvas.Children.Add(element);

                FrameworkElement fe = element as FrameworkElement;
                if (fe != null)
                {
                    RestoreShapeFills(fe);
                    // Text appears in three forms: a Border wrapping a TextBox, a Canvas named
                    // with "Balloon" that holds a TextBox, or a bare TextBox. Each gets its text
                    // events back, and balloons also track size changes.
                    if (element is Border b && b.Child is TextBox)
                    {
                        AttachTextBoxEvents((TextBox)b.Child);
                    }
                    else if (element is Canvas c && c.Tag != null && c.Name.Contains("Balloon"))
                    {
                        TextBox t = FindTextBox(c);
                        if (t != null)
                        {
                            t.SizeChanged += Balloon_SizeChanged;
                            AttachTextBoxEvents(t);
                        }
                    }
                    else if (element is TextBox)
                    {
                        AttachTextBoxEvents((TextBox)element);
                    }

                    // The toolbar toggles are synced to the restored background image. Locked
                    // means the image is not hit-testable.
                    if (fe is Image img && img.Tag as string == "Background")
                    {
                        BgLockToggle.IsChecked = !img.IsHitTestVisible;
                        BgVisibleToggle.IsChecked = img.Visibility == Visibility.Visible;
                    }
                    
                    // Every top-level element gets the same cursor, click handlers and context
                    // menu, so restored elements behave like newly drawn ones.
                    fe.Cursor = Cursors.Hand;
                    fe.PreviewMouseLeftButtonDown += Element_PreviewMouseLeftButtonDown;
                    fe.PreviewMouseRightButtonDown += Element_PreviewMouseRightButtonDown;
                    AttachContextMenu(fe);
                }
            }

            // The road-border overlay was re-added empty, so the outlines are rebuilt from the
            // restored roads.
            RefreshRoadBorders();
        }
        catch (Exception ex)
        {
            MessageBox.Show("復元に失敗しました。\n" + ex.Message);
        }
    }

    /// <summary>
    /// The start point is taken in window coordinates, because viewer-relative positions would
    /// shift as the content scrolls. Mouse capture keeps moves arriving even when the pointer
    /// leaves the viewer.
    /// </summary>
    private void MainScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.MiddleButton == MouseButtonState.Pressed)
        {
            panStartPoint = e.GetPosition(this);
            scrollStartOffset = new Point(MainScrollViewer.HorizontalOffset, MainScrollViewer.VerticalOffset);
            MainScrollViewer.CaptureMouse();
            e.Handled = true;
        }
    }

    /// <summary>
    /// New offset = starting offset minus drag distance. For example, starting at offset 200 and
    /// dragging 30 px right gives 170, so the content follows the pointer.
    /// </summary>
    private void MainScrollViewer_MouseMove(object sender, MouseEventArgs e)
    {
        if (panStartPoint != null && MainScrollViewer.IsMouseCaptured && e.MiddleButton == MouseButtonState.Pressed)
        {
            Point currentPos = e.GetPosition(this);
            double dx = currentPos.X - panStartPoint.Value.X;
            double dy = currentPos.Y - panStartPoint.Value.Y;
            MainScrollViewer.ScrollToHorizontalOffset(scrollStartOffset.X - dx);
            MainScrollViewer.ScrollToVerticalOffset(scrollStartOffset.Y - dy);
        }
    }

    /// <summary>
    /// Releasing the middle button ends the pan; a null start point marks that no pan is in
    /// progress.
    /// </summary>
    private void MainScrollViewer_PreviewMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (panStartPoint != null && e.MiddleButton == MouseButtonState.Released)
        {
            MainScrollViewer.ReleaseMouseCapture();
            panStartPoint = null;
        }
    }

    /// <summary>
    /// Each wheel event changes the zoom by a fixed ±0.05 whatever its Delta size, passing the
    /// pointer position within the viewer. Handled stops the viewer's own wheel scrolling.
    /// </summary>
    private void MainScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        e.Handled = true;
        Point pos = e.GetPosition(MainScrollViewer);
        double delta = e.Delta > 0 ? 0.05 : -0.05;
        SetZoomDelta(delta, pos);
    }

    /// <summary>
    /// Selection, export and area overlays get ZIndex int.MaxValue so they draw above all drawing
    /// elements. The road-border overlay sits at -100, below the roads, and ignores hit testing so
    /// clicks reach the elements.
    /// </summary>
    private void SetupVisuals()
    {
        selectionOverlay = new Canvas { Visibility = Visibility.Collapsed };
        Panel.SetZIndex(selectionOverlay, int.MaxValue);
        exportOverlay = new Rectangle
        {
            Stroke = Brushes.Red,
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection() { 4, 4 },
            Fill = new SolidColorBrush(Color.FromArgb(50, 255, 0, 0)),
            Visibility = Visibility.Collapsed
        };
        Panel.SetZIndex(exportOverlay, int.MaxValue);

        areaSelectOverlay = new Rectangle
        {
            Stroke = Brushes.DodgerBlue,
            StrokeThickness = 1,
            Fill = new SolidColorBrush(Color.FromArgb(40, 0, 120, 255)),
            Visibility = Visibility.Collapsed
        };
        Panel.SetZIndex(areaSelectOverlay, int.MaxValue);
        roadBorderOverlay = new Canvas { IsHitTestVisible = false };
        Panel.SetZIndex(roadBorderOverlay, -100);
        DrawingCanvas.Children.Add(roadBorderOverlay);

        DrawingCanvas.Children.Add(selectionOverlay);
        DrawingCanvas.Children.Add(exportOverlay);
        DrawingCanvas.Children.Add(areaSelectOverlay);
    }

    /// <summary>
    /// UpdateLayout runs first so the transforms reflect current positions. Points are converted to
    /// DrawingCanvas coordinates because roads may sit inside Group canvases that have their own
    /// offsets. A failure on one road is swallowed, and the loop moves on to the next.
    /// </summary>
    private void RefreshRoadBorders()
    {
        if (roadBorderOverlay == null) return;
        roadBorderOverlay.Children.Clear();
        DrawingCanvas.UpdateLayout();
        List<Polyline> rawRoads = new List<Polyline>();
        CollectRoads(DrawingCanvas, rawRoads);

        foreach (Polyline originalLine in rawRoads)
        {
            try
            {
                var transform = originalLine.TransformToVisual(DrawingCanvas);
                PointCollection transformedPoints = new PointCollection();
                foreach (Point p in originalLine.Points)
                {
                    transformedPoints.Add(transform.Transform(p));
                }

                // Lines whose Tag contains this text always get the three-layer track style,
                // whether or not road borders are enabled.
                bool isTrainLine = originalLine.Tag != null && originalLine.Tag.ToString().Contains("線路");

                if (isTrainLine)
                {
                    // The layers are a black outer line, a white inner line, then a black dashed
                    // line over the white. With stroke 10 and borders on: border = max(2, 4) = 4,
                    // outer = 14, inner = 10. With borders off: outer = 10, inner = max(1, 6) = 6.
                    // WPF dash lengths scale with thickness, so {1,1} gives segments as long as
                    // the line is wide.
                    double borderThick = Math.Max(2.0, originalLine.StrokeThickness * 0.4);
                    double outerTotalThick = isRoadBorderEnabled ? originalLine.StrokeThickness + borderThick : originalLine.StrokeThickness;
                    double innerTotalThick = isRoadBorderEnabled ? originalLine.StrokeThickness : Math.Max(1.0, originalLine.StrokeThickness - borderThick);

                    Polyline outerBorder = new Polyline
                    {
                        Stroke = Brushes.Black,
                        StrokeThickness = outerTotalThick,
                        StrokeStartLineCap = PenLineCap.Flat, StrokeEndLineCap = PenLineCap.Flat, StrokeLineJoin = PenLineJoin.Miter,
                        IsHitTestVisible = false
                    };

                    Polyline innerCover = new Polyline
                    {
                        Stroke = Brushes.White,
                        StrokeThickness = innerTotalThick,
                        StrokeStartLineCap = PenLineCap.Flat, StrokeEndLineCap = PenLineCap.Flat, StrokeLineJoin = PenLineJoin.Miter,
                        IsHitTestVisible = false
                    };

                    Polyline dashLine = new Polyline
                    {
                        Stroke = Brushes.Black,
                        StrokeThickness = innerTotalThick,
                        StrokeDashArray = new DoubleCollection() { 1, 1 },
                        StrokeStartLineCap = PenLineCap.Flat, StrokeEndLineCap = PenLineCap.Flat, StrokeLineJoin = PenLineJoin.Miter,
                        IsHitTestVisible = false
                    };

                    outerBorder.Points = transformedPoints;
                    innerCover.Points = transformedPoints;
                    dashLine.Points = transformedPoints;

                    roadBorderOverlay.Children.Add(outerBorder);
                    roadBorderOverlay.Children.Add(innerCover);
                    roadBorderOverlay.Children.Add(dashLine);
                }
                else if (isRoadBorderEnabled)
                {
                    // Ordinary roads get a single black outline only when borders are enabled. It
                    // is wider by max(2, 30% of stroke); for example, a stroke of 5 gives 7.
                    double borderThick = Math.Max(2.0, originalLine.StrokeThickness * 0.3);

                    Polyline borderLine = new Polyline
                    {
                        Stroke = Brushes.Black,
                        StrokeThickness = originalLine.StrokeThickness + borderThick,
                        StrokeStartLineCap = originalLine.StrokeStartLineCap,
                        StrokeEndLineCap = originalLine.StrokeEndLineCap,
                        StrokeLineJoin = originalLine.StrokeLineJoin,
                        IsHitTestVisible = false
                    };
                    // The dash pattern is cloned so the outline never shares the road's collection
                    // and follows the road's dashes.
                    if (originalLine.StrokeDashArray != null)
                        borderLine.StrokeDashArray = originalLine.StrokeDashArray.Clone();

                    borderLine.Points = transformedPoints;
                    roadBorderOverlay.Children.Add(borderLine);
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Collects polylines whose Tag begins with "Road:", recursing into canvases tagged "Group" and
    /// skipping other containers.
    /// </summary>
    private void CollectRoads(Panel parent, List<Polyline> list)
    {
        foreach (UIElement child in parent.Children)
        {
            if (child is Polyline poly && poly.Tag != null && poly.Tag.ToString().StartsWith("Road:"))
            {
                list.Add(poly);
            }
            else if (child is Canvas c && c.Tag as string == "Group")
            {
                CollectRoads(c, list);
            }
        }
    }


    /// <summary>
    /// Walks up the visual tree until the parent is DrawingCanvas and returns that direct child. If
    /// the canvas is never reached, the element itself is returned.
    /// </summary>
    private UIElement GetTopLevelElement(UIElement element)
    {
        if (element == null) return null;
        DependencyObject current = element;

        while (current != null)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(current);
            if (parent == DrawingCanvas)
            {
                return current as UIElement;
            }
            if (parent == null) break;
            current = parent;
        }

        return element;
    }

    /// <summary>
    /// An unset Left or Top (NaN) counts as 0. Boxed elements use their explicit size, or
    /// ActualWidth/ActualHeight when positive, or else 100×40. DesiredSize is used only when the
    /// size is explicitly 0. Polylines, polygons and LineGroup canvases instead union their points
    /// shifted by Left/Top, so a shape with no points yields Rect.Empty.
    /// </summary>
    private Rect GetElementBounds(UIElement child)
    {
        Rect bounds = Rect.Empty;
        double left = double.IsNaN(Canvas.GetLeft(child)) ? 0 : Canvas.GetLeft(child);
        double top = double.IsNaN(Canvas.GetTop(child)) ? 0 : Canvas.GetTop(child);

        if (child is FrameworkElement fe && !(child is Polyline || child is Polygon || (child is Canvas && fe.Tag as string == "LineGroup")))
        {
            fe.UpdateLayout();
            double width = !double.IsNaN(fe.Width) ? fe.Width : (fe.ActualWidth > 0 ? fe.ActualWidth : 100);
            double height = !double.IsNaN(fe.Height) ? fe.Height : (fe.ActualHeight > 0 ? fe.ActualHeight : 40);
            if (width == 0 && fe.DesiredSize.Width > 0) width = fe.DesiredSize.Width;
            if (height == 0 && fe.DesiredSize.Height > 0) height = fe.DesiredSize.Height;

            bounds = new Rect(left, top, width, height);
        }
        else if (child is Polyline pl)
        {
            foreach (Point p in pl.Points) bounds.Union(new Point(p.X + left, p.Y + top));
        }
        else if (child is Polygon pg)
        {
            foreach (Point p in pg.Points) bounds.Union(new Point(p.X + left, p.Y + top));
        }
        else if (child is Canvas c && c.Tag as string == "LineGroup")
        {
            // A LineGroup is read as a polyline in slot 0 and an optional polygon in slot 1; other
            // children are ignored.
            if (c.Children.Count > 0 && c.Children[0] is Polyline childPl)
            {
                foreach (Point p in childPl.Points) bounds.Union(new Point(p.X + left, p.Y + top));
            }
            if (c.Children.Count > 1 && c.Children[1] is Polygon childPg)
            {
                foreach (Point p in childPg.Points) bounds.Union(new Point(p.X + left, p.Y + top));
            }
        }

        return bounds;
    }
}
