/*
 * Handles mouse editing of shapes on DrawingCanvas. A left press on an element or on one of its
 * handles takes an undo snapshot, records what is being dragged (draggingElement, currentAction,
 * clickOffset and related fields) and captures the mouse on DrawingCanvas, so that later mouse
 * events can carry the drag on. A right press finishes any road, polygon or line group still being
 * drawn: it fixes the last point and attaches the usual handlers and context menu, or else it
 * opens the selection menu or the paste menu. Helper methods shift elements, insert vertices on
 * the nearest segment and compute arrowheads for line groups. They also build the
 * scale-then-rotate TransformGroup that the resize and rotate handles read by child index.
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
using Microsoft.Win32;

namespace MapCreator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Starts a move or toggles multi-selection for a pressed element. It does nothing while a
        /// pending action, export mode, trim mode or any drawing toggle is active.
        /// </summary>
        private void Element_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (pendingAction != "" || isExportMode || isTrimMode) return;
            if (DrawRoadToggle.IsChecked == true || DrawPolygonToggle.IsChecked == true || DrawLineToggle.IsChecked == true) return;

            // The press can land on a child such as a line group's polyline, so the top-level
            // element is resolved and the whole object is acted on.
            UIElement clickedElement = GetTopLevelElement(sender as UIElement);
            if (clickedElement == null) return;

            // While the background lock is on, the element tagged "Background" cannot be selected
            // or dragged.
            if (BgLockToggle.IsChecked == true && clickedElement is FrameworkElement fe && fe.Tag as string == "Background") return;

            // For an element containing a TextBox, a double-click starts text editing instead of a
            // drag. Once the TextBox has focus, its clicks go to the text so caret placement is
            // not turned into a move.
            TextBox tb = FindTextBox(clickedElement);
            if (tb != null)
            {
                if (e.ClickCount == 2)
                {
                    tb.Focus();
                    e.Handled = true;
                    return;
                }
                if (tb.IsFocused) return;
            }

            // Ctrl+click only adds or removes the element from the selection and starts no drag.
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (selectedElements.Contains(clickedElement)) selectedElements.Remove(clickedElement);
                else selectedElements.Add(clickedElement);
                UpdateSelectionVisuals();
                e.Handled = true;
            }
            else
            {
                // Pressing an element that is already selected keeps the current multi-selection
                // so the group can be dragged together; otherwise the element becomes the single
                // selection.
                if (!selectedElements.Contains(clickedElement)) selectedElement = clickedElement;
                UpdateSelectionVisuals();

                // The snapshot is taken before anything moves, so a whole drag undoes as one step.
                SaveStateForUndo();
                currentAction = DragAction.Move;
                draggingElement = clickedElement;

                // An unset Canvas.Left/Top (NaN) counts as 0. For example, an element at (0,0)
                // pressed at (30,40) gets clickOffset (30,40).
                double xPos = double.IsNaN(Canvas.GetLeft(draggingElement)) ? 0 : Canvas.GetLeft(draggingElement);
                double yPos = double.IsNaN(Canvas.GetTop(draggingElement)) ? 0 : Canvas.GetTop(draggingElement);
                clickOffset = new Point(e.GetPosition(DrawingCanvas).X - xPos, e.GetPosition(DrawingCanvas).Y - yPos);
                lastMousePos = e.GetPosition(DrawingCanvas);

                // Capture goes to DrawingCanvas rather than to the element, so move and release
                // events keep arriving after the pointer leaves the element.
                DrawingCanvas.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The handle's Tag holds its target element, and its stroke brush tells its role:
        /// DodgerBlue resizes, Orange rotates and Green moves a Canvas tail.
        /// </summary>
        private void Handle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Ellipse handle && handle.Tag is UIElement targetElement)
            {
                SaveStateForUndo();
                draggingElement = targetElement;

                // The casts expect the TransformGroup built by SetupTransform, with the
                // ScaleTransform at index 0 and the RotateTransform at index 1.
                if (handle.Stroke == Brushes.DodgerBlue && draggingElement is FrameworkElement fe && fe.RenderTransform is TransformGroup tg)
                {
                    currentAction = DragAction.Resize;
                    originalScale = ((ScaleTransform)tg.Children[0]).ScaleX;
                    clickPositionForResize = e.GetPosition(DrawingCanvas);
                }
                else if (handle.Stroke == Brushes.Orange && draggingElement is FrameworkElement fe2 && fe2.RenderTransform is TransformGroup tg2)
                {
                    currentAction = DragAction.Rotate;
                    // The explicit Width/Height is used when it is set, otherwise the rendered
                    // size; the centre is then measured from Canvas.Left/Top.
                    double w = double.IsNaN(fe2.Width) ? fe2.ActualWidth : fe2.Width;
                    double h = double.IsNaN(fe2.Height) ? fe2.ActualHeight : fe2.Height;
                    elementCenter = new Point(Canvas.GetLeft(fe2) + (w / 2), Canvas.GetTop(fe2) + (h / 2));
                    Point mousePos = e.GetPosition(DrawingCanvas);
                    // The pointer's angle around the centre, in degrees. Canvas Y grows downward,
                    // so a pointer straight below the centre gives 90. It is stored together with
                    // the current rotate angle from index 1.
                    startMouseAngle = Math.Atan2(mousePos.Y - elementCenter.Y, mousePos.X - elementCenter.X) * (180.0 / Math.PI);
                    initialAngle = ((RotateTransform)tg2.Children[1]).Angle;
                }
                else if (handle.Stroke == Brushes.Green && draggingElement is Canvas)
                {
                    currentAction = DragAction.MoveTail;
                }

                DrawingCanvas.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// The Tag pairs the polyline with the index of the vertex being dragged.
        /// </summary>
        private void PolyHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Ellipse handle && handle.Tag is Tuple<UIElement, int> tag)
            {
                SaveStateForUndo();
                draggingElement = tag.Item1;
                movingPointIndex = tag.Item2;
                currentAction = DragAction.MovePolylinePoint;

                Polyline poly = tag.Item1 as Polyline;
                Point mousePos = e.GetPosition(poly);
                // The offset is measured in the polyline's own coordinates, so the vertex keeps
                // its distance from the pointer instead of jumping onto it.
                clickOffset = new Point(mousePos.X - poly.Points[movingPointIndex].X, mousePos.Y - poly.Points[movingPointIndex].Y);

                DrawingCanvas.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Same as the polyline handler, but for a Polygon vertex.
        /// </summary>
        private void PolygonHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Ellipse handle && handle.Tag is Tuple<UIElement, int> tag)
            {
                SaveStateForUndo();
                draggingElement = tag.Item1;
                movingPointIndex = tag.Item2;
                currentAction = DragAction.MovePolygonPoint;

                Polygon poly = tag.Item1 as Polygon;
                Point mousePos = e.GetPosition(poly);
                clickOffset = new Point(mousePos.X - poly.Points[movingPointIndex].X, mousePos.Y - poly.Points[movingPointIndex].Y);

                DrawingCanvas.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// A line group is a Canvas whose first child is the polyline; the vertex offset is taken
        /// in that polyline's coordinates.
        /// </summary>
        private void LineGroupHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Ellipse handle && handle.Tag is Tuple<UIElement, int> tag)
            {
                SaveStateForUndo();
                draggingElement = tag.Item1;
                movingPointIndex = tag.Item2;
                currentAction = DragAction.MoveLinePoint;

                // The arrowhead polygon at index 1 is not read here.
                Canvas group = tag.Item1 as Canvas;
                Polyline poly = group.Children[0] as Polyline;
                Point mousePos = e.GetPosition(poly);
                clickOffset = new Point(mousePos.X - poly.Points[movingPointIndex].X, mousePos.Y - poly.Points[movingPointIndex].Y);

                DrawingCanvas.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// A right press on an element selects its top-level element so the context menu applies to
        /// it, unless a shape is being drawn or export or trim mode is on. An element already in
        /// the selection leaves the multi-selection unchanged.
        /// </summary>
        private void Element_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            UIElement el = sender as UIElement;
            if (el != null && currentRoad == null && currentPolygon == null && currentLineGroup == null && !isExportMode && !isTrimMode)
            {
                if (BgLockToggle.IsChecked == true && el is FrameworkElement fe && fe.Tag as string == "Background") return;
                UIElement topParent = GetTopLevelElement(el);
                if (topParent != null && !selectedElements.Contains(topParent)) { selectedElement = topParent; UpdateSelectionVisuals(); }
            }
        }

        /// <summary>
        /// A right press on the canvas either ends drawing or opens a menu. Each shape still in
        /// progress is finished in turn.
        /// </summary>
        private void DrawingCanvas_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            lastRightClickPoint = e.GetPosition(DrawingCanvas);
            bool wasDrawing = currentRoad != null || currentPolygon != null || currentLineGroup != null;

            Point mousePos = e.GetPosition(DrawingCanvas);

            if (currentRoad != null)
            {
                // The last point is the one that followed the pointer, so pinning it to the click
                // fixes the final vertex. Handlers are attached only now, so a half-drawn shape
                // does not react to presses.
                currentRoad.Points[currentRoad.Points.Count - 1] = mousePos;
                currentRoad.PreviewMouseLeftButtonDown += Element_PreviewMouseLeftButtonDown;
                currentRoad.PreviewMouseRightButtonDown += Element_PreviewMouseRightButtonDown;
                AttachContextMenu(currentRoad);
                selectedElement = null;
                currentRoad = null;
                UpdateSelectionVisuals();
                RefreshRoadBorders();
            }
            if (currentPolygon != null)
            {
                currentPolygon.Points[currentPolygon.Points.Count - 1] = mousePos;
                currentPolygon.PreviewMouseLeftButtonDown += Element_PreviewMouseLeftButtonDown;
                currentPolygon.PreviewMouseRightButtonDown += Element_PreviewMouseRightButtonDown;
                AttachContextMenu(currentPolygon);
                selectedElement = null;
                currentPolygon = null;
                UpdateSelectionVisuals();
            }
            if (currentLineGroup != null)
            {
                // The line group's polyline gets the same final vertex, and its arrow is re-aimed
                // at it before the transform is set up.
                currentLinePoly.Points[currentLinePoly.Points.Count - 1] = mousePos;
                if (currentLineArrow != null) UpdateArrowHead(currentLinePoly, currentLineArrow);
                SetupTransform(currentLineGroup);
                currentLineGroup.PreviewMouseLeftButtonDown += Element_PreviewMouseLeftButtonDown;
                currentLineGroup.PreviewMouseRightButtonDown += Element_PreviewMouseRightButtonDown;
                AttachContextMenu(currentLineGroup);
                selectedElement = null;
                currentLineGroup = null;
                currentLinePoly = null;
                currentLineArrow = null;
                UpdateSelectionVisuals();
            }

            if (wasDrawing)
            {
                // Marks the event handled, so the press that ends a drawing does not also open a
                // menu.
                isDrawingJustFinished = true;
                e.Handled = true; 
            }
            else if (e.OriginalSource == DrawingCanvas || (e.OriginalSource is Image img && img.Tag as string == "Background" && !img.IsHitTestVisible))
            {
                if (selectedElements.Count > 0)
                {
                    // Union starting from Rect.Empty gives the box around all selected elements. A
                    // press inside it opens the selection menu; a press outside clears the
                    // selection and falls through to the paste menu.
                    Rect bounds = Rect.Empty;
                    foreach (var el in selectedElements) bounds.Union(GetElementBounds(el));

                    if (bounds.Contains(lastRightClickPoint))
                    {
                        var menu = CreateContextMenuForSelection(null);
                        menu.IsOpen = true;
                        e.Handled = true;
                        return;
                    }
                    selectedElements.Clear();
                    UpdateSelectionVisuals();
                }

                ShowPasteMenu();
                e.Handled = true;
            }
        }

        private void ShowPasteMenu()
        {
            ContextMenu cm = new ContextMenu();

            MenuItem pasteItem = new MenuItem { Header = "貼り付け (ペースト)" };
            // Pasting uses the point captured at the right press, not where the pointer is when
            // the item is clicked.
            pasteItem.Click += (s, ev) => PasteElement(lastRightClickPoint);
            cm.Items.Add(pasteItem);

            cm.Items.Add(new Separator());

            MenuItem exportItem = new MenuItem { Header = "印刷 / PDFで保存" };
            exportItem.Click += (s, ev) => MessageBox.Show("【無料お試し版】では印刷できません。", "案内", MessageBoxButton.OK, MessageBoxImage.Information);
            cm.Items.Add(exportItem);

            cm.IsOpen = true;
        }

        private void DrawingCanvas_MouseRightButtonDown(object sender, MouseButtonEventArgs e) { }

        private void PrintCanvas()
        {
            isExportMode = true; currentAction = DragAction.ExportPrint; DrawingCanvas.Cursor = Cursors.Cross;
            MessageBox.Show("【無料お試し版】では印刷できません。", "案内", MessageBoxButton.OK, MessageBoxImage.Information);
        }

        /// <summary>
        /// Point-based shapes are moved by rewriting their coordinates; any other element is moved
        /// through Canvas.Left/Top, with NaN read as 0.
        /// </summary>
        private void ShiftElement(UIElement el, double dx, double dy)
        {
            if (el is Polyline poly) { ShiftPoints(poly.Points, dx, dy); }
            else if (el is Polygon pg) { ShiftPoints(pg.Points, dx, dy); }
            else if (el is Canvas cg && cg.Tag as string == "LineGroup")
            {
                // A line group's polyline and its arrow polygon are shifted together so the arrow
                // stays on the line end.
                if (cg.Children.Count > 0 && cg.Children[0] is Polyline p1) ShiftPoints(p1.Points, dx, dy);
                if (cg.Children.Count > 1 && cg.Children[1] is Polygon p2) ShiftPoints(p2.Points, dx, dy);
            }
            else
            {
                double left = double.IsNaN(Canvas.GetLeft(el)) ? 0 : Canvas.GetLeft(el);
                double top = double.IsNaN(Canvas.GetTop(el)) ? 0 : Canvas.GetTop(el);
                Canvas.SetLeft(el, left + dx); Canvas.SetTop(el, top + dy);
            }
        }

        private void ShiftPoints(PointCollection points, double dx, double dy)
        {
            // Point is a struct, so each entry is replaced with a new Point rather than edited in
            // place.
            for (int i = 0; i < points.Count; i++) points[i] = new Point(points[i].X + dx, points[i].Y + dy);
        }

        /// <summary>
        /// Inserts a vertex on the segment nearest the click. It works on a polyline, a polygon or
        /// a line group's polyline, and needs at least two points.
        /// </summary>
        private void AddVertexToShape(UIElement shape, Point clickPosCanvas)
        {
            PointCollection points = null;
            if (shape is Polyline poly) points = poly.Points;
            else if (shape is Polygon polygon) points = polygon.Points;
            else if (shape is Canvas group && group.Tag as string == "LineGroup" && group.Children.Count > 0 && group.Children[0] is Polyline lp) points = lp.Points;

            if (points == null || points.Count < 2) return;

            // The points live in the shape's local space, so the click is converted out of canvas
            // coordinates first.
            Point pt = DrawingCanvas.TranslatePoint(clickPosCanvas, shape);

            int insertIndex = -1;
            double minDist = double.MaxValue;
            Point bestPt = pt;

            int count = points.Count;
            // A polygon also has the closing segment from the last point back to the first,
            // reached through the modulo. With 4 points, a polygon checks 4 segments and a
            // polyline 3.
            int segCount = (shape is Polygon) ? count : count - 1;

            for (int i = 0; i < segCount; i++)
            {
                Point p1 = points[i];
                Point p2 = points[(i + 1) % count];
                Point closest;
                double d = GetDistancePointToSegment(pt, p1, p2, out closest);
                if (d < minDist)
                {
                    minDist = d;
                    // Inserting at i+1 puts the new vertex between points[i] and points[i+1]. On a
                    // polygon's closing segment (i = count-1) it is appended at the end.
                    insertIndex = i + 1;
                    bestPt = closest;
                }
            }

            // The nearest point must be under 50 units from the click, in shape coordinates;
            // otherwise a message is shown and nothing changes.
            if (minDist < 50)
            {
                SaveStateForUndo();
                points.Insert(insertIndex, bestPt);
                // The arrow is re-aimed because the new vertex may now be next to the end point.
                if (shape is Canvas cg && cg.Tag as string == "LineGroup" && cg.Children.Count > 1)
                {
                    UpdateArrowHead((Polyline)cg.Children[0], (Polygon)cg.Children[1]);
                }
                selectedElement = shape;
                UpdateSelectionVisuals();
                RefreshRoadBorders();
            }
            else
            {
                MessageBox.Show("線から遠すぎます。線の近くで右クリックして追加してください。");
            }
        }

        /// <summary>
        /// Projects pt onto the segment with t clamped to [0,1]; a zero-length segment gives the
        /// distance to p1. For example, p1 (0,0), p2 (10,0) and pt (4,3) give t = 0.4, closest
        /// (4,0) and distance 3.
        /// </summary>
        private double GetDistancePointToSegment(Point pt, Point p1, Point p2, out Point closest)
        {
            double dx = p2.X - p1.X;
            double dy = p2.Y - p1.Y;
            if ((dx == 0) && (dy == 0))
            {
                closest = p1;
                dx = pt.X - p1.X;
                dy = pt.Y - p1.Y;
                return Math.Sqrt(dx * dx + dy * dy);
            }

            double t = ((pt.X - p1.X) * dx + (pt.Y - p1.Y) * dy) / (dx * dx + dy * dy);
            if (t < 0)
            {
                closest = p1;
                dx = pt.X - p1.X; dy = pt.Y - p1.Y;
            }
            else if (t > 1)
            {
                closest = p2;
                dx = pt.X - p2.X; dy = pt.Y - p2.Y;
            }
            else
            {
                closest = new Point(p1.X + t * dx, p1.Y + t * dy);
                dx = pt.X - closest.X; dy = pt.Y - closest.Y;
            }
            return Math.Sqrt(dx * dx + dy * dy);
        }

        private void UpdateArrowHead(Polyline poly, Polygon arrow)
        {
            if (poly == null || arrow == null || poly.Points.Count < 2) return;
            Point endPt = poly.Points[poly.Points.Count - 1];
            Point startPt = poly.Points[poly.Points.Count - 2];

            // Walks backward to the first point more than 2 units from the end, so near-duplicate
            // trailing points do not set the arrow's direction. If there is none, the
            // second-to-last point is kept.
            for (int i = poly.Points.Count - 2; i >= 0; i--)
            {
                double d = Math.Sqrt(Math.Pow(endPt.X - poly.Points[i].X, 2) + Math.Pow(endPt.Y - poly.Points[i].Y, 2));
                if (d > 2) { startPt = poly.Points[i]; break; }
            }

            // No direction can be taken from two equal points, so the existing arrow shape is left
            // as it is.
            if (startPt.X == endPt.X && startPt.Y == endPt.Y) return;
            double angle = Math.Atan2(endPt.Y - startPt.Y, endPt.X - startPt.X);
            // The arrow grows with stroke thickness: thickness 2 gives 16. The two barbs sit 30
            // degrees either side of the line, behind the tip.
            double arrowSize = (poly.StrokeThickness * 3) + 10;
            Point p1 = new Point(endPt.X - arrowSize * Math.Cos(angle - Math.PI / 6), endPt.Y - arrowSize * Math.Sin(angle - Math.PI / 6));
            Point p2 = new Point(endPt.X - arrowSize * Math.Cos(angle + Math.PI / 6), endPt.Y - arrowSize * Math.Sin(angle + Math.PI / 6));

            arrow.Points.Clear();
            arrow.Points.Add(endPt); arrow.Points.Add(p1); arrow.Points.Add(p2);
        }

        private DoubleCollection GetDashArray(string lineType)
        {
            // Dash lengths are in units of stroke thickness. A line type not listed returns null,
            // which leaves the stroke solid.
            if (lineType == "破線" || lineType == "破線矢印") return new DoubleCollection { 4, 4 };
            if (lineType == "点線") return new DoubleCollection { 1, 2 };
            if (lineType == "一点鎖線") return new DoubleCollection { 4, 2, 1, 2 };
            return null;
        }

        /// <summary>
        /// Builds the group Handle_MouseLeftButtonDown reads by index: scale first, then rotate.
        /// The centred origin makes both act around the element's middle.
        /// </summary>
        private void SetupTransform(FrameworkElement element)
        {
            TransformGroup group = new TransformGroup();
            group.Children.Add(new ScaleTransform(1, 1));
            group.Children.Add(new RotateTransform(0));
            element.RenderTransform = group;
            element.RenderTransformOrigin = new Point(0.5, 0.5);
        }
    }
}
