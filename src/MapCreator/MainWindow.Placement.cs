/*
 * Places new parts onto DrawingCanvas and handles the canvas left-button press that starts
 * placement, pasting or area selection. A toolbar action arms pendingAction through
 * SetPendingAction, and the next press on the canvas consumes it: it saves an undo snapshot,
 * builds the part in one of the Add*At methods, and hands it to PlaceElement, which wires mouse
 * events and the context menu, centres the part on the click, brings it to the front and selects
 * it. Pasting rebuilds a part from clipboardXaml and either centres it the same way or, for
 * line-like parts, moves their points to the click. Circles are the exception: the press creates a
 * zero-size ellipse and captures the mouse, so the size comes from the drag.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Windows.Markup;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using System.Text.RegularExpressions;

namespace MapCreator
{
    public partial class MainWindow : Window
    {
        private void AddImage_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog() { Filter = "Image files|*.png;*.jpg;*.jpeg" };
            // The remembered folder is used only if it still exists, so a deleted folder falls
            // back to the dialog's default instead of failing.
            if (!string.IsNullOrEmpty(lastImageDir) && Directory.Exists(lastImageDir)) dlg.InitialDirectory = lastImageDir;

            if (dlg.ShowDialog() == true)
            {
                // The folder is saved at once so the next dialog opens there even in a later
                // session; the file itself is only stored and the "Image" action armed, and the
                // image appears on the next canvas click.
                lastImageDir = System.IO.Path.GetDirectoryName(dlg.FileName);
                SaveSettings();
                pendingImageUri = dlg.FileName;
                SetPendingAction("Image");
            }
        }

        /// <summary>
        /// Turning the three drawing toggles off is needed because the press handler treats a click
        /// as area selection only when pendingAction is empty and no toggle is checked, and
        /// placement must not compete with a drawing mode.
        /// </summary>
        private void SetPendingAction(string action)
        {
            pendingAction = action;
            DrawingCanvas.Cursor = System.Windows.Input.Cursors.Cross;
            DrawRoadToggle.IsChecked = false;
            DrawLineToggle.IsChecked = false;
            DrawPolygonToggle.IsChecked = false;
        }

        // テキスト追加用メソッド
        private void AddTextAt(Point pos)
        {
            // 空文字ではなくプレースホルダー文字を渡す
            FrameworkElement textElement = CreateTextElement("テキストを入力");
            // The element has to be placed before FindTextBox is called. Focus and select-all are
            // deferred to ContextIdle so they run after the current mouse press and layout finish;
            // the placeholder text is then selected, and the first keystroke replaces it.
            PlaceElement(textElement, pos);
            TextBox tb = FindTextBox(textElement);
            if (tb != null)
            {
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    tb.Focus();
                    tb.SelectAll();
                }), DispatcherPriority.ContextIdle);
            }
        }

        private void ExportImage_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.MessageBox.Show("【無料お試し版】では画像を出力できません。", "案内", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
        }

        // 丸図形の配置メソッド
        private void AddCircleAt(Point pos)
        {
            // 色設定とポップアップを反映
            string fillType = ((ComboBoxItem)ShapeFillCombo.SelectedItem).Content.ToString();
            // Each cast assumes the combo box has a selected ComboBoxItem, and the thickness text
            // must parse as a number under the current culture; otherwise this throws.
            string fillColorName = ((ComboBoxItem)ShapeFillColorCombo.SelectedItem).Content.ToString();
            string strokeColorName = ((ComboBoxItem)ShapeStrokeColorCombo.SelectedItem).Content.ToString();
            double thickness = double.Parse(((ComboBoxItem)ShapeThicknessCombo.SelectedItem).Content.ToString());
            string lineType = ((ComboBoxItem)ShapeLineTypeCombo.SelectedItem).Content.ToString();
            System.Windows.Media.DoubleCollection dashes = GetDashArray(lineType);

            Ellipse el = new Ellipse
            {
                Width = 100,
                Height = 100,
                // テーマを見て色を取得
                Fill = GetShapeFillBrush(fillType, fillColorName),
                Stroke = GetShapeStrokeBrush(strokeColorName),
                StrokeThickness = thickness,
                StrokeDashArray = dashes
            };

            // テーマ切り替え時用の目印（Tag）をつける
            el.Tag = "ShapeFill:" + fillType + ":" + fillColorName;

            // The circle gets the same transform setup and the same Tag format as the drag-drawn
            // circle in the press handler, so both paths produce parts that are handled alike.
            SetupTransform(el);
            PlaceElement(el, pos);
        }

        private void AddIconAt(Point pos)
        {
            // Builds a fixed 80x30 light-gray rounded badge with three 15-pixel dots in blue,
            // yellow and red; the explicit size is what PlaceElement measures to centre it.
            Border border = new Border { Background = System.Windows.Media.Brushes.LightGray, CornerRadius = new CornerRadius(5), Padding = new Thickness(4) };
            StackPanel panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            panel.Children.Add(new Ellipse { Width = 15, Height = 15, Fill = System.Windows.Media.Brushes.DodgerBlue, Margin = new Thickness(3, 0, 3, 0) });
            panel.Children.Add(new Ellipse { Width = 15, Height = 15, Fill = System.Windows.Media.Brushes.Yellow, Margin = new Thickness(3, 0, 3, 0) });
            panel.Children.Add(new Ellipse { Width = 15, Height = 15, Fill = System.Windows.Media.Brushes.Red, Margin = new Thickness(3, 0, 3, 0) });

            border.Child = panel; border.Width = 80; border.Height = 30;
            SetupTransform(border);
            PlaceElement(border, pos);
        }

        private void AddOmissionAt(Point pos)
        {
            // The white band is added to the wrapper before the two waves, so it is drawn
            // underneath them and hides whatever lies between the two wavy strokes, which run 20
            // units apart.
            System.Windows.Shapes.Path waveFill = new System.Windows.Shapes.Path
            {
                Fill = System.Windows.Media.Brushes.White, // 省略符の背景色（白）
                Stroke = System.Windows.Media.Brushes.Transparent,
                Data = Geometry.Parse("M 0,20 Q 15,5 30,20 T 60,20 L 60,40 Q 45,55 30,40 T 0,40 Z")
            };
            System.Windows.Shapes.Path wave1 = new System.Windows.Shapes.Path
            {
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 3,
                StrokeStartLineCap = PenLineCap.Round, // 端を丸く滑らかにする
                StrokeEndLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M 0,20 Q 15,5 30,20 T 60,20")
            };
            System.Windows.Shapes.Path wave2 = new System.Windows.Shapes.Path
            {
                Stroke = System.Windows.Media.Brushes.Black,
                StrokeThickness = 3,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M 0,40 Q 15,25 30,40 T 60,40")
            };

            // The wrapper's fixed 60x60 size gives PlaceElement a measurable size, so the symbol
            // is centred on the click.
            var wrapper = new Canvas { Width = 60, Height = 60 };
            wrapper.Children.Add(waveFill);
            wrapper.Children.Add(wave1);
            wrapper.Children.Add(wave2);

            SetupTransform(wrapper);
            PlaceElement(wrapper, pos);
        }

        // 画像の配置メソッド
        private void AddImageAt(Point pos, string uri)
        {
            // Any exception while building or placing the image ends with the load-failure message
            // instead of propagating; Uniform stretch keeps the picture's aspect ratio inside the
            // 300x300 box.
            try
            {
                Image img = new Image
                {
                    Source = new BitmapImage(new Uri(uri)),
                    Stretch = Stretch.Uniform,
                    Width = 300,
                    Height = 300
                };
                SetupTransform(img);
                PlaceElement(img, pos);
            }
            catch { System.Windows.MessageBox.Show("画像の読み込みに失敗しました。"); }
        }

        // パーツの最前面配置メソッド
        private void PlaceElement(FrameworkElement element, Point pos)
        {
            // Handlers and the context menu are attached before the element joins the canvas, so
            // it can be clicked as soon as it appears.
            element.Cursor = Cursors.Hand;
            element.PreviewMouseLeftButtonDown += Element_PreviewMouseLeftButtonDown;
            element.PreviewMouseRightButtonDown += Element_PreviewMouseRightButtonDown;
            AttachContextMenu(element);

            // Measuring with unlimited space gives a DesiredSize before the element is in the
            // visual tree; a zero size falls back to 100x40. For example, a 300x300 image placed
            // at (500,400) gets Left 350 and Top 250, which centres it on the click.
            element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double w = element.DesiredSize.Width > 0 ? element.DesiredSize.Width : 100;
            double h = element.DesiredSize.Height > 0 ? element.DesiredSize.Height : 40;

            Canvas.SetLeft(element, pos.X - w / 2);
            Canvas.SetTop(element, pos.Y - h / 2);

            DrawingCanvas.Children.Add(element);

            // 配置した瞬間にレイアウト（内部サイズ）を確定させる
            element.UpdateLayout();

            BringToFront(element);

            // The new part becomes the single selected element, and the selection visuals are
            // redrawn to show it.
            selectedElement = element;
            UpdateSelectionVisuals();
        }

        private void PasteElement(Point pos)
        {
            // An empty clipboard is ignored silently; any failure after this point is caught at
            // the end and reported with the exception text.
            if (string.IsNullOrEmpty(clipboardXaml)) return;
            try
            {
                SaveStateForUndo();

                // Element names are stripped from the copied XAML before parsing, so a pasted part
                // never brings a Name attribute that could clash with one already on the canvas;
                // this runs before any type checks below. A balloon keeps its direction prefix with
                // a new GUID, because the balloon branch below and its tail rely on that name.
                string cleanXaml = Regex.Replace(clipboardXaml, "Name=\"(Balloon(?:Up|Down)_)?[^\"]*\"", m => m.Groups[1].Success ? $"Name=\"{m.Groups[1].Value}{Guid.NewGuid():N}\"" : "");
                // A root element that is not a UIElement throws here and is reported by the catch;
                // a root that is not a FrameworkElement is parsed but never added.
                UIElement e = (UIElement)XamlReader.Parse(cleanXaml);
                if (e is FrameworkElement fe)
                {
                    // Parsed XAML carries no event handlers, so each kind of text-bearing part
                    // gets its handlers attached again here.
                    RestoreShapeFills(fe);
                    // パーツに合わせて適切なイベントを付与
                    if (fe is Border b && b.Child is TextBox txt)
                    {
                        AttachTextBoxEvents(txt);
                    }
                    else if (fe is Canvas bl && bl.Tag != null && bl.Name.Contains("Balloon"))
                    {
                        TextBox t = FindTextBox(bl);
                        if (t != null)
                        {
                            t.SizeChanged += Balloon_SizeChanged;
                            AttachTextBoxEvents(t);
                        }
                    }
                    else if (fe is TextBox txt2)
                    {
                        AttachTextBoxEvents(txt2);
                    }
                    // Any other kind of RenderTransform is replaced by SetupTransform so that
                    // every pasted part has a TransformGroup.
                    if (fe.RenderTransform == null || !(fe.RenderTransform is TransformGroup)) SetupTransform(fe);

                    // Polylines, Polygons and Canvases tagged "LineGroup" hold absolute point
                    // coordinates, so they skip PlaceElement's centring and instead get the same
                    // wiring as PlaceElement with their points moved.
                    if (fe is Polyline || fe is Polygon || (fe is Canvas cvL && cvL.Tag as string == "LineGroup"))
                    {
                        fe.Cursor = Cursors.Hand;
                        fe.PreviewMouseLeftButtonDown += Element_PreviewMouseLeftButtonDown;
                        fe.PreviewMouseRightButtonDown += Element_PreviewMouseRightButtonDown;
                        AttachContextMenu(fe);

                        double dx = 0, dy = 0;
                        // The offset moves the first point onto the click. If the first point is
                        // (10,20) and the click is (110,70), dx=100 and dy=50 are added to every
                        // point.
                        if (fe is Polyline pl && pl.Points.Count > 0) { dx = pos.X - pl.Points[0].X; dy = pos.Y - pl.Points[0].Y; ShiftPoints(pl.Points, dx, dy); }
                        else if (fe is Polygon pg && pg.Points.Count > 0) { dx = pos.X - pg.Points[0].X; dy = pos.Y - pg.Points[0].Y; ShiftPoints(pg.Points, dx, dy); }
                        else if (fe is Canvas cvPaste)
                        {
                            // In a LineGroup, the first child's polyline sets the offset, and the
                            // polygon in the second child moves by the same amount; if the first
                            // child is not a polyline with points, the offset stays 0 and nothing
                            // moves.
                            if (cvPaste.Children.Count > 0 && cvPaste.Children[0] is Polyline pline && pline.Points.Count > 0)
                            {
                                dx = pos.X - pline.Points[0].X; dy = pos.Y - pline.Points[0].Y;
                                ShiftPoints(pline.Points, dx, dy);
                            }
                            if (cvPaste.Children.Count > 1 && cvPaste.Children[1] is Polygon pgon)
                            {
                                ShiftPoints(pgon.Points, dx, dy);
                            }
                        }

                        DrawingCanvas.Children.Add(fe);
                        BringToFront(fe);
                        selectedElement = fe;
                        UpdateSelectionVisuals();
                        // Road borders are refreshed after a line-like paste.
                        RefreshRoadBorders();
                    }
                    else
                    {
                        // Any other part is centred on the click by its measured size.
                        PlaceElement(fe, pos);
                    }
                }
            }
            catch (Exception ex) { System.Windows.MessageBox.Show("貼り付けに失敗しました。\n" + ex.Message); }
        }

        private void DrawingCanvas_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // This flag is cleared on every press, before any early return.
            isDrawingJustFinished = false;

            // Export and trim modes ignore canvas presses here.
            if (isExportMode || isTrimMode) return;

            // A press counts as hitting empty background when it lands on the canvas itself or on
            // the non-hit-testable image tagged "Background".
            if (e.OriginalSource == DrawingCanvas || (e.OriginalSource is Image img && img.Tag as string == "Background" && !img.IsHitTestVisible))
            {
                if (pendingAction == "" && DrawRoadToggle.IsChecked != true && DrawPolygonToggle.IsChecked != true && DrawLineToggle.IsChecked != true)
                {
                    // Ctrl on empty background returns at once, keeping the current
                    // multi-selection, and leaves the event unhandled.
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control)) return;

                    selectedElements.Clear();
                    UpdateSelectionVisuals();

                    // exportStartPoint serves as the drag anchor both for area selection and for
                    // the circle drag.
                    exportStartPoint = e.GetPosition(DrawingCanvas);
                    currentAction = DragAction.SelectArea;

                    areaSelectOverlay.Visibility = Visibility.Visible;
                    Canvas.SetLeft(areaSelectOverlay, exportStartPoint.X);
                    Canvas.SetTop(areaSelectOverlay, exportStartPoint.Y);
                    areaSelectOverlay.Width = 0;
                    areaSelectOverlay.Height = 0;

                    // Capturing the mouse keeps move and release events coming to the canvas even
                    // when the pointer leaves it, and marking the event handled stops further
                    // handling of this press.
                    DrawingCanvas.CaptureMouse();
                    e.Handled = true;
                    return;
                }
            }

            // A pending action is carried out wherever the press lands on the canvas, including on
            // top of an existing part, because the background branch returns only when it starts
            // an area selection.
            if (pendingAction != "")
            {
                // The undo snapshot is taken before any part is added, including the circle that
                // is only sized later by the drag.
                SaveStateForUndo();
                Point pos = e.GetPosition(DrawingCanvas);
                // Icon, text, image and omission are one-shot actions: after placing the part they
                // clear pendingAction and restore the arrow cursor.
                if (pendingAction == "Icon") { AddIconAt(pos); pendingAction = ""; DrawingCanvas.Cursor = Cursors.Arrow; e.Handled = true; }
                else if (pendingAction == "Text") { AddTextAt(pos); pendingAction = ""; DrawingCanvas.Cursor = Cursors.Arrow; e.Handled = true; }
                else if (pendingAction == "Image") { AddImageAt(pos, pendingImageUri); pendingAction = ""; DrawingCanvas.Cursor = Cursors.Arrow; e.Handled = true; }
                else if (pendingAction == "Omission") { AddOmissionAt(pos); pendingAction = ""; DrawingCanvas.Cursor = Cursors.Arrow; e.Handled = true; }
                else if (pendingAction == "Circle")
                {
                    // Unlike the other actions, the circle action leaves pendingAction set and
                    // switches currentAction to DrawCircle.
                    exportStartPoint = pos;
                    currentAction = DragAction.DrawCircle;

                    // 最初に色を反映して作る
                    string fillType = ((ComboBoxItem)ShapeFillCombo.SelectedItem).Content.ToString();
                    string fillColorName = ((ComboBoxItem)ShapeFillColorCombo.SelectedItem).Content.ToString();
                    string strokeColorName = ((ComboBoxItem)ShapeStrokeColorCombo.SelectedItem).Content.ToString();
                    double thickness = double.Parse(((ComboBoxItem)ShapeThicknessCombo.SelectedItem).Content.ToString());
                    string lineType = ((ComboBoxItem)ShapeLineTypeCombo.SelectedItem).Content.ToString();
                    System.Windows.Media.DoubleCollection dashes = GetDashArray(lineType);

                    currentCircle = new Ellipse
                    {
                        Fill = GetShapeFillBrush(fillType, fillColorName),
                        Stroke = GetShapeStrokeBrush(strokeColorName),
                        StrokeThickness = thickness,
                        StrokeDashArray = dashes
                    };

                    // テーマ用の目印
                    currentCircle.Tag = "ShapeFill:" + fillType + ":" + fillColorName;

                    // The ellipse starts at zero size with its top-left corner at the press point
                    // rather than centred on it, and it is added directly to the canvas without
                    // PlaceElement, so this press neither wires its handlers nor selects it.
                    SetupTransform(currentCircle); Canvas.SetLeft(currentCircle, pos.X); Canvas.SetTop(currentCircle, pos.Y); currentCircle.Width = 0; currentCircle.Height = 0; DrawingCanvas.Children.Add(currentCircle); DrawingCanvas.CaptureMouse(); e.Handled = true;
                }
            }
        }
    }
}
