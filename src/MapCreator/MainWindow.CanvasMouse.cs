/*
 * Turns left-button presses, mouse moves and releases on the drawing canvas into editing actions.
 * A press either starts a rubber-band rectangle for export, print or trim, or adds a vertex to the
 * line, polygon or road being drawn, or clears the selection. Moves update the vertex that follows
 * the cursor on any shape in progress. While the canvas holds mouse capture, they also resize the
 * band, circle or selection-area overlay, or move, rotate, scale or reshape the dragged element.
 * Release finishes the captured action: area selection, a 2x PNG export, printing, cropping an
 * image, or placing a circle. All handlers share the window's mode flags, currentAction and the
 * in-progress shape fields.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using static System.Runtime.CompilerServices.RuntimeHelpers;

namespace MapCreator
{
    public partial class MainWindow : Window
    {
        // --- 描画・編集関連のイベントハンドラ ---

        private void DrawingCanvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DrawingCanvas.Focus(); // キャンバスにフォーカスを合わせることでキーボード操作を可能にする

            // トリミングモード時
            if (isExportMode || isTrimMode)
            {
                // The press point is the fixed corner of the band; MouseMove measures the opposite
                // corner from it, and release reads the band back from the overlay's position and
                // size.
                exportStartPoint = e.GetPosition(DrawingCanvas);
                // In export mode, ExportPrint is kept only if it was already set before the press;
                // any other value becomes ExportArea. Outside export mode the drag is a trim, so
                // print versus file export must be chosen before the press.
                currentAction = isExportMode ? (currentAction == DragAction.ExportPrint ? DragAction.ExportPrint : DragAction.ExportArea) : DragAction.TrimArea;
                // Resetting the overlay to zero size at the press point keeps the previous band
                // from flashing before the first move.
                exportOverlay.Visibility = Visibility.Visible; Canvas.SetLeft(exportOverlay, exportStartPoint.X); Canvas.SetTop(exportOverlay, exportStartPoint.Y); exportOverlay.Width = 0; exportOverlay.Height = 0;
                // Capture keeps MouseMove and MouseLeftButtonUp arriving on the canvas even when
                // the cursor leaves it, and the release handler only acts while capture is held.
                DrawingCanvas.CaptureMouse(); e.Handled = true;
                return;
            }
            // 描画待機中は処理をスキップ
            if (pendingAction != "") return;

            // 直線描画モード
            if (DrawLineToggle.IsChecked == true)
            {
                Point clickedPos = e.GetPosition(DrawingCanvas); // デフォルト描画位置は左クリック

                // A null group means no line is in progress, so this click creates one; a non-null
                // group means the click appends a vertex to the line already being drawn.
                if (currentLineGroup == null) // 新規線作成
                {
                    // The undo state is saved once, before the new group joins the canvas, so a
                    // whole multi-click line counts as one undo step.
                    SaveStateForUndo();
                    currentLineGroup = new Canvas { Tag = "LineGroup", Cursor = Cursors.Hand };

                    // The width, colour and line type come from the selected combo items' text, so
                    // the toolbar settings at the first click apply to the whole line.
                    double thickness = double.Parse((LineThicknessCombo.SelectedItem as ComboBoxItem).Content.ToString());
                    string colorStr = (LineColorCombo.SelectedItem as ComboBoxItem).Content.ToString();
                    string typeStr = (LineTypeCombo.SelectedItem as ComboBoxItem).Content.ToString();
                    Brush strokeBrush = GetShapeStrokeBrush(colorStr);
                    DoubleCollection? dashArray = GetDashArray(typeStr);

                    currentLinePoly = new Polyline { Stroke = strokeBrush, StrokeThickness = thickness, StrokeDashArray = dashArray, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round };

                    currentLinePoly.Points.Add(clickedPos); // 1点目 (始点)
                    // The last point is always the live point that MouseMove moves. For example,
                    // after a click at (10,10) and a move to (50,20), the points are
                    // (10,10),(50,20). A click there appends (50,20), leaving the earlier copy as
                    // a fixed vertex.
                    currentLinePoly.Points.Add(clickedPos); // 2点目 (マウス追従用のプレビュー点)

                    currentLineGroup.Children.Add(currentLinePoly);

                    // 矢印の準備
                    if (typeStr == "矢印線" || typeStr == "破線矢印")
                    {
                        // The arrow-head polygon is the group's second child, after the polyline.
                        // The point-drag code in MouseMove relies on this order when it looks at
                        // Children[0] and Children[1].
                        currentLineArrow = new Polygon { Fill = strokeBrush };
                        currentLineGroup.Children.Add(currentLineArrow);
                    }

                    DrawingCanvas.Children.Add(currentLineGroup);
                    BringToFront(currentLineGroup);
                }
                else // 線の途中に点を追加
                {
                    // This appended point becomes the new live point. The previous live point
                    // stays where the cursor last left it, which is this same click position.
                    currentLinePoly.Points.Add(clickedPos);
                }

                e.Handled = true;
                return;
            }

            // 多角形描画モード
            if (DrawPolygonToggle.IsChecked == true)
            {
                Point clickedPos = e.GetPosition(DrawingCanvas);

                // This follows the same pattern as the line: the first click creates the polygon
                // with two equal points, and later clicks append a new live point.
                if (currentPolygon == null)
                {
                    SaveStateForUndo();

                    string fillType = (ShapeFillCombo.SelectedItem as ComboBoxItem).Content.ToString();
                    string fillColor = (ShapeFillColorCombo.SelectedItem as ComboBoxItem).Content.ToString();
                    string strokeColor = (ShapeStrokeColorCombo.SelectedItem as ComboBoxItem).Content.ToString();
                    double thickness = double.Parse((ShapeThicknessCombo.SelectedItem as ComboBoxItem).Content.ToString());
                    string typeStr = (ShapeLineTypeCombo.SelectedItem as ComboBoxItem).Content.ToString();
                    DoubleCollection? dashArray = GetDashArray(typeStr);

                    currentPolygon = new Polygon
                    {
                        Fill = GetShapeFillBrush(fillType, fillColor),
                        Stroke = GetShapeStrokeBrush(strokeColor),
                        StrokeThickness = thickness,
                        StrokeDashArray = dashArray,
                        StrokeLineJoin = PenLineJoin.Round,
                        Cursor = Cursors.Hand
                    };

                    // The tag keeps the fill settings as "ShapeFill:<type>:<colour>" because the
                    // brush alone no longer records which type and colour names produced it.
                    currentPolygon.Tag = "ShapeFill:" + fillType + ":" + fillColor; // 塗り情報を保持

                    currentPolygon.Points.Add(clickedPos);
                    currentPolygon.Points.Add(clickedPos);

                    DrawingCanvas.Children.Add(currentPolygon);
                    BringToFront(currentPolygon);
                }
                else
                {
                    currentPolygon.Points.Add(clickedPos);
                }

                e.Handled = true;
                return;
            }

            // 道路描画モード
            if (DrawRoadToggle.IsChecked == true)
            {
                Point clickedPos = e.GetPosition(DrawingCanvas);

                if (currentRoad == null)
                {
                    SaveStateForUndo();
                    double roadWidth = 20;
                    // The road width falls back to 20 when no item is selected or its text is not
                    // a number.
                    if (RoadThicknessCombo.SelectedItem is ComboBoxItem wItem && double.TryParse(wItem.Content.ToString(), out double w)) roadWidth = w;

                    Brush roadColor = Brushes.Gray;
                    DoubleCollection? roadDash = null;
                    string roadType = "道路";
                    if (RoadTypeCombo.SelectedItem is ComboBoxItem tItem)
                    {
                        roadType = tItem.Content.ToString();
                        if (roadType == "道路(白)") roadColor = Brushes.White;
                        else if (roadType == "道路(ｵﾚﾝｼﾞ)") roadColor = Brushes.Orange;
                        else if (roadType == "河川(水色)") roadColor = Brushes.LightSkyBlue;
                        else if (roadType == "線路") { roadColor = Brushes.Transparent; roadDash = null; }
                    }

                    currentRoad = new Polyline { Stroke = roadColor, StrokeThickness = roadWidth, StrokeDashArray = roadDash, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round, Cursor = Cursors.Hand };
                    // The tag records "Road:" plus the chosen type name.
                    currentRoad.Tag = "Road:" + roadType;
                    currentRoad.Points.Add(clickedPos); currentRoad.Points.Add(clickedPos);
                    DrawingCanvas.Children.Add(currentRoad); BringToFront(currentRoad);
                }
                else { currentRoad.Points.Add(clickedPos); }

                // Road borders are refreshed on every click, just as on every move, so they follow
                // the newly added vertex.
                RefreshRoadBorders();
                e.Handled = true;
                return;
            }
            // 何もないところをクリック：選択解除
            selectedElements.Clear();
            // Only a press that matches none of the modes above reaches this point.
            UpdateSelectionVisuals();
        }

        private void DrawingCanvas_MouseMove(object sender, MouseEventArgs e)
        {
            // The three preview blocks below do not return, so every shape in progress gets its
            // live point moved on the same event.
            Point mousePos = e.GetPosition(DrawingCanvas);

            // 描画中の道路プレビュー
            if (currentRoad != null)
            {
                // The last point is the live point added at the click, so overwriting it stretches
                // the current segment to the cursor without adding vertices.
                currentRoad.Points[currentRoad.Points.Count - 1] = mousePos;
                RefreshRoadBorders();
                e.Handled = true;
            }

            // 描画中の多角形プレビュー
            if (currentPolygon != null)
            {
                currentPolygon.Points[currentPolygon.Points.Count - 1] = mousePos;
                e.Handled = true;
            }

            // 描画中の直線プレビュー
            if (currentLinePoly != null)
            {
                currentLinePoly.Points[currentLinePoly.Points.Count - 1] = mousePos;
                if (currentLineArrow != null) UpdateArrowHead(currentLinePoly, currentLineArrow);
                e.Handled = true;
            }
            // ドラッグ中の処理
            if (DrawingCanvas.IsMouseCaptured)
            {
                // The selection box is normalised so either drag direction works. For example, a
                // start at (100,100) and a cursor at (40,130) give left 40, top 100, width 60,
                // height 30.
                if (currentAction == DragAction.SelectArea)
                {
                    double x = Math.Min(mousePos.X, exportStartPoint.X);
                    double y = Math.Min(mousePos.Y, exportStartPoint.Y);
                    double w = Math.Abs(mousePos.X - exportStartPoint.X);
                    double h = Math.Abs(mousePos.Y - exportStartPoint.Y);
                    Canvas.SetLeft(areaSelectOverlay, x);
                    Canvas.SetTop(areaSelectOverlay, y);
                    areaSelectOverlay.Width = w;
                    areaSelectOverlay.Height = h;
                    return;
                }
                // This uses the same normalised rectangle as the area select, but on
                // exportOverlay, which covers export, print and trim.
                if (currentAction == DragAction.ExportArea || currentAction == DragAction.ExportPrint || currentAction == DragAction.TrimArea)
                {
                    double x = Math.Min(mousePos.X, exportStartPoint.X);
                    double y = Math.Min(mousePos.Y, exportStartPoint.Y);
                    double w = Math.Abs(mousePos.X - exportStartPoint.X);
                    double h = Math.Abs(mousePos.Y - exportStartPoint.Y);
                    Canvas.SetLeft(exportOverlay, x);
                    Canvas.SetTop(exportOverlay, y);
                    exportOverlay.Width = w;
                    exportOverlay.Height = h;
                    return;
                }

                // 円の描画（ドラッグ）中
                if (currentAction == DragAction.DrawCircle && currentCircle != null)
                {
                    double w = Math.Abs(mousePos.X - exportStartPoint.X);
                    double h = Math.Abs(mousePos.Y - exportStartPoint.Y);
                    double left = Math.Min(mousePos.X, exportStartPoint.X);
                    double top = Math.Min(mousePos.Y, exportStartPoint.Y);

                    // Shift: 正円
                    if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
                    {
                        double size = Math.Max(w, h);
                        w = size; h = size;
                        // With Shift, the box becomes a square of the larger side, anchored at the
                        // start corner and extending toward the cursor. For example, a start at
                        // (100,100) and a cursor at (60,130) give size 40, left 60 and top 100.
                        left = exportStartPoint.X < mousePos.X ? exportStartPoint.X : exportStartPoint.X - size;
                        top = exportStartPoint.Y < mousePos.Y ? exportStartPoint.Y : exportStartPoint.Y - size;
                    }

                    Canvas.SetLeft(currentCircle, left);
                    Canvas.SetTop(currentCircle, top);
                    currentCircle.Width = w;
                    currentCircle.Height = h;
                    return;
                }
                if (currentAction == DragAction.Move)
                {
                    // The move is applied in steps: each event shifts all selected elements by the
                    // distance since the last event, then advances lastMousePos. This relies on
                    // lastMousePos having been set when the drag began.
                    Point current = e.GetPosition(DrawingCanvas);
                    double dx = current.X - lastMousePos.X;
                    double dy = current.Y - lastMousePos.Y;
                    lastMousePos = current;
                    foreach (var element in selectedElements) ShiftElement(element, dx, dy);
                    UpdateSelectionVisuals();
                    RefreshRoadBorders();
                    return;
                }
                if (draggingElement != null)
                {
                    if (currentAction == DragAction.Rotate)
                    {
                        // The cursor's angle around elementCenter in degrees. Only the change
                        // since the drag began is added to initialAngle. For example, initialAngle
                        // 10, start angle 30 and current angle 75 give a rotation of 55.
                        double curAngle = Math.Atan2(mousePos.Y - elementCenter.Y, mousePos.X - elementCenter.X) * 180 / Math.PI;
                        var tg = draggingElement.RenderTransform as TransformGroup;
                        // The rotation is read from the second transform in the group and the
                        // scale from the first. An element without a TransformGroup is left
                        // unchanged.
                        if (tg != null) ((RotateTransform)tg.Children[1]).Angle = initialAngle + (curAngle - startMouseAngle);
                        UpdateSelectionVisuals();
                        RefreshRoadBorders();
                    }
                    else if (currentAction == DragAction.Resize && draggingElement is FrameworkElement feResize)
                    {
                        var tg = feResize.RenderTransform as TransformGroup;
                        if (tg != null)
                        {
                            // Each 100 units of vertical drag changes the scale by 1.0, and the
                            // result is clamped to 0.2..10. For example, from scale 1, a drag down
                            // 50 gives 1.5, and a drag up 150 gives -0.5, which is raised to 0.2.
                            double ns = originalScale + (mousePos.Y - clickPositionForResize.Y) / 100.0;
                            if (ns < 0.2) ns = 0.2; if (ns > 10.0) ns = 10.0;
                            ((ScaleTransform)tg.Children[0]).ScaleX = ns; ((ScaleTransform)tg.Children[0]).ScaleY = ns;
                            UpdateSelectionVisuals();
                            RefreshRoadBorders();
                        }
                    }
                    else if (currentAction == DragAction.MovePolylinePoint && draggingElement is Polyline ply)
                    {
                        // The position is taken in the polyline's own coordinates, the same space
                        // as its Points. Subtracting clickOffset keeps the vertex from jumping to
                        // the cursor when the drag starts.
                        Point pPos = e.GetPosition(ply); ply.Points[movingPointIndex] = new Point(pPos.X - clickOffset.X, pPos.Y - clickOffset.Y);
                        UpdateSelectionVisuals(); RefreshRoadBorders();
                    }
                    else if (currentAction == DragAction.MovePolygonPoint && draggingElement is Polygon pog)
                    {
                        Point pgPos = e.GetPosition(pog); pog.Points[movingPointIndex] = new Point(pgPos.X - clickOffset.X, pgPos.Y - clickOffset.Y);
                        UpdateSelectionVisuals();
                    }
                    else if (currentAction == DragAction.MoveLinePoint && draggingElement is Canvas lCanvas)
                    {
                        // A line group keeps its polyline at index 0 and, when present, its arrow
                        // head at index 1, as built in MouseLeftButtonDown. The arrow is
                        // recomputed whenever a vertex moves.
                        var ly = lCanvas.Children[0] as Polyline; Point ptPos = e.GetPosition(ly);
                        ly.Points[movingPointIndex] = new Point(ptPos.X - clickOffset.X, ptPos.Y - clickOffset.Y);
                        if (lCanvas.Children.Count > 1) UpdateArrowHead(ly, lCanvas.Children[1] as Polygon);
                        UpdateSelectionVisuals();
                    }
                    else if (currentAction == DragAction.MoveTail && draggingElement is Canvas balloon)
                    {
                        Point tPos = e.GetPosition(balloon);
                        // The tail point is stored in the tag as invariant "x,y" text, so the
                        // decimal separator stays '.' whatever the culture.
                        balloon.Tag = FormattableString.Invariant($"{tPos.X},{tPos.Y}");
                        // The tail direction comes from the balloon's Name: names containing "Up"
                        // give the upward tail, and all others the downward one.
                        string dir = balloon.Name.Contains("Up") ? "上" : "下";
                        UpdateBalloonGeometry(balloon, tPos, balloon.ActualWidth, balloon.ActualHeight, dir);
                        UpdateSelectionVisuals();
                    }
                }
            }
        }

        private void DrawingCanvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Every branch below runs only for a drag that captured the mouse. Releases during
            // line, polygon or road drawing do nothing here.
            if (DrawingCanvas.IsMouseCaptured)
            {
                DrawingCanvas.ReleaseMouseCapture();
                if (currentAction == DragAction.SelectArea)
                {
                    currentAction = DragAction.None;
                    areaSelectOverlay.Visibility = Visibility.Collapsed;
                    Rect selectionRect = new Rect(Canvas.GetLeft(areaSelectOverlay), Canvas.GetTop(areaSelectOverlay), areaSelectOverlay.Width, areaSelectOverlay.Height);
                    // Tiny boxes (10 units or less on a side) count as stray clicks and select
                    // nothing. Matching elements are added to the current selection, which is not
                    // cleared first.
                    if (selectionRect.Width > 10 && selectionRect.Height > 10)
                    {
                        foreach (UIElement child in DrawingCanvas.Children)
                        {
                            // オーバーレイ系は選択対象外
                            if (child == selectionOverlay || child == exportOverlay || child == areaSelectOverlay || child == roadBorderOverlay) continue;

                            // 背景は非ロック時は選択対象外
                            if (child is Image img && img.Tag as string == "Background" && img.IsHitTestVisible == false) continue;

                            // Elements whose bounds come back as Rect.Empty are never selected by
                            // area.
                            Rect childBounds = GetElementBounds(child);
                            if (childBounds != Rect.Empty && selectionRect.IntersectsWith(childBounds))
                            {
                                if (!selectedElements.Contains(child)) { selectedElements.Add(child); }
                            }
                        }
                        UpdateSelectionVisuals();
                    }
                    return;
                }

                if (currentAction == DragAction.ExportArea || currentAction == DragAction.ExportPrint || currentAction == DragAction.TrimArea)
                {
                    // The drag kind is copied into locals before currentAction and the mode flags
                    // are reset, so the branches below can still tell export, print and trim
                    // apart.
                    bool isExport = (currentAction == DragAction.ExportArea);
                    bool isPrint = (currentAction == DragAction.ExportPrint);
                    bool isTrim = (currentAction == DragAction.TrimArea);
                    currentAction = DragAction.None; isExportMode = false; isTrimMode = false;
                    DrawingCanvas.Cursor = Cursors.Arrow; exportOverlay.Visibility = Visibility.Collapsed;
                    if (isExport || isPrint)
                    {
                        // Export and print need a band over 20 units on each side. The band's
                        // position and size are truncated to whole units.
                        if (exportOverlay.Width > 20 && exportOverlay.Height > 20)
                        {
                            int x = (int)Canvas.GetLeft(exportOverlay);
                            int y = (int)Canvas.GetTop(exportOverlay);
                            int w = (int)exportOverlay.Width;
                            int h = (int)exportOverlay.Height;

                            // 解像度倍率を設定 (ここを大きくすると画質向上)
                            double scale = 2.0;
                            // The bitmap is twice the band in each dimension. For example, a
                            // 300x200 band renders to 600x400 pixels.
                            int renderW = (int)(w * scale);
                            int renderH = (int)(h * scale);

                            // 高解像度でレンダリング
                            RenderTargetBitmap rtb = new RenderTargetBitmap(renderW, renderH, 96, 96, PixelFormats.Pbgra32);

                            // Without the white rectangle, unpainted areas would stay transparent
                            // in the Pbgra32 bitmap.
                            DrawingVisual dv = new DrawingVisual();
                            using (DrawingContext dc = dv.RenderOpen())
                            {
                                // 背景を白で塗りつぶし
                                dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, renderW, renderH));

                                // The scale is pushed before the translate, so a canvas point
                                // (x+a, y+b) first moves to (a,b) and is then doubled. The band's
                                // corner lands at the bitmap origin.
                                dc.PushTransform(new ScaleTransform(scale, scale));
                                dc.PushTransform(new TranslateTransform(-x, -y));
                                // Stretch None with an absolute 4000x4000 viewbox draws the canvas
                                // at its own coordinates. Only content inside that square can
                                // appear in the output.
                                VisualBrush vb = new VisualBrush(DrawingCanvas);
                                vb.Stretch = Stretch.None;
                                vb.AlignmentX = AlignmentX.Left;
                                vb.AlignmentY = AlignmentY.Top;
                                vb.ViewboxUnits = BrushMappingMode.Absolute;
                                vb.Viewbox = new Rect(0, 0, 4000, 4000);
                                dc.DrawRectangle(vb, null, new Rect(0, 0, 4000, 4000));
                            }
                            rtb.Render(dv);

                            if (isExport)
                            {
                                SaveFileDialog sfd = new SaveFileDialog { Filter = "PNG Image (*.png)|*.png", InitialDirectory = lastProjectDir };
                                // PNGはロスレスなので画質劣化はありません
                                if (sfd.ShowDialog() == true)
                                {
                                    // The chosen folder is remembered and saved as soon as the
                                    // dialog is confirmed, before the file is written, so it is
                                    // kept even if writing fails.
                                    lastProjectDir = System.IO.Path.GetDirectoryName(sfd.FileName);
                                    SaveSettings();
                                    try
                                    {
                                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                                        encoder.Frames.Add(BitmapFrame.Create(rtb));

                                        using (Stream s = System.IO.File.Create(sfd.FileName))
                                        {
                                            encoder.Save(s);
                                        }
                                        MessageBox.Show("高画質で画像を保存しました。");
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("保存に失敗しました。\n" + ex.Message);
                                    }
                                }
                            }
                            else if (isPrint)
                            {
                                PrintDialog pd = new PrintDialog();
                                if (pd.ShowDialog() == true)
                                {
                                    // The bitmap is wrapped in an Image sized to the printable
                                    // area, scaled uniformly to fit. It is measured and arranged
                                    // by hand because it never joins a visual tree.
                                    Image printImg = new Image { Source = rtb, Stretch = Stretch.Uniform };
                                    printImg.Measure(new Size(pd.PrintableAreaWidth, pd.PrintableAreaHeight));
                                    printImg.Arrange(new Rect(0, 0, pd.PrintableAreaWidth, pd.PrintableAreaHeight));

                                    try
                                    {
                                        pd.PrintVisual(printImg, "Map Print");
                                    }
                                    catch (Exception ex)
                                    {
                                        MessageBox.Show("印刷エラー: " + ex.Message);
                                    }
                                }
                            }
                        }
                    }
                    else if (isTrim)
                    {
                        // A trim needs a trim target that is an Image with a BitmapSource, and a
                        // band over 10 units on each side; otherwise nothing is cropped and the
                        // target is still cleared.
                        if (trimTarget is Image img && img.Source is BitmapSource bs && exportOverlay.Width > 10 && exportOverlay.Height > 10)
                        {
                            SaveStateForUndo();
                            try
                            {
                                // The band is mapped into the image's local layout space, so any
                                // move, scale or rotation on the image is taken into account.
                                var trans = exportOverlay.TransformToVisual(img);
                                Rect r = trans.TransformBounds(new Rect(0, 0, exportOverlay.Width, exportOverlay.Height));
                                // The ratio of source pixels to layout units. For example, an
                                // 800-pixel bitmap shown 400 wide gives sx 2, so a band covering
                                // 50..150 in the image selects pixels 100..300.
                                double sx = bs.PixelWidth / img.ActualWidth; double sy = bs.PixelHeight / img.ActualHeight;
                                int cX = Math.Max(0, (int)(r.X * sx)); int cY = Math.Max(0, (int)(r.Y * sy));
                                // The crop is clamped to the bitmap on all sides. A band that
                                // misses the image gives a width or height of 0 or less, and the
                                // image is then left as it was.
                                int cW = Math.Min((int)(r.Right * sx), bs.PixelWidth) - cX; int cH = Math.Min((int)(r.Bottom * sy), bs.PixelHeight) - cY;
                                if (cW > 0 && cH > 0)
                                {
                                    // The cropped picture takes the place and size that the overlap
                                    // has inside the overlay, so it keeps the on-screen region the
                                    // user framed.
                                    Rect o = img.TransformToVisual(exportOverlay).TransformBounds(new Rect(cX / sx, cY / sy, cW / sx, cH / sy));
                                    img.Source = new CroppedBitmap(bs, new Int32Rect(cX, cY, cW, cH));
                                    img.Width = o.Width; img.Height = o.Height;
                                    // The overlap's offset inside the band is added to the band's
                                    // canvas position. UpdateLayout refreshes the image's size
                                    // before the selection visuals are measured.
                                    Canvas.SetLeft(img, Canvas.GetLeft(exportOverlay) + o.X); Canvas.SetTop(img, Canvas.GetTop(exportOverlay) + o.Y); img.UpdateLayout();
                                    selectedElement = img; UpdateSelectionVisuals();
                                }

                            }
                            catch { MessageBox.Show("トリミングに失敗しました。"); }
                        }
                        // The trim target is cleared after every trim release, whether or not a
                        // crop happened.
                        trimTarget = null;
                    }
                }

                // 円描画の完了処理
                if (currentAction == DragAction.DrawCircle)
                {
                    if (currentCircle != null)
                    {
                        // 小さすぎる場合はデフォルトサイズ
                        if (currentCircle.Width < 5 || currentCircle.Height < 5)
                        {
                            currentCircle.Width = 100;
                            currentCircle.Height = 100;
                            Canvas.SetLeft(currentCircle, exportStartPoint.X - 50);
                            Canvas.SetTop(currentCircle, exportStartPoint.Y - 50);
                        }

                        currentCircle.Cursor = Cursors.Hand;
                        // The handlers and context menu are attached only now, so the circle
                        // cannot be picked or right-clicked as an element while it is still being
                        // dragged out.
                        currentCircle.PreviewMouseLeftButtonDown += Element_PreviewMouseLeftButtonDown;
                        currentCircle.PreviewMouseRightButtonDown += Element_PreviewMouseRightButtonDown;

                        AttachContextMenu(currentCircle);

                        // 最前面へ
                        BringToFront(currentCircle);

                        // 選択状態にする
                        selectedElement = currentCircle;
                        UpdateSelectionVisuals();

                        // Clearing currentCircle makes the next circle drag start fresh instead of
                        // resizing this one.
                        currentCircle = null;
                    }
                    // モード解除
                    pendingAction = "";
                    // An empty pendingAction lets MouseLeftButtonDown handle clicks again, since
                    // it returns early while an action is pending.
                    DrawingCanvas.Cursor = Cursors.Arrow;
                }

                // Every captured release ends here, so any leftover drag kind or dragged element
                // from move, rotate, resize or point drags is cleared.
                draggingElement = null;
                currentAction = DragAction.None;
            }
        }
    }
}
