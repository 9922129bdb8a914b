/*
 * Turns fill-type and colour names picked in the UI into WPF brushes, changes the stacking order
 * of canvas elements, and builds the right-click menu for the current selection. GetShapeFillBrush
 * and GetShapeStrokeBrush map the same colour names, and both apply handlers read them from combo
 * boxes before setting brushes on the selected shapes. Every z-order helper finishes by putting
 * the selection, export and area-select overlays back on top. Each menu action that changes the
 * canvas calls SaveStateForUndo first, so the undo snapshot holds the state from before the
 * change.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Shapes;
using Microsoft.Win32;

namespace MapCreator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns a new brush for each call, except the shared transparent brush for "なし" or any
        /// fill type not listed here. Solid and semi-transparent fills keep the chosen colour's RGB
        /// but use alpha 100 or 50 out of 255. For example, red with "単色" gives ARGB (100,255,0,0).
        /// The pattern fills draw fully opaque lines or dots.
        /// </summary>
        private Brush GetShapeFillBrush(string fType, string cStr)
        {
            // Returning here skips the colour lookup, because an empty fill needs no colour.
            if (fType == "なし") return Brushes.Transparent;
            Color c = Colors.Black;
            // Any colour name not listed falls back to black.
            if (cStr == "赤") c = Colors.Red; else if (cStr == "青") c = Colors.DodgerBlue; else if (cStr == "緑") c = Colors.Green; else if (cStr == "白") c = Colors.White; else if (cStr == "黄") c = Colors.Yellow; else if (cStr == "ｵﾚﾝｼﾞ") c = Colors.Orange; else if (cStr == "灰") c = Colors.Gray;

            if (fType == "単色") return new SolidColorBrush(Color.FromArgb(100, c.R, c.G, c.B));
            if (fType == "半透明") return new SolidColorBrush(Color.FromArgb(50, c.R, c.G, c.B));
            if (fType == "斜線")
            {
                // Each pattern fills a 10x10 tile. Its first drawing is a transparent square
                // covering the whole tile, so the drawing's bounds match the tile. Without it, the
                // brush would stretch only the line's bounds to fill the viewport.
                DrawingGroup dg = new DrawingGroup();
                dg.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 10, 10))));
                // The stroke runs corner to corner, from bottom-left to top-right, so the tiles
                // join into continuous diagonals.
                dg.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(c), 1), Geometry.Parse("M 0,10 L 10,0")));
                DrawingBrush db = new DrawingBrush();
                // Absolute viewport units keep the pattern at a 10-unit spacing whatever the size
                // of the shape being filled.
                db.Viewport = new Rect(0, 0, 10, 10); db.ViewportUnits = BrushMappingMode.Absolute; db.TileMode = TileMode.Tile; db.Drawing = dg;
                return db;
            }
            // Both of these names give the same result: a 1.5-unit square in one corner of a 4x4
            // tile, which repeats as a grid of dots.
            if (fType == "網掛け" || fType == "網掛け(ドット)")
            {
                DrawingGroup dg = new DrawingGroup();
                dg.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 4, 4))));
                dg.Children.Add(new GeometryDrawing(new SolidColorBrush(c), null, new RectangleGeometry(new Rect(0, 0, 1.5, 1.5))));
                DrawingBrush db = new DrawingBrush();
                db.Viewport = new Rect(0, 0, 4, 4); db.ViewportUnits = BrushMappingMode.Absolute; db.TileMode = TileMode.Tile; db.Drawing = dg;
                return db;
            }
            if (fType == "横縞")
            {
                DrawingGroup dg = new DrawingGroup();
                dg.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 10, 10))));
                dg.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(c), 1), Geometry.Parse("M 0,5 L 10,5")));
                DrawingBrush db = new DrawingBrush();
                db.Viewport = new Rect(0, 0, 10, 10); db.ViewportUnits = BrushMappingMode.Absolute; db.TileMode = TileMode.Tile; db.Drawing = dg;
                return db;
            }
            if (fType == "縦縞")
            {
                DrawingGroup dg = new DrawingGroup();
                dg.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 10, 10))));
                dg.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(c), 1), Geometry.Parse("M 5,0 L 5,10")));
                DrawingBrush db = new DrawingBrush();
                db.Viewport = new Rect(0, 0, 10, 10); db.ViewportUnits = BrushMappingMode.Absolute; db.TileMode = TileMode.Tile; db.Drawing = dg;
                return db;
            }
            if (fType == "格子")
            {
                DrawingGroup dg = new DrawingGroup();
                dg.Children.Add(new GeometryDrawing(Brushes.Transparent, null, new RectangleGeometry(new Rect(0, 0, 10, 10))));
                dg.Children.Add(new GeometryDrawing(null, new Pen(new SolidColorBrush(c), 1), Geometry.Parse("M 0,5 L 10,5 M 5,0 L 5,10")));
                DrawingBrush db = new DrawingBrush();
                db.Viewport = new Rect(0, 0, 10, 10); db.ViewportUnits = BrushMappingMode.Absolute; db.TileMode = TileMode.Tile; db.Drawing = dg;
                return db;
            }
            // A fill type matching none of the names above ends up transparent, the same as "なし".
            return Brushes.Transparent;
        }

        /// <summary>
        /// Uses the same colour names as GetShapeFillBrush and also falls back to black, but
        /// returns shared, fully opaque brushes rather than new ones.
        /// </summary>
        private Brush GetShapeStrokeBrush(string cStr)
        {
            if (cStr == "赤") return Brushes.Red;
            if (cStr == "青") return Brushes.DodgerBlue;
            if (cStr == "緑") return Brushes.Green;
            if (cStr == "白") return Brushes.White;
            if (cStr == "ｵﾚﾝｼﾞ") return Brushes.Orange;
            if (cStr == "灰") return Brushes.Gray;
            if (cStr == "黄") return Brushes.Yellow;
            return Brushes.Black;
        }

        /// <summary>
        /// The new z-index is one above the highest among the element itself and every other child,
        /// leaving out the overlays and any element tagged "Background". For example, with others
        /// at 0, 3 and 5, the element gets 6. An element already at 7 goes to 8.
        /// </summary>
        private void BringToFront(UIElement element)
        {
            int maxZ = Panel.GetZIndex(element);
            foreach (UIElement child in DrawingCanvas.Children)
            { 
                if (child == selectionOverlay || child == exportOverlay || child == areaSelectOverlay || child == roadBorderOverlay || child == element) continue;
                if (child is FrameworkElement fe && fe.Tag as string == "Background") continue;
                maxZ = Math.Max(maxZ, Panel.GetZIndex(child));
            }
            // The overlays are set to int.MaxValue after every change, so they stay above anything
            // just raised.
            Panel.SetZIndex(element, maxZ + 1);
            Panel.SetZIndex(selectionOverlay, int.MaxValue); 
            Panel.SetZIndex(exportOverlay, int.MaxValue);
            Panel.SetZIndex(areaSelectOverlay, int.MaxValue);
        }

        /// <summary>
        /// Mirrors BringToFront. The element gets one below the lowest z-index among itself and the
        /// counted children. For example, with others at 2 and 4, the element gets 1.
        /// </summary>
        private void SendToBack(UIElement element)
        {
            int minZ = Panel.GetZIndex(element);
            foreach (UIElement child in DrawingCanvas.Children)
            { 
                if (child == selectionOverlay || child == exportOverlay || child == areaSelectOverlay || child == roadBorderOverlay || child == element) continue;
                if (child is FrameworkElement fe && fe.Tag as string == "Background") continue;
                minZ = Math.Min(minZ, Panel.GetZIndex(child));
            }
            Panel.SetZIndex(element, minZ - 1);
            Panel.SetZIndex(selectionOverlay, int.MaxValue); 
            Panel.SetZIndex(exportOverlay, int.MaxValue);
            Panel.SetZIndex(areaSelectOverlay, int.MaxValue);
        }

        /// <summary>
        /// Moves the z-index up by one only, without swapping with a neighbour. If another element
        /// already holds the new value, WPF draws the two in their order in Children.
        /// </summary>
        private void BringForward(UIElement element)
        {
            Panel.SetZIndex(element, Panel.GetZIndex(element) + 1);
            Panel.SetZIndex(selectionOverlay, int.MaxValue); 
            Panel.SetZIndex(exportOverlay, int.MaxValue);
            Panel.SetZIndex(areaSelectOverlay, int.MaxValue);
        }

        private void SendBackward(UIElement element)
        {
            Panel.SetZIndex(element, Panel.GetZIndex(element) - 1);
            Panel.SetZIndex(selectionOverlay, int.MaxValue); 
            Panel.SetZIndex(exportOverlay, int.MaxValue);
            Panel.SetZIndex(areaSelectOverlay, int.MaxValue);
        }

        /// <summary>
        /// Builds a new menu for each opening, so its items reflect the selection and the last
        /// right-click point at that moment. A non-null singleElement enables the trim, vertex and
        /// copy items. Group, ungroup, z-order and delete depend only on selectedElements.
        /// </summary>
        private ContextMenu CreateContextMenuForSelection(FrameworkElement? singleElement = null)
        {
            ContextMenu menu = new ContextMenu();

            if (singleElement is Image singleImg && (singleImg.Tag as string) != "Background")
            {
                MenuItem trimMi = new MenuItem { Header = "トリミング (ドラッグで範囲指定)" };
                trimMi.Click += ((object s, RoutedEventArgs ev) => {
                    // Only puts the canvas into trim mode and stores the target. The crop itself
                    // happens when the user drags afterwards.
                    isTrimMode = true;
                    trimTarget = singleElement;
                    this.DrawingCanvas.Cursor = Cursors.Cross;
                    MessageBox.Show("残したい範囲をドラッグしてください。");
                });
                menu.Items.Add(trimMi);
                menu.Items.Add(new Separator());
            }

            if (selectedElements.Count > 1)
            {
                MenuItem groupMi = new MenuItem { Header = "グループ化 (Ctrl+G)" };
                groupMi.Click += ((object s, RoutedEventArgs ev) => GroupElements());
                menu.Items.Add(groupMi);
                menu.Items.Add(new Separator());
            }
            else if (selectedElements.Count == 1 && selectedElements[0] is Canvas c && c.Tag as string == "Group")
            {
                MenuItem ungroupMi = new MenuItem { Header = "グループ解除 (Ctrl+Shift+G)" };
                ungroupMi.Click += ((object s, RoutedEventArgs ev) => UngroupElements());
                menu.Items.Add(ungroupMi);
                menu.Items.Add(new Separator());
            }

            // Vertices can only be added to polylines, polygons and line groups. The click uses
            // lastRightClickPoint, so the vertex goes near where the menu was opened.
            if (selectedElements.Count == 1 && (singleElement is Polyline || singleElement is Polygon || (singleElement is Canvas maybeLineGroup && maybeLineGroup.Tag as string == "LineGroup")))
            {
                MenuItem addVerMi = new MenuItem { Header = "この付近に頂点を追加" };
                addVerMi.Click += ((object s, RoutedEventArgs ev) => {
                    AddVertexToShape(singleElement!, lastRightClickPoint);
                });
                menu.Items.Add(addVerMi);
                menu.Items.Add(new Separator());
            }

            // A background image is never offered for copy or duplication.
            if (selectedElements.Count == 1 && singleElement != null && !(singleElement is Image imgCheck && imgCheck.Tag as string == "Background"))
            {
                MenuItem copyMi = new MenuItem { Header = "コピー" };
                copyMi.Click += ((object s, RoutedEventArgs ev) => {
                    // Copy only stores the XAML in clipboardXaml and places nothing.
                    clipboardXaml = GetSafeXaml(singleElement);
                });
                
                MenuItem duplicateMi = new MenuItem { Header = "複製 (コピーして配置)" };
                duplicateMi.Click += ((object s, RoutedEventArgs ev) => {
                    clipboardXaml = GetSafeXaml(singleElement);
                    // The duplicate is pasted 30 units right and down of the source so the two do
                    // not overlap exactly. PasteElement puts a road, line or area's first point on
                    // the given point and centres every other part on it.
                    Point refPt;
                    // For example, a polyline starting at (100,50) pastes at (130,80). Another
                    // element with bounds (10,20,40,60) has its centre at (30,50), so it pastes at
                    // (60,80).
                    if (singleElement is Polyline dupPl) refPt = dupPl.Points[0];
                    else if (singleElement is Polygon dupPg) refPt = dupPg.Points[0];
                    else if (singleElement is Canvas dupCv && dupCv.Tag as string == "LineGroup" && dupCv.Children[0] is Polyline dupLp) refPt = dupLp.Points[0];
                    else { Rect b = GetElementBounds(singleElement); refPt = new Point(b.X + b.Width / 2, b.Y + b.Height / 2); }
                    PasteElement(new Point(refPt.X + 30, refPt.Y + 30));
                });

                menu.Items.Add(copyMi);
                menu.Items.Add(duplicateMi);
                menu.Items.Add(new Separator());
            }

            MenuItem front = new MenuItem { Header = "最前面へ移動" };
            front.Click += ((object s, RoutedEventArgs ev) => {
                // The snapshot is taken once before the loop, so one undo reverses the reorder for
                // the whole selection.
                SaveStateForUndo();
                foreach(var el in selectedElements) BringToFront(el);
                // Road borders are refreshed after every reorder and after a delete.
                RefreshRoadBorders();
            });

            MenuItem forward = new MenuItem { Header = "前面へ移動" };
            forward.Click += ((object s, RoutedEventArgs ev) => {
                SaveStateForUndo();
                foreach(var el in selectedElements) BringForward(el);
                RefreshRoadBorders();
            });

            MenuItem backward = new MenuItem { Header = "背面へ移動" };
            backward.Click += ((object s, RoutedEventArgs ev) => {
                SaveStateForUndo();
                foreach(var el in selectedElements) SendBackward(el);
                RefreshRoadBorders();
            });

            MenuItem back = new MenuItem { Header = "最背面へ移動" };
            back.Click += ((object s, RoutedEventArgs ev) => {
                SaveStateForUndo();
                foreach(var el in selectedElements) SendToBack(el);
                RefreshRoadBorders();
            });

            MenuItem delete = new MenuItem { Header = "削除" };
            delete.Click += ((object s, RoutedEventArgs ev) => {
                SaveStateForUndo();
                // Deletion removes elements only from DrawingCanvas.Children. Elements held
                // somewhere else, such as inside a group, are not removed.
                foreach(var el in selectedElements) DrawingCanvas.Children.Remove(el);
                // The selection is emptied and redrawn so the selection overlay no longer marks
                // elements that were removed.
                selectedElements.Clear(); UpdateSelectionVisuals();
                RefreshRoadBorders();
            });

            menu.Items.Add(front); menu.Items.Add(forward); menu.Items.Add(backward); menu.Items.Add(back);
            menu.Items.Add(new Separator()); menu.Items.Add(delete);
            return menu;
        }

        /// <summary>
        /// Removing the handler before adding it means repeated calls for the same element leave
        /// exactly one subscription. Clearing ContextMenu stops any fixed menu from showing in
        /// place of the one built by the handler.
        /// </summary>
        private void AttachContextMenu(FrameworkElement element)
        {
            element.ContextMenu = null;
            element.ContextMenuOpening -= Element_ContextMenuOpening;
            element.ContextMenuOpening += Element_ContextMenuOpening;
        }

        private void Element_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The first right-click after a drawing finishes is swallowed, so it ends the drawing
            // without also opening a menu.
            if (isDrawingJustFinished) { isDrawingJustFinished = false; e.Handled = true; return; }
            if (!(sender is FrameworkElement target)) return;
            
            // A background image that has hit testing turned off gets no menu at all.
            if (target is Image img && img.Tag as string == "Background" && !img.IsHitTestVisible)
            {
                e.Handled = true;
                return;
            }

            // With zero or several elements selected, the target is not passed in, so the
            // single-element items are left out.
            FrameworkElement? singleEl = selectedElements.Count == 1 ? target : null;
            ContextMenu dynamicMenu = CreateContextMenuForSelection(singleEl);
            // The menu is opened by hand and the event marked handled, so WPF does not go on to
            // open a menu of its own.
            dynamicMenu.IsOpen = true;
            e.Handled = true; 
        }

        /// <summary>
        /// Only polygons, and ellipses whose Tag starts with "ShapeFill:", are changed. Other
        /// selected elements are skipped, but one undo snapshot is still taken first. Each shape
        /// combo needs a selection, and the thickness text must parse as a number, or double.Parse
        /// throws.
        /// </summary>
        private void ApplyShapeSettings_Click(object sender, RoutedEventArgs e)
        {
            if (selectedElements.Count == 0) return;
            SaveStateForUndo();
            foreach (var el in selectedElements)
            {
                if (el is Polygon poly)
                {
                    string fType = ((ShapeFillCombo.SelectedItem as ComboBoxItem)?.Content as string)!;
                    string cStr = ((ShapeFillColorCombo.SelectedItem as ComboBoxItem)?.Content as string)!;
                    string scStr = ((ShapeStrokeColorCombo.SelectedItem as ComboBoxItem)?.Content as string)!;
                    double thickness = double.Parse(((ShapeThicknessCombo.SelectedItem as ComboBoxItem)?.Content as string)!);
                    string lType = ((ShapeLineTypeCombo.SelectedItem as ComboBoxItem)?.Content as string)!;
                    DoubleCollection? dashArray = GetDashArray(lType);
                    
                    poly.Fill = GetShapeFillBrush(fType, cStr);
                    poly.Stroke = GetShapeStrokeBrush(scStr);
                    poly.StrokeThickness = thickness;
                    poly.StrokeDashArray = dashArray;
                    // The Tag is rewritten to record the fill type and fill colour, for example
                    // "ShapeFill:斜線:赤". A polygon's earlier Tag is replaced whatever it held.
                    poly.Tag = $"ShapeFill:{fType}:{cStr}"; 
                }
                else if (el is Ellipse ell && ell.Tag as string != null && ((string)ell.Tag).StartsWith("ShapeFill:"))
                {
                    string fType = ((ShapeFillCombo.SelectedItem as ComboBoxItem)?.Content as string)!;
                    string cStr = ((ShapeFillColorCombo.SelectedItem as ComboBoxItem)?.Content as string)!;
                    string scStr = ((ShapeStrokeColorCombo.SelectedItem as ComboBoxItem)?.Content as string)!;
                    double thickness = double.Parse(((ShapeThicknessCombo.SelectedItem as ComboBoxItem)?.Content as string)!);
                    string lType = ((ShapeLineTypeCombo.SelectedItem as ComboBoxItem)?.Content as string)!;
                    DoubleCollection? dashArray = GetDashArray(lType);

                    ell.Fill = GetShapeFillBrush(fType, cStr);
                    ell.Stroke = GetShapeStrokeBrush(scStr);
                    ell.StrokeThickness = thickness;
                    ell.StrokeDashArray = dashArray;
                    ell.Tag = $"ShapeFill:{fType}:{cStr}";
                }
            }
            UpdateSelectionVisuals();
        }

        /// <summary>
        /// Applies to canvases tagged "LineGroup". Child 0 is the polyline. An optional child 1
        /// polygon is the arrowhead, and it is added, removed or recoloured so it matches the
        /// chosen line type.
        /// </summary>
        private void ApplyLineSettings_Click(object sender, RoutedEventArgs e)
        {
            if (selectedElements.Count == 0) return;
            SaveStateForUndo();
            foreach (var el in selectedElements)
            {
                if (el is Canvas line && line.Tag as string == "LineGroup")
                {
                    double thickness = double.Parse(((ComboBoxItem)LineThicknessCombo.SelectedItem).Content.ToString());
                    string color = ((ComboBoxItem)LineColorCombo.SelectedItem).Content.ToString();
                    Brush colorBrush = GetShapeStrokeBrush(color);
                    string lType = ((ComboBoxItem)LineTypeCombo.SelectedItem).Content.ToString();
                    DoubleCollection? dashArray = GetDashArray(lType);

                    if (line.Children[0] is Polyline pl)
                    {
                        pl.Stroke = colorBrush;
                        pl.StrokeThickness = thickness;
                        pl.StrokeDashArray = dashArray;
                    }
                    
                    bool hasArrow = line.Children.Count > 1 && line.Children[1] is Polygon;
                    // Only these two line types carry an arrowhead, and any other type removes an
                    // existing one.
                    bool wantArrow = lType == "矢印線" || lType == "破線矢印";

                    if (!hasArrow && wantArrow)
                    {
                        Polygon arrowHead = new Polygon { Fill = colorBrush };
                        line.Children.Add(arrowHead);
                        // The arrowhead is added before UpdateArrowHead is called, which places it
                        // using the polyline's points.
                        UpdateArrowHead(line.Children[0] as Polyline, arrowHead);
                    }
                    else if (hasArrow && !wantArrow)
                    {
                        line.Children.RemoveAt(1);
                    }
                    else if (hasArrow && wantArrow)
                    {
                        ((Polygon)line.Children[1]).Fill = colorBrush;
                        // An arrowhead that is kept gets the new colour and is placed again, so it
                        // follows the current line.
                        UpdateArrowHead(line.Children[0] as Polyline, line.Children[1] as Polygon);
                    }
                }
            }
            UpdateSelectionVisuals();
        }
    }
}
