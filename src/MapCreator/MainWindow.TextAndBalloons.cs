/*
 * Applies the road and text toolbar settings to the selected canvas elements, and builds text
 * elements whose TextBox is used alone, wrapped in a rounded box, or placed in a balloon Canvas
 * with a tail. Both apply handlers call SaveStateForUndo before changing anything and finish with
 * UpdateSelectionVisuals. The text direction is stored as a string in the TextBox Tag. Vertical
 * text is held as one character per line with vertical bracket forms, and is shown horizontally
 * while the box has focus. A balloon keeps its tail tip in its Canvas Tag as an invariant "x,y"
 * string and its direction in its Name, and Balloon_SizeChanged reads both back to redraw the
 * outline whenever the text resizes.
 */
using System.IO;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Ink;

namespace MapCreator
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Restyles every selected polyline whose Tag begins with "Road:". Other selected elements
        /// are left untouched.
        /// </summary>
        private void ApplyRoadSettings_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected the handler returns before SaveStateForUndo, so no undo state
            // is saved.
            if (selectedElements.Count == 0) return;
            SaveStateForUndo();

            foreach (var elem in selectedElements)
            {
                if (elem is Polyline pl && pl.Tag is string s && s.StartsWith("Road:"))
                {
                    // 太さの変更
                    double thickness = 20;
                    // The combos are read again for each road, but every road gets the same
                    // values. When the item text does not parse as a number, the thickness stays
                    // at 20.
                    if (RoadThicknessCombo.SelectedItem is ComboBoxItem tcbi && double.TryParse(tcbi.Content.ToString(), out double t))
                        thickness = t;

                    // 線種の変更
                    Brush fillBrush = Brushes.Gray;
                    DoubleCollection dash = null;
                    string roadTypeText = "道路";

                    // With no type selected the stroke stays Gray and the tag becomes "Road:道路".
                    // An unrecognised item text also keeps Gray, but its text is still written
                    // into the tag.
                    if (RoadTypeCombo.SelectedItem is ComboBoxItem rcbi)
                    {
                        roadTypeText = rcbi.Content.ToString();
                        if (roadTypeText == "道路")
                        {
                            // 標準は灰色の線
                        }
                        else if (roadTypeText == "道路(白)")
                        {
                            fillBrush = Brushes.White;
                         
                        }
                        else if (roadTypeText == "道路(ｵﾚﾝｼﾞ)")
                        {
                            fillBrush = Brushes.Orange;
                           
                        }
                        else if (roadTypeText == "河川(水色)")
                        {
                            fillBrush = Brushes.LightSkyBlue;
                       
                        }
                        else if (roadTypeText == "線路")
                        {
                            fillBrush = Brushes.Transparent;
                            dash = null;
                        }
                    }

                    pl.Stroke = fillBrush;
                    pl.StrokeThickness = thickness;
                    pl.StrokeDashArray = dash;
                    // The chosen type is recorded in the tag, for example "Road:河川(水色)", so the
                    // polyline still matches the "Road:" check on later applies.
                    pl.Tag = "Road:" + roadTypeText;
                }
            }

            UpdateSelectionVisuals();
            RefreshRoadBorders();

        }
        /// <summary>
        /// Replaces each selected text element with a new one from CreateTextElement, built from
        /// the current combo settings. The new element keeps the old Left, Top and RenderTransform.
        /// Selected elements that contain no TextBox are dropped from the selection.
        /// </summary>
        private void ApplyTextSettings_Click(object sender, RoutedEventArgs e)
        {
            if (selectedElements.Count == 0) return;
            SaveStateForUndo();


            // 選択中の要素リストをコピー
            var elementsToProcess = selectedElements.ToList();
            selectedElements.Clear(); // 再生成される前に空にしておく

            foreach (FrameworkElement elem in elementsToProcess.OfType<FrameworkElement>())
            {
                TextBox tb = FindTextBox(elem);
                if (tb != null)
                {
                    string text = tb.Text;
                    double left = Canvas.GetLeft(elem);
                    double top = Canvas.GetTop(elem);
                    // The same Transform object is assigned to the new element, so its rotation
                    // carries over unchanged.
                    Transform transform = elem.RenderTransform; // 回転角度などを引き継ぐ

                    // 縦書き判定
                    if (tb.Tag as string == "縦")
                    {
                        // Vertical text is turned back into plain text first. Otherwise switching
                        // to horizontal would keep one character per line and the vertical bracket
                        // forms. Choosing vertical again is harmless, because
                        // ConvertToVerticalText strips the line breaks before splitting.
                        text = ConvertToHorizontalText(text);
                    }

                    DrawingCanvas.Children.Remove(elem);

                    FrameworkElement newTextElem = CreateTextElement(text); // 新しいデザインを作成

                    Canvas.SetLeft(newTextElem, left);
                    Canvas.SetTop(newTextElem, top);
                    newTextElem.RenderTransform = transform;

                    DrawingCanvas.Children.Add(newTextElem);
                    // The replacement is appended at the end of Children and then brought to
                    // front, so it ends up above the other elements whatever its old z-order was.
                    BringToFront(newTextElem); // 一番手前に！

                    selectedElements.Add(newTextElem);
                }
            }
            UpdateSelectionVisuals();
    
        }
        /// <summary>
        /// Swaps brackets, dashes and tildes for their vertical forms, drops all line breaks, and
        /// puts each character on its own line. For example, "(ab)" becomes "︵\na\nb\n︶". Both "ー"
        /// and "-" become "｜", and both tildes become "≀", so the reverse conversion yields "ー" and
        /// "～" for them. Null or empty input gives "".
        /// </summary>
        private string ConvertToVerticalText(string horizontalText)
        {
            if (string.IsNullOrEmpty(horizontalText)) return "";
            string text = horizontalText.Replace("ー", "｜").Replace("-", "｜")
                                        .Replace("~", "≀").Replace("～", "≀")
                                        .Replace("（", "︵").Replace("）", "︶")
                                        .Replace("(", "︵").Replace(")", "︶")
                                        .Replace("「", "﹁").Replace("」", "﹂")
                                        .Replace("【", "︻").Replace("】", "︼")
                                        .Replace("《", "︽").Replace("》", "︾");
            var chars = text.Replace("\r\n", "\n").Replace("\n", "").ToCharArray().Select(c => c.ToString());

            return string.Join("\n", chars);
        }

        private string ConvertToHorizontalText(string verticalText)
        {
            if (string.IsNullOrEmpty(verticalText)) return "";
            // Removes every line break, for example "a\nb" becomes "ab". Any line breaks the user
            // typed are therefore lost.
            string text = verticalText.Replace("\r\n", "").Replace("\n", "");
            text = text.Replace("｜", "ー").Replace("≀", "～")
                       .Replace("︵", "（").Replace("︶", "）")
                       .Replace("﹁", "「").Replace("﹂", "」")
                       .Replace("︻", "【").Replace("︼", "】")
                       .Replace("︽", "《").Replace("︾", "》");
            return text;
        }

        /// <summary>
        /// Defaults apply when a combo has no selection: black text, no frame, Meiryo and
        /// horizontal. The same handlers are attached to the outer container whichever frame is
        /// chosen.
        /// </summary>
        private FrameworkElement CreateTextElement(string defaultText)
        {
            // 色
            SolidColorBrush textBrush = Brushes.Black;
            if (TextColorCombo.SelectedItem is ComboBoxItem colItem)
            {
                string cStr = colItem.Content.ToString();
                if (cStr == "赤") textBrush = Brushes.Red;
                else if (cStr == "青") textBrush = Brushes.DodgerBlue;
                else if (cStr == "緑") textBrush = Brushes.Green;
                else if (cStr == "白") textBrush = Brushes.White;
            }


            // 枠線
            string frameStyle = "なし";
            if (TextFrameCombo.SelectedItem is ComboBoxItem frameItem) frameStyle = frameItem.Content.ToString();

            // フォント
            FontFamily selectedFont = new FontFamily("Meiryo");
            // The font comes from the ComboBoxItem's own FontFamily property, not from its text.
            if (TextFontCombo.SelectedItem is ComboBoxItem fontItem && fontItem.FontFamily != null) selectedFont = fontItem.FontFamily;


            // 方向
            string dirStr = "横";
            if (TextDirectionCombo.SelectedItem is ComboBoxItem dirItem) dirStr = dirItem.Content.ToString();

            // 共通の文字装置
            TextBox tb = new TextBox
            {
                Text = defaultText,
                FontSize = 16,
                FontFamily = selectedFont, // フォント
                Foreground = textBrush, // 文字の色
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(5),
                Margin = new Thickness(0),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                VerticalContentAlignment = VerticalAlignment.Top,
                AcceptsReturn = true,
                TextWrapping = TextWrapping.Wrap,
                MinWidth = 30,
                MinHeight = 30,
            };

            // ApplyTextSettings_Click and the focus handlers test this Tag for "縦" to tell that
            // the text is held in vertical form.
            tb.Tag = dirStr; // 方向をTextBox自身のTagに記録しておく
            if (dirStr == "縦")
            {
                // With wrapping on, the 40 maximum width keeps vertical text in a single narrow
                // column.
                tb.MaxWidth = 40;
                tb.Text = ConvertToVerticalText(tb.Text);
            }
            else
            {
                // 横書きでも改行するように、最大幅を指定する
                tb.MaxWidth = 300;
            }

            // 見た目のサイズを計算（吹き出しの Canvas の大きさに使う）
            tb.Measure(new Size(1000, double.PositiveInfinity));

            // Measure is called before the box is in a visual tree, so DesiredSize comes from the
            // text alone. Each size is floored at 30 to match MinWidth and MinHeight. w and h are
            // used only for the balloon Canvas.
            double w = Math.Max(30, tb.DesiredSize.Width);
            double h = Math.Max(30, tb.DesiredSize.Height);


            FrameworkElement container = tb;

            // 枠線を付ける場合
            if (frameStyle == "四角枠")
            {
                Border border = new Border
                {
                    Background = Brushes.White,
                    BorderBrush = Brushes.Gray,
                    BorderThickness = new Thickness(2),
                    CornerRadius = new CornerRadius(5),
                    Child = tb
                };
                container = border;
            }
            // 吹き出し枠線 ＋ 文字 を「一つのCanvasの部品」としてパッケージングする
            else if (frameStyle == "下ふきだし" || frameStyle == "上ふきだし")
            {
                Canvas balloonCanvas = new Canvas();
                balloonCanvas.Width = w;
                balloonCanvas.Height = h;
                balloonCanvas.ClipToBounds = false; // 尻尾がはみ出すことを許可！
                // Balloon_SizeChanged finds the direction by checking the Name for "Up". A Guid in
                // "N" format is 32 hex digits with no hyphens, which keeps the Name valid.
                balloonCanvas.Name = (frameStyle == "上ふきだし" ? "BalloonUp_" : "BalloonDown_") + Guid.NewGuid().ToString("N");

                // 尻尾の先端の位置（Tagに保存する）
                
                            Point tailTip = (frameStyle == "上ふきだし")
                                ? new Point(w / 2, -20)
                                : new Point(w / 2, h + 15);
                            // The tip sits at the horizontal centre, 20 above the top for an
                            // upward balloon or 15 below the bottom for a downward one. For
                            // example, w=100 and h=40 pointing down gives "50,55".
                            balloonCanvas.Tag = FormattableString.Invariant($"{tailTip.X},{tailTip.Y}");
                
                            System.Windows.Shapes.Path tailPath = new System.Windows.Shapes.Path
                            {
                                Fill = Brushes.White,
                                Stroke = Brushes.Gray,
                                StrokeThickness = 2
                            };
                            // The path is added first, so it is Children[0], which
                            // UpdateBalloonGeometry relies on. It is also drawn behind the
                            // TextBox.
                            balloonCanvas.Children.Add(tailPath);
                            balloonCanvas.Children.Add(tb);
                
                            // 文字の大きさが変わったら吹き出しの形を自動で再計算する
                            tb.SizeChanged += Balloon_SizeChanged;
                
                            // Geometryを更新
                            UpdateBalloonGeometry(balloonCanvas, tailTip, w, h, frameStyle == "上ふきだし" ? "上" : "下");
                
                            container = balloonCanvas;
                        }

                        AttachTextBoxEvents(tb);
                        SetupTransform(container);

                        // container はクリックされても特定されないことがあるので
                        // 直接クリックした場合もつかむ
                        container.Cursor = Cursors.Hand;
                        container.PreviewMouseLeftButtonDown += Element_PreviewMouseLeftButtonDown;
                        container.PreviewMouseRightButtonDown += Element_PreviewMouseRightButtonDown;

                        AttachContextMenu(container);

                        return container;
                    }

                    /// <summary>
                    /// Only boxes tagged "縦" react. While a box has focus its text is shown
                    /// horizontally in a box up to 300 wide; when focus leaves, the text is
                    /// converted back and narrowed to 40.
                    /// </summary>
                    private void AttachTextBoxEvents(TextBox tb)
                    {
                        tb.GotFocus += (s, e) =>
                        {
                            if (tb.Tag as string == "縦")
                            {
                                tb.Text = ConvertToHorizontalText(tb.Text);
                                tb.MaxWidth = 300;
                            }
                        };

                        tb.LostFocus += (s, e) =>
                        {
                            if (tb.Tag as string == "縦")
                            {
                                tb.Text = ConvertToVerticalText(tb.Text);
                                tb.MaxWidth = 40;
                            }
                        };
                    }

                    // ==========================================================
                    // 吹き出しの尻尾の図形（Geometry）を文字の大きさに合わせて再計算する
                    // ==========================================================
                    private void Balloon_SizeChanged(object sender, SizeChangedEventArgs e)
                    {
                        // Only a TextBox whose direct parent is a Canvas with a Tag, that is a
                        // balloon, is handled. The Canvas is resized to the text, but the tail tip
                        // is read back unchanged, so it keeps its original position.
                        if (sender is TextBox tb && tb.Parent is Canvas cvs && cvs.Tag != null)
                        {
                            cvs.Width = tb.ActualWidth;
                            cvs.Height = tb.ActualHeight;
                            string[] parts = cvs.Tag.ToString().Split(',');
                            // The tail tip is read back from the Tag as "x,y", the format written
                            // when the balloon is created; both sides use the invariant culture,
                            // so a decimal comma never splits a number.
                            Point tailTip = new Point(double.Parse(parts[0], System.Globalization.CultureInfo.InvariantCulture), double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture));
                            UpdateBalloonGeometry(cvs, tailTip, tb.ActualWidth, tb.ActualHeight, cvs.Name.Contains("Up") ? "上" : "下");
                            UpdateSelectionVisuals();
                        }
                    }

                    /// <summary>
                    /// Draws one closed path around the rectangle and detours out to the tip
                    /// between w/2−10 and w/2+10 on the bottom or top edge. For example, w=100,
                    /// h=40 and tip (50,55) give "M 0,0 L 100,0 L 100,40 L 60,40 L 50,55 L 40,40 L
                    /// 0,40 Z". Any type other than "下" draws the upward form, and a zero width or
                    /// height draws nothing.
                    /// </summary>
                    private void UpdateBalloonGeometry(Canvas canvas, Point tailTip, double w, double h, string type)
                    {
                        if (w == 0 || h == 0) return;
                        System.Windows.Shapes.Path tailPath = null;
                        // The outline is expected to be the first child. If that child is not a
                        // Path, nothing is redrawn.
                        if (canvas.Children.Count > 0) tailPath = canvas.Children[0] as System.Windows.Shapes.Path;

                        if (tailPath != null)
                        {
                            if (type == "下")
                                // 四角形の下辺中央から尻尾の先端へ伸ばす
                                tailPath.Data = Geometry.Parse(FormattableString.Invariant($"M 0,0 L {w},0 L {w},{h} L {w / 2 + 10},{h} L {tailTip.X},{tailTip.Y} L {w / 2 - 10},{h} L 0,{h} Z"));
                            else
                                // 四角形の上辺中央から尻尾の先端へ伸ばす
                                tailPath.Data = Geometry.Parse(FormattableString.Invariant($"M 0,{h} L {w},{h} L {w},0 L {w / 2 + 10},0 L {tailTip.X},{tailTip.Y} L {w / 2 - 10},0 L 0,0 Z"));
                        }
                    }
                    // Canvas の中から、文字を持つ TextBox を取り出す
                    private TextBox FindTextBox(UIElement element)
                    {
                        // Searches depth first and returns the first TextBox found: the element
                        // itself, the child of a Border or other Decorator, or the children of a
                        // Panel in order. It returns null when there is none.
                        if (element is TextBox tb) return tb;
                        if (element is Decorator dec) return FindTextBox(dec.Child);
                        if (element is Panel panel)
                        {
                            foreach (UIElement child in panel.Children)
                            {
                                var found = FindTextBox(child);
                                if (found != null) return found;
                            }
                        }
                        return null;
                    }

                    /// <summary>
                    /// Kinds of pointer drag, numbered explicitly from None = 0.
                    /// </summary>
                    private enum DragAction
                    {
                        None = 0,
                        Move = 1,
                        Resize = 2,
                        MovePolylinePoint = 3,
                        MovePolygonPoint = 4,
                        MoveLinePoint = 5,
                        Rotate = 6,
                        MoveTail = 7,
                        ExportArea = 8,
                        ExportPrint = 9,
                        TrimArea = 10,
                        DrawCircle = 11,
                        SelectArea = 12,
                    }
                }
            }
