/*
 * Code-behind for a map-drawing window whose canvas holds roads, polygons, arrow lines, circles
 * and images, with selection, keyboard shortcuts, zoom and scrolling, and file-backed folder
 * settings. Shared fields carry the state between handlers: the selection list, the shape being
 * drawn, pending modes, and four overlay layers that sit on the canvas but are not map content.
 * Undo works by serializing the whole canvas to a XAML string. Editing paths call SaveStateForUndo
 * before they change anything, so the top of the undo stack is always the state just before the
 * latest edit. Window_Loaded takes the first snapshot and then clears the modified flag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions; // 正規表現を使うために追加
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Markup;
using Microsoft.Win32;
using System.Printing;
using System.Xml.Linq;

namespace MapCreator
{
    public partial class MainWindow : Window
    {
        // --- フィールド ---
        // 単一選択オブジェクトへのアクセスを選択リストの1番目に変更
        // これにより、回転・変形・透明度などの機能が複数選択リストを正しく参照するようになります。
        private UIElement selectedElement
        {
            // Returns an element only when exactly one is selected. With zero or two or more, it
            // is null, so copy and layer-order commands do nothing during a multi-selection. The
            // setter replaces the whole list with at most one element.
            get { return selectedElements.Count == 1 ? selectedElements[0] : null; }
            set 
            { 
                selectedElements.Clear(); 
                if(value != null) selectedElements.Add(value); 
            }
        }
        /// <summary>
        /// Tracks what the current mouse drag means. Escape resets it from DrawCircle, and the
        /// export menu sets it to ExportArea.
        /// </summary>
        private DragAction currentAction = DragAction.None;
        private UIElement draggingElement = null;
        private Point clickOffset, lastMousePos; 
        private List<UIElement> selectedElements = new List<UIElement>(); // 複数選択リスト
        private int movingPointIndex = -1;
        
        
        private Polyline currentRoad = null;
        private Polygon currentPolygon = null;
        // Line (矢印線) 用の変数
        private Canvas currentLineGroup = null; 
        private Polyline currentLinePoly = null;
        private Polygon currentLineArrow = null;
        private Ellipse currentCircle = null; // 円描画用
        
        /// <summary>
        /// An empty string means nothing is pending. Each drawing toggle and Escape reset it to
        /// empty.
        /// </summary>
        private string pendingAction = ""; 
        private string pendingImageUri = ""; 
        
        private Point clickPositionForResize = new Point(); 
        private double originalScale = 1.0;
        private double initialAngle = 0;
        private double startMouseAngle = 0; // 回転開始時のマウス角度
        private Point elementCenter;
        
        /// <summary>
        /// These overlay layers live in DrawingCanvas.Children alongside the map content. Snapshots
        /// and zoom-to-fit skip them, and SaveStateForUndo re-adds them in a fixed order.
        /// </summary>
        private Canvas selectionOverlay; 
        private Rectangle exportOverlay; 
        private Rectangle areaSelectOverlay; 
        private Point exportStartPoint;
        
        private Canvas roadBorderOverlay; // 道路線描画用オーバーレイ

        private List<Ellipse> polylineHandles = new List<Ellipse>();

        // 縁あり設定プロパティ
        private bool isRoadBorderEnabled = true;

        private bool isExportMode = false;
        private bool isTrimMode = false;
        private FrameworkElement trimTarget = null;

        // ファイル管理用
        private string currentFilePath = "";
        private string lastProjectDir = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        private string lastImageDir = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        private bool isModified = false;
        /// <summary>
        /// Set when a drawing ends. The ContextMenuOpening handler consumes it, so only the next
        /// right-click menu is suppressed.
        /// </summary>
        private bool isDrawingJustFinished = false; // 描画直後のコンテキストメニュー抑止用フラグ

        // Undo/Redo用スタック
        private Stack<string> undoStack = new Stack<string>();
        /// <summary>
        /// Both stacks hold complete canvas XAML strings. Any new snapshot empties the redo stack.
        /// </summary>
        private Stack<string> redoStack = new Stack<string>();

        // 貼り付け用クリップボードとマウス位置
        private string clipboardXaml = "";
        /// <summary>
        /// The paste menu item uses this position. Until a right-click records a real point, it
        /// defaults to (100, 100).
        /// </summary>
        private Point lastRightClickPoint = new Point(100, 100);

        // --- コンストラクタ ---
        // --- パン操作用 ---
        private Point scrollStartOffset;
        private Point? panStartPoint = null;

        public MainWindow()
        {
            InitializeComponent();
            SetupVisuals();

            // --- 吸着対象クリア機能追加 ---
            DrawingCanvas.Focusable = true;

            // Walks up the visual tree from the clicked element. If the focused TextBox is not an
            // ancestor, focus moves to the canvas. This matters because the key handler ignores
            // keys from a TextBox, so shortcuts only work again once focus leaves it.
            this.PreviewMouseDown += (s, e) =>
            {
                // 名前入力用のTextBoxがフォーカスを持っているか確認
                if (Keyboard.FocusedElement is TextBox tb)
                {
                    // クリックされた場所がそのTextBoxの中からかどうかを、上に遡って確認する
                    DependencyObject clickedObj = e.OriginalSource as DependencyObject;
                    bool isClickedInside = false;

                    // The loop ends at the tree root, where GetParent returns null.
                    while (clickedObj != null)
                    {
                        if (clickedObj == tb)
                        {
                            isClickedInside = true;
                            break;
                        }
                        clickedObj = VisualTreeHelper.GetParent(clickedObj);
                    }

                    // TextBoxの外側がクリックされた場合のみ、フォーカスを外す
                    if (!isClickedInside)
                    {
                        Keyboard.ClearFocus();
                        DrawingCanvas.Focus();
                    }
                }
            };
            // -------------------------

            // ラジオボタン的な挙動（どれか一つを押したら他は解除）
            DrawRoadToggle.Checked += (s, e) =>
            {
                // The three drawing toggles act as a radio group. Unchecking the others fires
                // their Unchecked event, not Checked, so these handlers do not call each other.
                DrawLineToggle.IsChecked = false;
                DrawPolygonToggle.IsChecked = false;
                pendingAction = "";
            };
            DrawLineToggle.Checked += (s, e) =>
            {
                DrawRoadToggle.IsChecked = false;
                DrawPolygonToggle.IsChecked = false;
                pendingAction = "";
            };
            DrawPolygonToggle.Checked += (s, e) =>
            {
                DrawRoadToggle.IsChecked = false;
                DrawLineToggle.IsChecked = false;
                pendingAction = "";
            };

            // キャンバスの右クリックメニューを作成
            ContextMenu ctxCanvas = new ContextMenu();
            
            // 貼り付け機能
            MenuItem pasteMenu = new MenuItem { Header = "貼り付け (ペースト)" };
            // Pastes at the point where the menu was opened, unlike Ctrl+V, which pastes at the
            // viewport centre.
            pasteMenu.Click += (s, e) => PasteElement(lastRightClickPoint);
            ctxCanvas.Items.Add(pasteMenu);
            
            ctxCanvas.Items.Add(new Separator());

            MenuItem exportMenu = new MenuItem { Header = "画像として保存 (範囲指定)" };
            // Turns on area export and a crosshair cursor. Escape clears the flag and hides
            // exportOverlay.
            exportMenu.Click += (s, e) => {
                isExportMode = true;
                currentAction = DragAction.ExportArea;
                DrawingCanvas.Cursor = Cursors.Cross;
                MessageBox.Show("保存したい範囲をマウスでドラッグして囲んでください。");
            };
            ctxCanvas.Items.Add(exportMenu);

            // 印刷メニュー（お試し版では無効化）
            MenuItem printMenu = new MenuItem { Header = "印刷 / PDFで保存 (範囲指定)" };
            // This item only shows a notice that printing is unavailable; nothing is printed.
            printMenu.Click += (s, e) =>
            {
                MessageBox.Show("【無料お試し版】では印刷できません。", "案内", MessageBoxButton.OK, MessageBoxImage.Information);
            };
            ctxCanvas.Items.Add(printMenu);
            DrawingCanvas.ContextMenu = ctxCanvas;

            // 描画直後に右クリックメニューが開くのを抑止
            DrawingCanvas.ContextMenuOpening += (s, e) => {
                // Marking the event handled stops this one menu from opening. Resetting the flag
                // lets the next right-click open it normally.
                if (isDrawingJustFinished) {
                    e.Handled = true;
                    isDrawingJustFinished = false;
                }
            };

            // Escキーで描画中止・選択解除、Deleteキーで選択オブジェクト削除
            this.PreviewKeyDown += (s, e) => {
                // Keys typed into a name TextBox must not trigger Delete, Backspace or the other
                // shortcuts below.
                if (e.OriginalSource is TextBox) return;

                if (e.Key == Key.Escape)
                {
                    // Each in-progress shape is removed on its own, so one Escape cancels every
                    // drawing that is open at once.
                    bool handled = false;
                    if (currentRoad != null) { DrawingCanvas.Children.Remove(currentRoad); currentRoad = null; handled = true; }
                    if (currentPolygon != null) { DrawingCanvas.Children.Remove(currentPolygon); currentPolygon = null; handled = true; }
                    if (currentLineGroup != null) { DrawingCanvas.Children.Remove(currentLineGroup); currentLineGroup = null; currentLinePoly = null; currentLineArrow = null; handled = true; }
                    // 円描画中の中止
                    if (currentAction == DragAction.DrawCircle && currentCircle != null) { DrawingCanvas.Children.Remove(currentCircle); currentCircle = null; handled = true; DrawingCanvas.ReleaseMouseCapture(); currentAction = DragAction.None; }
                    
                    if (handled)
                    {
                        // After a drawing is cancelled, the most recent undo snapshot is dropped
                        // and road borders are redrawn.
                        if (undoStack.Count > 0) undoStack.Pop();
                        RefreshRoadBorders(); // 描画を確定しない場合は枠表示を戻す
                        e.Handled = true;
                    }
                    // 選択状態の解除
                    else if (selectedElements.Count > 0)
                    {
                        selectedElements.Clear();
                        UpdateSelectionVisuals();
                        e.Handled = true;
                    }
                    
                    // 貼り付け待機状態の解除
                    if (pendingAction != "")
                    {
                        // This reset and the export reset below run whatever the branches above
                        // did.
                        pendingAction = "";
                        DrawingCanvas.Cursor = Cursors.Arrow;
                        e.Handled = true;
                    }

                    // 画像保存モード（範囲指定）のキャンセル処理を追加
                    if (isExportMode || isTrimMode)
                    {
                        // Releases capture only if the canvas still holds it, for an export drag
                        // that was cancelled mid-drag.
                        isExportMode = false;
                        isTrimMode = false;
                        DrawingCanvas.Cursor = Cursors.Arrow;
                        exportOverlay.Visibility = Visibility.Collapsed;
                        if (DrawingCanvas.IsMouseCaptured) DrawingCanvas.ReleaseMouseCapture();
                        e.Handled = true;
                    }
                }
                else
                {
                    // 描画中（道路線編集中）の線の頂点を1つ戻す (Backspaceキー)
                    if (e.Key == Key.Back)
                    {
                        // The last point follows the mouse, so the one before it is removed. For
                        // example, [A, B, C, M] becomes [A, B, M]. With two points, [A, M],
                        // nothing is removed.
                        if (currentRoad != null && currentRoad.Points.Count > 2)
                        {
                            // 最後に追加した「マウスを追従する一時的な頂点」の手前を削除
                            currentRoad.Points.RemoveAt(currentRoad.Points.Count - 2);
                            RefreshRoadBorders(); // 枠表示を更新
                            e.Handled = true; return;
                        }
                        else if (currentPolygon != null && currentPolygon.Points.Count > 2)
                        {
                            currentPolygon.Points.RemoveAt(currentPolygon.Points.Count - 2);
                            e.Handled = true; return;
                        }
                        else if (currentLineGroup != null && currentLinePoly.Points.Count > 2)
                        {
                            currentLinePoly.Points.RemoveAt(currentLinePoly.Points.Count - 2);
                            if (currentLineArrow != null) UpdateArrowHead(currentLinePoly, currentLineArrow);
                            e.Handled = true; return;
                        }
                    }

                    // Ctrl + G でグループ化、Ctrl + Shift + G でグループ解除
                    if (e.Key == Key.G && Keyboard.Modifiers == ModifierKeys.Control)
                    {
                        GroupElements();
                        e.Handled = true;
                    }
                    else if (e.Key == Key.G && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
                    {
                        UngroupElements();
                        e.Handled = true;
                    }
                    // Deleteキーによる選択項目の削除
                    else if (e.Key == Key.Delete && selectedElements.Count > 0)
                    {
                        // The snapshot is taken before removal, so one undo brings back every
                        // deleted element together.
                        SaveStateForUndo();
                        foreach (var element in selectedElements)
                        {
                            DrawingCanvas.Children.Remove(element);
                        }
                        selectedElements.Clear();
                        UpdateSelectionVisuals();
                        RefreshRoadBorders(); // 削除後の枠表示更新
                        e.Handled = true;
                    }
                    // 選択項目のコピーと貼り付け (Ctrl+C / Ctrl+V)
                    else if (e.Key == Key.C && Keyboard.Modifiers == ModifierKeys.Control && selectedElement != null)
                    {
                        // 背景画像はコピー対象外とする
                        if (selectedElement is Image img && img.Tag as string == "Background") return;
                        
                        clipboardXaml = GetSafeXaml(selectedElement);
                        e.Handled = true;
                    }
                    else if (e.Key == Key.V && Keyboard.Modifiers == ModifierKeys.Control && !string.IsNullOrEmpty(clipboardXaml))
                    {
                        // Viewport centre in scrolled content coordinates, divided by the zoom to
                        // give canvas coordinates, used as the paste position for the keyboard
                        // shortcut.
                        Point center = new Point(
                            (MainScrollViewer.HorizontalOffset + MainScrollViewer.ViewportWidth / 2) / MapScaleTransform.ScaleX,
                            (MainScrollViewer.VerticalOffset + MainScrollViewer.ViewportHeight / 2) / MapScaleTransform.ScaleY);
                        PasteElement(center); // 画面中央に貼り付け
                        e.Handled = true;
                    }
                    else if (selectedElements.Count > 0 && (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right || e.Key == Key.PageUp || e.Key == Key.PageDown))
                    {
                        // PageUp / PageDown で階層操作
                        if (e.Key == Key.PageUp || e.Key == Key.PageDown)
                        {
                            // Key repeat is ignored, so holding PageUp changes the layer once and
                            // saves one undo entry. Shift moves to the very front or back instead
                            // of one step.
                            if (!e.IsRepeat && selectedElement != null)
                            {
                                SaveStateForUndo();
                                if (e.Key == Key.PageUp) { if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) BringToFront(selectedElement); else BringForward(selectedElement); }
                                else { if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) SendToBack(selectedElement); else SendBackward(selectedElement); }
                                RefreshRoadBorders();
                            }
                            e.Handled = true;
                            return;
                        }
                        else if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
                        {
                            // Ctrl with arrows reorders layers: Up and Down go to the very front
                            // or back, and Right and Left move one step.
                            if (!e.IsRepeat && selectedElement != null)
                            {
                                SaveStateForUndo();
                                if (e.Key == Key.Up) BringToFront(selectedElement);
                                else if (e.Key == Key.Down) SendToBack(selectedElement);
                                else if (e.Key == Key.Right) BringForward(selectedElement);
                                else if (e.Key == Key.Left) SendBackward(selectedElement);
                                RefreshRoadBorders();
                            }
                            e.Handled = true;
                            return;
                        }

                        // 微調整機能
                        if (!e.IsRepeat) SaveStateForUndo(); // キーを押し続けてもスタックを埋め尽くさないよう、最初の1回だけ保存

                        // Each press moves 0.5 units, or 5 with Shift. Repeats move without new
                        // snapshots, so one undo reverts the whole movement from holding the key.
                        double baseStep = 0.5; // デフォルトの移動量
                        if (Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)) baseStep *= 10; // Shiftで移動量増幅

                        double dx = 0;
                        double dy = 0;
                        if (e.Key == Key.Up) dy = -baseStep;
                        else if (e.Key == Key.Down) dy = baseStep;
                        else if (e.Key == Key.Left) dx = -baseStep;
                        else if (e.Key == Key.Right) dx = baseStep;

                        // 選択しているすべてのオブジェクトを同時に少し移動させる
                        foreach (var element in selectedElements)
                        {
                            // Every selected element moves by the same offset, so a
                            // multi-selection keeps its relative layout.
                            ShiftElement(element, dx, dy);
                        }
                        
                        UpdateSelectionVisuals();
                        RefreshRoadBorders(); // 枠表示も追従させる
                        e.Handled = true;
                    }
                }
            };
        }

        // --- 起動時の処理 ---
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            DrawingCanvas.Focus(); // キーボード操作ができるように初期フォーカスを設定
            LoadSettings(); // 保存先を復元

            // Centres the view on the map area. For example, a map 4000 wide in a 1000-wide
            // viewport gives an offset of (4000 − 1000) / 2 = 1500.
            MainScrollViewer.ScrollToHorizontalOffset((MainMapArea.Width - MainScrollViewer.ActualWidth) / 2);
            MainScrollViewer.ScrollToVerticalOffset((MainMapArea.Height - MainScrollViewer.ActualHeight) / 2);
            
            // 道路描画ボタンの横に「縁あり」チェックボックスを追加
            if (DrawRoadToggle.Parent is Panel panel)
            {
                // Starts checked, which matches the field's initial true. Toggling it sets the
                // field and redraws road borders at once.
                CheckBox cbRoadBorder = new CheckBox
                {
                    Content = "縁あり",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(5, 0, 0, 0),
                    IsChecked = true
                };
                cbRoadBorder.Checked += (s, ev) => { isRoadBorderEnabled = true; RefreshRoadBorders(); };
                cbRoadBorder.Unchecked += (s, ev) => { isRoadBorderEnabled = false; RefreshRoadBorders(); };
                // IndexOf returns −1 when the toggle is not found, and then the checkbox is not
                // added.
                int rIdx = panel.Children.IndexOf(DrawRoadToggle);
                if (rIdx >= 0) panel.Children.Insert(rIdx + 1, cbRoadBorder);

                // 印刷ボタンの追加（お試し版では押しても印刷できません表示）
                Button btnPrintRight = new Button
                {
                    Content = "🖨 印刷/PDF",
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(15, 0, 0, 0),
                    Padding = new Thickness(10, 2, 10, 2)
                };
                // Like the print menu item, this button only shows the notice.
                btnPrintRight.Click += (s, ev) => {
                    MessageBox.Show("【無料お試し版】では印刷できません。", "案内", MessageBoxButton.OK, MessageBoxImage.Information);
                };
                panel.Children.Add(btnPrintRight);
            }
            
            // SaveStateForUndo marks the document modified, so the flag is cleared right after.
            // The initial snapshot alone must not trigger the save prompt on close.
            SaveStateForUndo();
            isModified = false;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Setting Cancel to true keeps the window open.
            e.Cancel = CheckModifiedAndCancel();
        }

        /// <summary>
        /// Returns true when the caller should stop. That happens on Cancel, or on Yes when saving
        /// fails. No, or an unmodified document, returns false so the close goes ahead and changes
        /// are discarded.
        /// </summary>
        private bool CheckModifiedAndCancel()
        {
            if (isModified)
            {
                var res = MessageBox.Show("変更が保存されていません。保存しますか？", "確認", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);
                if (res == MessageBoxResult.Yes) return !SaveProject(); // 保存失敗時はキャンセル
                if (res == MessageBoxResult.Cancel) return true;
            }
            return false;
        }

        // --- 設定の保存・読み込み ---
        private string GetSettingPath() => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MapCreatorSettings.txt");

        /// <summary>
        /// The file holds the project folder on line one and the image folder on line two. Each is
        /// used only if that folder still exists. Missing files, short files or read errors leave
        /// the default folders in place.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                string path = GetSettingPath();
                if (File.Exists(path))
                {
                    string[] lines = File.ReadAllLines(path);
                    if (lines.Length >= 2)
                    {
                        if (Directory.Exists(lines[0])) lastProjectDir = lines[0];
                        if (Directory.Exists(lines[1])) lastImageDir = lines[1];
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Writes the two folders in the same order LoadSettings reads them. Write errors are
        /// ignored.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                System.IO.File.WriteAllLines(GetSettingPath(), new[] { lastProjectDir, lastImageDir });
            }
            catch { }
        }

        // XAML抽出時に模様塗り（DrawingBrush）を一時的に透明にして除外する処理
        private string GetSafeXaml(UIElement element)
        {
            // Gathers every Shape in the element's subtree, including nested panels, so pattern
            // fills inside groups are blanked too.
            var shapes = new List<Shape>();
            FindShapes(element, shapes);
            var stored = new Dictionary<Shape, Brush>();

            foreach (var s in shapes)
            {
                string t = s.Tag as string;
                // XAMLに変換する直前に一時的に透明にして、参照エラーを防ぐ
                if (t != null && t.StartsWith("ShapeFill:") && s.Fill is DrawingBrush) 
                { 
                    stored[s] = s.Fill; 
                    s.Fill = Brushes.Transparent; 
                }
            }

            string xaml = "";
            // If serialization throws, the result is an empty string. The fills below are still
            // restored because the exception is caught here.
            try { xaml = XamlWriter.Save(element); } catch { }

            foreach (var kvp in stored) kvp.Key.Fill = kvp.Value;
            return xaml;
        }

        /// <summary>
        /// Only descends into Panel children and a Decorator child. Other elements, such as images,
        /// add nothing.
        /// </summary>
        private void FindShapes(UIElement element, List<Shape> list)
        {
            if (element is Shape s) list.Add(s);
            else if (element is Panel p) { foreach (UIElement child in p.Children) FindShapes(child, list); }
            else if (element is Decorator d && d.Child != null) FindShapes(d.Child, list);
        }

        /// <summary>
        /// Rebuilds fills that were serialized as transparent. It reads the tag "ShapeFill:X:Y",
        /// which splits into ["ShapeFill", "X", "Y"], and passes X and Y to GetShapeFillBrush.
        /// Parts after the third are ignored, and tags with fewer parts are left alone.
        /// </summary>
        private void RestoreShapeFills(UIElement element)
        {
            var shapes = new List<Shape>();
            FindShapes(element, shapes);
            foreach (var s in shapes)
            {
                string t = s.Tag as string;
                if (t != null && t.StartsWith("ShapeFill:"))
                {
                    string[] p = t.Split(':');
                    if (p.Length >= 3) { 
                        // タグの情報から塗りを再生成する
                        s.Fill = GetShapeFillBrush(p[1], p[2]); 
                    }
                }
            }
        }

        // --- 全体表示 ---
        private void ZoomFit_Click(object sender, RoutedEventArgs e)
        {
            // Rect.Empty serves as a "no bounds yet" marker. Union with an empty rect gives the
            // other rect, so the first element sets the start.
            Rect bounds = Rect.Empty;
            
            // 背景画像が設定されていれば、その範囲をフィットの基準にする
            var bg = DrawingCanvas.Children.OfType<Image>().FirstOrDefault(img => img.Tag as string == "Background");
            if (bg != null && bg.Source != null) {
                double bx = Canvas.GetLeft(bg), by = Canvas.GetTop(bg);
                // Falls back to the declared size before layout has measured the image. A size
                // that is not positive leaves the bounds empty.
                double bw = bg.ActualWidth > 0 ? bg.ActualWidth : bg.Width;
                double bh = bg.ActualHeight > 0 ? bg.ActualHeight : bg.Height;
                // サイズが取得できている場合のみフィットの基準にする
                if (bw > 0 && bh > 0) bounds = new Rect(bx, by, bw, bh);
            }

            // 背景がない場合や基準が見つからない場合は、全オブジェクトを基準にする
            if (bounds == Rect.Empty) {
                foreach (UIElement child in DrawingCanvas.Children)
                {
                    // Overlays are not map content and must not stretch the fitted area.
                    if (child == selectionOverlay || child == exportOverlay || child == areaSelectOverlay || child == roadBorderOverlay) continue;
                    Rect r = GetElementBounds(child);
                    if (r != Rect.Empty) bounds.Union(r);
                }
            }

            // With nothing to fit, the view goes to scale 1 centred on canvas point (2000, 2000).
            if (bounds != Rect.Empty && bounds.Width > 0 && bounds.Height > 0) SetZoomToRect(bounds);
            else SetZoomScale(1.0, 2000, 2000); // 座標(2000, 2000)を中心に等倍表示
        }

        private void SetZoomToRect(Rect bounds)
        {
            // Adds a 50-unit margin on each side. For example, 900×500 content becomes 1000×600.
            // In a 1000×800 viewport that gives scales 1.0 and 1.33; the smaller one, 1.0, is
            // used, kept within 0.1–5.0.
            bounds.Inflate(50, 50);
            double scaleX = MainScrollViewer.ViewportWidth / bounds.Width;
            double scaleY = MainScrollViewer.ViewportHeight / bounds.Height;
            double newScale = Math.Min(scaleX, scaleY);
            newScale = Math.Max(0.1, Math.Min(5.0, newScale));
            SetZoomScale(newScale, bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
        }

        private void ZoomIn_Click(object sender, RoutedEventArgs e)
        {
            // Zoom changes by a fixed 0.05 step, not a factor. Both buttons share the 0.1–5.0
            // clamp in SetZoomDelta.
            SetZoomDelta(+0.05);
        }

        private void ZoomOut_Click(object sender, RoutedEventArgs e)
        {
            SetZoomDelta(-0.05);
        }

        // 拡縮処理の共通化（指定した座標を中心にズーム）
        private void SetZoomDelta(double delta, Point? zoomCenter = null)
        {
            // Keeps the canvas point under the centre fixed. For example, scale 1.0, offset 500
            // and centre 400 give canvasX 900. At scale 1.05, the new offset is 900 × 1.05 − 400 =
            // 545.
            double currentScale = MapScaleTransform.ScaleX;
            double newScale = currentScale + delta;
            newScale = Math.Max(0.1, Math.Min(5.0, newScale));
            // At a clamp limit the scale does not change, so nothing is recomputed or scrolled.
            if (newScale != currentScale)
            {
                Point center = zoomCenter ?? new Point(MainScrollViewer.ViewportWidth / 2, MainScrollViewer.ViewportHeight / 2);
                
                // ズーム中心位置のキャンバス絶対座標を計算
                double canvasX = (center.X + MainScrollViewer.HorizontalOffset) / currentScale;
                double canvasY = (center.Y + MainScrollViewer.VerticalOffset) / currentScale;
                
                MapScaleTransform.ScaleX = newScale;
                MapScaleTransform.ScaleY = newScale;
                // The layout refresh updates the scroll extent for the new scale first.
                // ScrollViewer clamps offsets to the current extent, so scrolling before it could
                // stop short when zooming in.
                MainScrollViewer.UpdateLayout();
                
                // スクロール位置を補正して中心をキープ
                MainScrollViewer.ScrollToHorizontalOffset(canvasX * newScale - center.X);
                MainScrollViewer.ScrollToVerticalOffset(canvasY * newScale - center.Y);
            }
        }

        // 絶対座標[centerX, centerY]を画面中央に合わせた状態でスケール変更
        private void SetZoomScale(double newScale, double centerX, double centerY)
        {
            // Puts the given canvas point at the viewport centre. For example, scale 2, centre x
            // 2000 and viewport width 1000 give offset 4000 − 500 = 3500.
            MapScaleTransform.ScaleX = newScale;
            MapScaleTransform.ScaleY = newScale;
            MainScrollViewer.UpdateLayout();
            MainScrollViewer.ScrollToHorizontalOffset(centerX * newScale - MainScrollViewer.ViewportWidth / 2);
            MainScrollViewer.ScrollToVerticalOffset(centerY * newScale - MainScrollViewer.ViewportHeight / 2);
        }

        // --- 完全なセーフガード式アンドゥ/リドゥ ---
        private void SaveStateForUndo()
        {
            // オーバーレイを一時的に外す
            DrawingCanvas.Children.Remove(selectionOverlay); 
            // Removing the overlays keeps the snapshot to map content only. The finally block adds
            // them back whether or not the snapshot succeeds.
            DrawingCanvas.Children.Remove(exportOverlay);
            DrawingCanvas.Children.Remove(areaSelectOverlay);
            DrawingCanvas.Children.Remove(roadBorderOverlay);

            // 状態情報をCanvasのTagに記録
            DrawingCanvas.Tag = FormattableString.Invariant($"{MainScrollViewer.HorizontalOffset},{MainScrollViewer.VerticalOffset},{MapScaleTransform.ScaleX}");

            try
            {
                // オーバーレイを含まないクリーンなXAMLを抽出
                undoStack.Push(GetSafeXaml(DrawingCanvas));
                
                // A new edit starts a new branch of history, so states that could be redone are
                // dropped.
                redoStack.Clear();
                isModified = true;
            }
            catch { } // もし万が一発生したら一行分の操作だけが無効になる（アプリが止まることはない）
            finally
            {
                // 確実に戻す
                DrawingCanvas.Children.Insert(0, roadBorderOverlay);
                DrawingCanvas.Children.Add(selectionOverlay);
                DrawingCanvas.Children.Add(exportOverlay);
                DrawingCanvas.Children.Add(areaSelectOverlay);
            }
        }

        /// <summary>
        /// The current canvas goes onto the redo stack before the older state is restored. For
        /// example, undo [S0, S1] with current C ends with redo [C], the canvas showing S1, and
        /// undo [S0].
        /// </summary>
        private void Undo_Click(object sender, RoutedEventArgs e)
        {
            if (undoStack.Count > 0)
            {
                // オーバーレイを一時的に外して、XAMLに含めないようにする
                DrawingCanvas.Children.Remove(selectionOverlay); 
                DrawingCanvas.Children.Remove(exportOverlay);
                DrawingCanvas.Children.Remove(areaSelectOverlay);
                DrawingCanvas.Children.Remove(roadBorderOverlay);

                // Records the current view in the snapshot pushed to redo, the same way
                // SaveStateForUndo does.
                DrawingCanvas.Tag = FormattableString.Invariant($"{MainScrollViewer.HorizontalOffset},{MainScrollViewer.VerticalOffset},{MapScaleTransform.ScaleX}");
                redoStack.Push(GetSafeXaml(DrawingCanvas));
                RestoreCanvasFromXaml(undoStack.Pop());
                isModified = true;
            }
        }
    }
}
