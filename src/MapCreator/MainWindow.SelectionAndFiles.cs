/*
 * Draws the selection overlay, groups and ungroups map elements, and handles the project,
 * background-image and add-element commands. Selection state lives in selectedElements, and
 * UpdateSelectionVisuals rebuilds the whole overlay from that list after every change. The
 * road-border, selection, export and area-select overlays are ordinary children of DrawingCanvas.
 * They have to be put back after the canvas is cleared, and taken off before it is serialized.
 * Methods that change the map call SaveStateForUndo before changing anything, so each edit can be
 * undone as one step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MapCreator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the overlay from nothing on each call. It adds one child canvas per selected
        /// element, placed at that element's Canvas.Left/Top. Polylines, polygons and LineGroup
        /// canvases get one handle per vertex. Other framework elements get a dashed frame with
        /// resize and rotation handles, plus a tail handle for balloons. Each child copies its
        /// element's transform, so the handles follow rotation and scaling.
        /// </summary>
        private void UpdateSelectionVisuals()
        {
            // Without an overlay there is nothing to draw onto, so polylineHandles is left
            // unchanged too.
            if (selectionOverlay == null) return;
            selectionOverlay.Children.Clear();
            polylineHandles.Clear();

            if (selectedElements.Count == 0)
            {
                selectionOverlay.Visibility = Visibility.Collapsed;
                return;
            }

            selectionOverlay.Visibility = Visibility.Visible;

            // The overlay itself stays untransformed at the canvas origin; only each per-element
            // child carries the element's transform.
            selectionOverlay.RenderTransform = null;
            Canvas.SetLeft(selectionOverlay, 0);
            Canvas.SetTop(selectionOverlay, 0);

            foreach (var sel in selectedElements)
            {
                var selCanvas = new Canvas();

                // An unset Canvas.Left or Canvas.Top reads as NaN. It is treated as 0 so the
                // handles line up with an element drawn at the origin.
                double lx = double.IsNaN(Canvas.GetLeft(sel)) ? 0 : Canvas.GetLeft(sel);
                double ty = double.IsNaN(Canvas.GetTop(sel)) ? 0 : Canvas.GetTop(sel);

                Canvas.SetLeft(selCanvas, lx);
                Canvas.SetTop(selCanvas, ty);
                // The handle canvas takes the element's laid-out size, so a relative
                // RenderTransformOrigin such as the centre resolves to the same point on both.
                selCanvas.Width = sel.RenderSize.Width; selCanvas.Height = sel.RenderSize.Height;

                if (sel is Polyline poly)
                {
                    // The handle canvas gets a cloned transform, not the element's own instance; a
                    // null transform stays null through ?..
                    selCanvas.RenderTransform = sel.RenderTransform?.Clone();
                    selCanvas.RenderTransformOrigin = sel.RenderTransformOrigin;

                    // Each 16×16 handle is offset by half its size so that its centre sits on the
                    // vertex. For example, point (100,50) gives Left 92 and Top 42. Tag holds the
                    // shape and the vertex index for the drag handler.
                    for (int i = 0; i < poly.Points.Count; i++)
                    {
                        var handle = new Ellipse { Width = 16, Height = 16, Fill = Brushes.White, Stroke = Brushes.Red, StrokeThickness = 3, Cursor = Cursors.Cross };
                        handle.Tag = new Tuple<UIElement, int>(poly, i);
                        handle.MouseLeftButtonDown += PolyHandle_MouseLeftButtonDown;

                        Canvas.SetLeft(handle, poly.Points[i].X - 8);
                        Canvas.SetTop(handle, poly.Points[i].Y - 8);
                        selCanvas.Children.Add(handle);
                        polylineHandles.Add(handle);
                    }
                }
                else if (sel is Polygon pgon)
                {
                    selCanvas.RenderTransform = sel.RenderTransform?.Clone();
                    selCanvas.RenderTransformOrigin = sel.RenderTransformOrigin;

                    for (int i = 0; i < pgon.Points.Count; i++)
                    {
                        var handle = new Ellipse { Width = 16, Height = 16, Fill = Brushes.White, Stroke = Brushes.Red, StrokeThickness = 3, Cursor = Cursors.Cross };
                        handle.Tag = new Tuple<UIElement, int>(pgon, i);
                        handle.MouseLeftButtonDown += PolygonHandle_MouseLeftButtonDown;
                        // Copies the loop variable so that each right-click lambda removes its own
                        // vertex. A for-loop variable is shared by all closures, so without the
                        // copy every handler would see the final value of i.
                        int index = i;
                        handle.MouseRightButtonDown += (s, _) => {
                            // A vertex can be deleted only while more than two points remain;
                            // otherwise a message is shown. Rebuilding the overlay afterwards
                            // renumbers the handles to match the shortened point list.
                            if (pgon.Points.Count > 2)
                            {
                                SaveStateForUndo(); pgon.Points.RemoveAt(index); UpdateSelectionVisuals(); RefreshRoadBorders();
                            }
                            else MessageBox.Show("削除できません。（最低2点が必要です）");
                        };

                        Canvas.SetLeft(handle, pgon.Points[i].X - 8);
                        Canvas.SetTop(handle, pgon.Points[i].Y - 8);
                        selCanvas.Children.Add(handle);
                        polylineHandles.Add(handle);
                    }
                }
                else if (sel is Canvas grpCanvas && grpCanvas.Tag as string == "LineGroup")
                {
                    selCanvas.RenderTransform = sel.RenderTransform?.Clone();
                    selCanvas.RenderTransformOrigin = sel.RenderTransformOrigin;
                    // The group's vertices come from its first child, and only if that child is a
                    // Polyline. Otherwise the group gets an empty handle canvas.
                    Polyline? p = grpCanvas.Children.Count > 0 ? grpCanvas.Children[0] as Polyline : null;
                    if (p != null)
                    {
                        for (int i = 0; i < p.Points.Count; i++)
                        {
                            var handle = new Ellipse { Width = 16, Height = 16, Fill = Brushes.White, Stroke = Brushes.Red, StrokeThickness = 3, Cursor = Cursors.Cross };
                            // Tag names the group canvas, not the inner polyline, so the LineGroup
                            // handler receives the element that is actually selected.
                            handle.Tag = new Tuple<UIElement, int>(grpCanvas, i);
                            handle.MouseLeftButtonDown += LineGroupHandle_MouseLeftButtonDown;
                            int index = i;
                            handle.MouseRightButtonDown += (s, _) => {
                                if (p.Points.Count > 2)
                                {
                                    SaveStateForUndo(); p.Points.RemoveAt(index); UpdateSelectionVisuals(); RefreshRoadBorders();
                                }
                                else MessageBox.Show("削除できません。（最低2点が必要です）");
                            };

                            Canvas.SetLeft(handle, p.Points[i].X - 8);
                            Canvas.SetTop(handle, p.Points[i].Y - 8);
                            selCanvas.Children.Add(handle);
                            polylineHandles.Add(handle);
                        }
                    }
                }
                else if (sel is FrameworkElement fe)
                {
                    // Size comes from the explicit Width/Height first, then from a positive
                    // ActualWidth/ActualHeight, and finally from a 100×40 default. For example,
                    // Width NaN with ActualWidth 0 gives w = 100.
                    double w = !double.IsNaN(fe.Width) ? fe.Width : (fe.ActualWidth > 0 ? fe.ActualWidth : 100);
                    double h = !double.IsNaN(fe.Height) ? fe.Height : (fe.ActualHeight > 0 ? fe.ActualHeight : 40);

                    // 引き出し先（InnerCanvas）がサイズ0でも、補正機能で正しいサイズを取得
                    if (w == 0 && fe.DesiredSize.Width > 0) w = fe.DesiredSize.Width;
                    if (h == 0 && fe.DesiredSize.Height > 0) h = fe.DesiredSize.Height;

                    // Replaces the RenderSize set above, so that RenderTransformOrigin resolves
                    // against the same w and h the frame is drawn with.
                    selCanvas.Width = w;
                    selCanvas.Height = h;

                    selCanvas.RenderTransform = sel.RenderTransform?.Clone();
                    selCanvas.RenderTransformOrigin = sel.RenderTransformOrigin;

                    // Padding of 12 widens the frame by 6 on every side. For a 100×40 element, the
                    // dashed rectangle is 112×52 at (-6,-6). IsHitTestVisible is false, so clicks
                    // pass through to the element.
                    double pad = 12;
                    var dashRect = new Rectangle
                    {
                        Stroke = Brushes.DodgerBlue,
                        StrokeThickness = 2,
                        StrokeDashArray = new DoubleCollection { 4, 4 },
                        IsHitTestVisible = false,
                        Width = w + pad,
                        Height = h + pad
                    };
                    Canvas.SetLeft(dashRect, -pad / 2);
                    Canvas.SetTop(dashRect, -pad / 2);
                    selCanvas.Children.Add(dashRect);

                    // Resize handle centred on the frame's bottom-right corner; for 100×40 it is
                    // at (98,38). The resize, rotation and tail handles all carry the element in
                    // Tag and share Handle_MouseLeftButtonDown.
                    var handleSE = new Ellipse { Width = 16, Height = 16, Fill = Brushes.White, Stroke = Brushes.DodgerBlue, StrokeThickness = 3, Cursor = Cursors.SizeNS, Tag = sel };
                    Canvas.SetLeft(handleSE, w + pad / 2 - 8);
                    Canvas.SetTop(handleSE, h + pad / 2 - 8);
                    handleSE.MouseLeftButtonDown += Handle_MouseLeftButtonDown;
                    selCanvas.Children.Add(handleSE);

                    // Rotation handle centred horizontally, 25 units above the frame's top edge:
                    // Left = w/2 − 8, Top = −6 − 25 = −31.
                    var rotHandle = new Ellipse { Width = 16, Height = 16, Fill = Brushes.White, Stroke = Brushes.Orange, StrokeThickness = 3, Cursor = Cursors.Hand, Tag = sel };
                    Canvas.SetLeft(rotHandle, w / 2 - 8);
                    Canvas.SetTop(rotHandle, -pad / 2 - 25);
                    rotHandle.MouseLeftButtonDown += Handle_MouseLeftButtonDown;
                    selCanvas.Children.Add(rotHandle);

                    // A balloon canvas stores its tail tip in Tag as "x,y", parsed with invariant
                    // culture. If parsing fails, from a missing comma or a non-number, the error
                    // is swallowed: there is no tail handle, but the frame and the other handles
                    // stay.
                    if (fe is System.Windows.Controls.Canvas baseCanvas && baseCanvas.Tag != null && baseCanvas.Name.Contains("Balloon"))
                    {
                        try
                        {
                            string[] pts = baseCanvas.Tag.ToString()!.Split(',');
                            Point tailTip = new Point(double.Parse(pts[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(pts[1], System.Globalization.CultureInfo.InvariantCulture));

                            var handleTail = new Ellipse { Width = 16, Height = 16, Fill = Brushes.White, Stroke = Brushes.Green, StrokeThickness = 3, Cursor = Cursors.Cross, Tag = sel };
                            Canvas.SetLeft(handleTail, tailTip.X - 8);
                            Canvas.SetTop(handleTail, tailTip.Y - 8);
                            handleTail.MouseLeftButtonDown += Handle_MouseLeftButtonDown;
                            selCanvas.Children.Add(handleTail);
                        }
                        catch { }
                    }
                }

                selectionOverlay.Children.Add(selCanvas);
            }
        }

        /// <summary>
        /// A locked background (Tag "Background", not hit-testable) is removed from the selection
        /// first, and grouping needs at least two elements left. The group canvas covers the union
        /// of their bounds. Each element is shifted by minus the union's top-left so it stays where
        /// it appears. For example, with the union at (200,150), an element at (250,180) becomes
        /// (50,30) inside the group.
        /// </summary>
        private void GroupElements()
        {
            selectedElements.RemoveAll(el => el is FrameworkElement fe && fe.Tag as string == "Background" && fe.IsHitTestVisible == false);
            if (selectedElements.Count < 2) return;
            // The undo snapshot is taken after the early return, so an action that does nothing
            // pushes no state.
            SaveStateForUndo();

            Rect unionRect = Rect.Empty;
            foreach (var el in selectedElements) unionRect.Union(GetElementBounds(el));

            Canvas groupCanvas = new Canvas() { Tag = "Group", Width = unionRect.Width, Height = unionRect.Height, Background = Brushes.Transparent };
            Canvas.SetLeft(groupCanvas, unionRect.Left);
            Canvas.SetTop(groupCanvas, unionRect.Top);
            SetupTransform(groupCanvas);

            foreach (var el in selectedElements.ToList())
            {
                DrawingCanvas.Children.Remove(el);
                ShiftElement(el, -unionRect.Left, -unionRect.Top);
                groupCanvas.Children.Add(el);
            }
            DrawingCanvas.Children.Add(groupCanvas);

            // The group gets the same mouse handlers and context menu as other elements, so it can
            // be selected, dragged and right-clicked as one item.
            BringToFront(groupCanvas);
            groupCanvas.Cursor = Cursors.Hand;
            groupCanvas.PreviewMouseLeftButtonDown += Element_PreviewMouseLeftButtonDown;
            groupCanvas.PreviewMouseRightButtonDown += Element_PreviewMouseRightButtonDown;
            AttachContextMenu(groupCanvas);

            selectedElement = groupCanvas;
            UpdateSelectionVisuals();
            RefreshRoadBorders();
        }

        /// <summary>
        /// Acts only when exactly one selected element is a Canvas tagged "Group"; otherwise
        /// nothing happens. Each child is shifted back by the group's left/top, which reverses
        /// GroupElements. The children return to DrawingCanvas and become the new selection.
        /// </summary>
        private void UngroupElements()
        {
            if (selectedElements.Count == 1 && selectedElements[0] is Canvas groupCanvas && groupCanvas.Tag as string == "Group")
            {
                SaveStateForUndo();
                double gLeft = Canvas.GetLeft(groupCanvas); double gTop = Canvas.GetTop(groupCanvas);
                DrawingCanvas.Children.Remove(groupCanvas);

                selectedElements.Clear();
                // Takes a snapshot with ToList because the loop removes children from the group;
                // enumerating the live collection while changing it would throw.
                foreach (var el in groupCanvas.Children.Cast<UIElement>().ToList())
                {
                    groupCanvas.Children.Remove(el);
                    ShiftElement(el, gLeft, gTop);
                    DrawingCanvas.Children.Add(el);
                    selectedElements.Add(el);
                    if (el is FrameworkElement fe) AttachContextMenu(fe);
                }
                UpdateSelectionVisuals();
                RefreshRoadBorders();
            }
        }

        /// <summary>
        /// Stops if CheckModifiedAndCancel returns true. Clearing the children also removes the
        /// four overlays, so they are added back. The undo stack restarts from a snapshot of the
        /// empty map, and the zoom resets to 1.
        /// </summary>
        private void NewProject_Click(object sender, RoutedEventArgs e)
        {
            if (CheckModifiedAndCancel()) return;
            selectedElements.Clear(); UpdateSelectionVisuals();
            DrawingCanvas.Children.Clear(); DrawingCanvas.Children.Add(roadBorderOverlay); DrawingCanvas.Children.Add(selectionOverlay); DrawingCanvas.Children.Add(exportOverlay); DrawingCanvas.Children.Add(areaSelectOverlay);
            DrawingCanvas.Tag = null; currentFilePath = ""; undoStack.Clear(); SaveStateForUndo(); isModified = false;
            MapScaleTransform.ScaleX = 1.0; MapScaleTransform.ScaleY = 1.0;
            // Layout is updated first so that ActualWidth/ActualHeight are current before
            // centring. For example, a 4000-wide map in a 1000-wide viewport scrolls to 1500.
            MainScrollViewer.UpdateLayout();
            MainScrollViewer.ScrollToHorizontalOffset((MainMapArea.Width - MainScrollViewer.ActualWidth) / 2);
            MainScrollViewer.ScrollToVerticalOffset((MainMapArea.Height - MainScrollViewer.ActualHeight) / 2);
            RefreshRoadBorders();
        }

        /// <summary>
        /// Only shows a notice that saving is not available and returns false, so callers treat the
        /// project as unsaved.
        /// </summary>
        private bool SaveProject()
        {
            MessageBox.Show("【無料お試し版】では保存できません。", "案内", MessageBoxButton.OK, MessageBoxImage.Information);
            return false;
        }

        /// <summary>
        /// The chosen directory is remembered and settings are saved before writing. Returns
        /// PerformSave's result, or false if the dialog is cancelled.
        /// </summary>
        private bool SaveAsProject()
        {
            SaveFileDialog dlg = new SaveFileDialog { Filter = "XML Map Project (*.xml)|*.xml" };
            if (!string.IsNullOrEmpty(lastProjectDir) && System.IO.Directory.Exists(lastProjectDir)) dlg.InitialDirectory = lastProjectDir;
            if (dlg.ShowDialog() == true)
            {
                currentFilePath = dlg.FileName; lastProjectDir = System.IO.Path.GetDirectoryName(dlg.FileName); SaveSettings();
                return PerformSave(currentFilePath);
            }
            return false;
        }

        /// <summary>
        /// Clears the selection and removes every overlay so that GetSafeXaml serializes only map
        /// content. The scroll offsets and zoom are stored in DrawingCanvas.Tag as
        /// "horizontal,vertical,scale".
        /// </summary>
        private bool PerformSave(string path)
        {
            var savedItems = selectedElements.ToList();
            selectedElements.Clear(); UpdateSelectionVisuals();
            DrawingCanvas.Children.Remove(selectionOverlay); DrawingCanvas.Children.Remove(exportOverlay); DrawingCanvas.Children.Remove(areaSelectOverlay);
            DrawingCanvas.Children.Remove(roadBorderOverlay);

            DrawingCanvas.Tag = $"{MainScrollViewer.HorizontalOffset},{MainScrollViewer.VerticalOffset},{MapScaleTransform.ScaleX}";
            bool success = false;
            try
            {
                File.WriteAllText(path, GetSafeXaml(DrawingCanvas));
                // isModified is cleared only after a successful write. On an exception the user
                // sees the message and the method returns false.
                isModified = false; success = true; MessageBox.Show("保存しました。");
            }
            catch (Exception ex) { MessageBox.Show("保存に失敗しました。\n" + ex.Message); }
            finally
            {
                // Runs even when the write fails. The road-border overlay goes back at index 0,
                // beneath the content, and the other three are appended on top; then the earlier
                // selection is restored.
                DrawingCanvas.Children.Insert(0, roadBorderOverlay);
                DrawingCanvas.Children.Add(selectionOverlay); DrawingCanvas.Children.Add(exportOverlay); DrawingCanvas.Children.Add(areaSelectOverlay);
                foreach (var item in savedItems) selectedElements.Add(item);
                UpdateSelectionVisuals();
            }
            return success;
        }

        private void SaveProject_Click(object sender, RoutedEventArgs e) => MessageBox.Show("【無料お試し版】では保存できません。", "案内", MessageBoxButton.OK, MessageBoxImage.Information);
        private void SaveAsProject_Click(object sender, RoutedEventArgs e) => MessageBox.Show("【無料お試し版】では保存できません。", "案内", MessageBoxButton.OK, MessageBoxImage.Information);

        /// <summary>
        /// The directory and settings are saved before the file is read. If reading or restoring
        /// throws, a message is shown and currentFilePath, the undo stack and isModified are left
        /// unchanged.
        /// </summary>
        private void LoadProject_Click(object sender, RoutedEventArgs e)
        {
            if (CheckModifiedAndCancel()) return;
            OpenFileDialog dlg = new OpenFileDialog { Filter = "XML Map Project (*.xml)|*.xml" };
            if (!string.IsNullOrEmpty(lastProjectDir) && System.IO.Directory.Exists(lastProjectDir)) dlg.InitialDirectory = lastProjectDir;
            if (dlg.ShowDialog() == true)
            {
                try
                {
                    lastProjectDir = System.IO.Path.GetDirectoryName(dlg.FileName); SaveSettings();
                    RestoreCanvasFromXaml(File.ReadAllText(dlg.FileName));
                    currentFilePath = dlg.FileName; undoStack.Clear(); SaveStateForUndo(); isModified = false;
                }
                catch { MessageBox.Show("読み込みに失敗しました。"); }
            }
        }

        /// <summary>
        /// Takes an undo snapshot, then replaces the first image tagged "Background" with the new
        /// file at 60% opacity and Uniform stretch.
        /// </summary>
        private void LoadBackgroundImage_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog { Filter = "Image files (*.png;*.jpeg;*.jpg)|*.png;*.jpeg;*.jpg" };
            if (!string.IsNullOrEmpty(lastImageDir) && System.IO.Directory.Exists(lastImageDir)) dlg.InitialDirectory = lastImageDir;
            if (dlg.ShowDialog() == true)
            {
                lastImageDir = System.IO.Path.GetDirectoryName(dlg.FileName); SaveSettings(); SaveStateForUndo();
                var oldBg = DrawingCanvas.Children.OfType<Image>().FirstOrDefault(img => img.Tag as string == "Background");
                if (oldBg != null) DrawingCanvas.Children.Remove(oldBg);
                BitmapImage bmp = new BitmapImage(new Uri(dlg.FileName));
                Image bgImage = new Image { Source = bmp, Stretch = Stretch.Uniform, Opacity = 0.6, Tag = "Background" };
                SetupTransform(bgImage);
                // The image is centred on the middle of the visible viewport, divided by the zoom
                // to give canvas coordinates. Its Width and Height are in device-independent units.
                double cx = (MainScrollViewer.HorizontalOffset + (MainScrollViewer.ViewportWidth / 2)) / MapScaleTransform.ScaleX;
                double cy = (MainScrollViewer.VerticalOffset + (MainScrollViewer.ViewportHeight / 2)) / MapScaleTransform.ScaleY;
                // The image is centred on the viewport centre. For example, with a centre of
                // (500,400) in canvas units and an 800×600 bitmap, it lands at (100,100).
                Canvas.SetLeft(bgImage, cx - (bmp.Width / 2));
                Canvas.SetTop(bgImage, cy - (bmp.Height / 2));
                // A very low z-index keeps the background beneath every other element.
                Panel.SetZIndex(bgImage, -1000000);
                // When the lock toggle is checked, hit testing is turned off so clicks go through
                // to the elements above.
                bgImage.IsHitTestVisible = !(BgLockToggle.IsChecked ?? false);
                bgImage.Cursor = Cursors.Hand;
                bgImage.PreviewMouseLeftButtonDown += Element_PreviewMouseLeftButtonDown;
                bgImage.PreviewMouseRightButtonDown += Element_PreviewMouseRightButtonDown;
                AttachContextMenu(bgImage);
                DrawingCanvas.Children.Add(bgImage);
            }
        }

        /// <summary>
        /// Does nothing when there is no background; an unchecked or indeterminate toggle hides it.
        /// </summary>
        private void BgVisibleToggle_Click(object sender, RoutedEventArgs e)
        {
            var bgImage = DrawingCanvas.Children.OfType<Image>().FirstOrDefault(img => img.Tag as string == "Background");
            if (bgImage != null) bgImage.Visibility = (BgVisibleToggle.IsChecked ?? false) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Locking turns off hit testing and also removes the background from the current
        /// selection, so its handles disappear at once.
        /// </summary>
        private void BgLockToggle_Click(object sender, RoutedEventArgs e)
        {
            var bgImage = DrawingCanvas.Children.OfType<Image>().FirstOrDefault(img => img.Tag as string == "Background");
            if (bgImage != null)
            {
                bgImage.IsHitTestVisible = !(BgLockToggle.IsChecked ?? false);
                if ((BgLockToggle.IsChecked ?? false) && selectedElements.Contains(bgImage))
                {
                    selectedElements.Remove(bgImage); UpdateSelectionVisuals();
                }
            }
        }

        /// <summary>
        /// These add commands create nothing themselves; each only records its element kind by name
        /// through SetPendingAction.
        /// </summary>
        private void AddIcon_Click(object sender, RoutedEventArgs e)
        {
            SetPendingAction("Icon");
        }

        private void AddText_Click(object sender, RoutedEventArgs e)
        {
            SetPendingAction("Text");
        }

        private void AddCircle_Click(object sender, RoutedEventArgs e)
        {
            SetPendingAction("Circle");
        }

        private void AddOmission_Click(object sender, RoutedEventArgs e)
        {
            SetPendingAction("Omission");
        }
    }
}
