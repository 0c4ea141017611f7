/*
 * Builds the whole main window in code, with no markup layout. BuildLayout sets the window's size
 * and colours and defines local helpers that style, size and arrange controls. It then gives the
 * buttons their captions and draws the banner icons from vector paths. The eight screen grids are
 * stacked in one host cell under a navigation bar, and each screen is filled with cards of
 * labelled rows and data grids. Banner, navigation bar, host and the two overlays go into a
 * three-row root grid. A few FuncConverter bindings keep the empty-history notice, the splitter
 * mode badge and the baud label in step with other controls.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
namespace EltaTo
{
    public partial class MainWindow : Window
    {
        #region Layout: navigation, screens and dashboard status

        // Navigation bar and the eight screens that SwitchScreen moves between
        internal Grid NavGrid = new();
        /// <summary>
        /// Shown at startup: it is entry 0 of the screens array, the only one made Visible and the
        /// only one whose navigation button starts enabled.
        /// </summary>
        internal Grid DashboardGrid = new();
        internal Grid EnergyMeterGrid = new();
        internal Grid ConfigGrid = new();
        internal Grid AdminSettingsGrid = new();
        internal Grid AlertsGrid = new();
        internal Grid ElvalorCleanupGrid = new();
        internal Grid SplitterGrid = new();
        internal Grid MqttGrid = new();

        // Dashboard status
        internal TextBlock SmartKattSyncStatusTxt = new();
        /// <summary>
        /// Starts as "0"; it is placed in the dashboard status card next to the "Processed jobs:"
        /// label.
        /// </summary>
        internal TextBlock ProcessedCountTxt = new();
        /// <summary>
        /// Starts as a 10-pixel green dot with DbStatusTxt reading "Online"; both sit in the
        /// dashboard status card.
        /// </summary>
        internal Ellipse DbStatusDot = new();
        internal TextBlock DbStatusTxt = new();

        /// <summary>
        /// One-way converter built from a function, for the few layout bindings that compute a
        /// value from another control's state.
        /// </summary>
        private sealed class FuncConverter : IValueConverter
        {
            /// <summary>
            /// Receives only the source value; target type, parameter and culture are ignored, so
            /// one lambda serves any target property.
            /// </summary>
            private readonly Func<object, object> _convert;
            public FuncConverter(Func<object, object> convert) => _convert = convert;
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => _convert(value);
            /// <summary>
            /// Binding.DoNothing tells the binding engine to leave the source unchanged, so a value
            /// written to the target never flows back.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => Binding.DoNothing;
        }

        /// <summary>
        /// Puts the Layout controls into the window: banner, navigation bar, the eight screens in
        /// one cell (the dashboard shown, the others collapsed) and the two full-window overlays.
        /// Event handlers are wired by InitializeComponent; only the navigation buttons created
        /// here get their Click handlers here.
        /// </summary>
        private void BuildLayout()
        {
            Title = "ELVAZO-Print Station";
            // The minimum size keeps the 200-pixel label column of Row and the 390-pixel dashboard
            // column from squeezing the rest to nothing.
            Width = 1280; Height = 820; MinWidth = 1000; MinHeight = 640;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Background = BrushFromHex("#EEF2F6");
            // This one brush is shared by the MQTT banner icon, the cleanup status dot and the
            // splitter diagnostics card border.
            var grey = BrushFromHex("#94A3B8");

            // ---- helpers ----
            TextBlock Txt(TextBlock t, string text = null, double size = 13, bool bold = false)
            {
                // A null text leaves the block's current Text as it is; HistoryDateDisplayTxt and
                // both splitter diagnostics blocks are styled this way. The block passed in is
                // changed and returned, so named fields can be styled inline inside a panel call.
                if (text != null) t.Text = text;
                // Bold is only ever switched on, never reset, so a block styled twice keeps
                // SemiBold once it has it.
                if (bold) t.FontWeight = FontWeights.SemiBold;
                t.FontSize = size; t.Margin = new Thickness(4);
                t.VerticalAlignment = VerticalAlignment.Center; t.TextWrapping = TextWrapping.Wrap;
                return t;
            }
            // Creates a new unnamed block, for fixed text that no other code needs to reach.
            TextBlock Lbl(string text, double size = 13, bool bold = false) => Txt(new TextBlock(), text, size, bold);
            // Width, a margin of 4 and vertical centring are applied together, so a sized control
            // lines up with the labels beside it in a WrapPanel.
            E Sized<E>(E c, double width) where E : FrameworkElement { c.Width = width; c.Margin = new Thickness(4); c.VerticalAlignment = VerticalAlignment.Center; return c; }
            // Children are added in array order. A WPF element can have only one parent, so each
            // control may be passed to these helpers once.
            P Fill<P>(P p, UIElement[] items) where P : Panel { foreach (var i in items) p.Children.Add(i); return p; }
            // A WrapPanel moves buttons and labels onto a new line when the window is too narrow,
            // rather than clipping them.
            WrapPanel H(params UIElement[] items) => Fill(new WrapPanel(), items);
            StackPanel V(params UIElement[] items) => Fill(new StackPanel(), items);
            void Place(Grid g, UIElement e, int row, int col, int colSpan = 1)
            {
                // The span defaults to 1. Status cards pass 2 to cover both dashboard columns.
                Grid.SetRow(e, row); Grid.SetColumn(e, col); Grid.SetColumnSpan(e, colSpan);
                g.Children.Add(e);
            }
            // A label column, the control, and optionally a button or panel after it.
            Grid Row(string label, FrameworkElement control, UIElement after = null)
            {
                // The columns are a fixed 200-pixel label, a star-sized control and an Auto
                // column. For example, "Watch CSV file" gets its label, a text box that stretches,
                // and the Browse button sized to its content.
                var g = new Grid { Margin = new Thickness(0, 1, 0, 1) };
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(200) });
                g.ColumnDefinitions.Add(new ColumnDefinition());
                g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // Any margin the control had before is replaced here.
                control.Margin = new Thickness(4);
                Place(g, Lbl(label), 0, 0);
                Place(g, control, 0, 1);
                if (after != null) Place(g, after, 0, 2);
                return g;
            }
            Border Card(UIElement body, Border b = null)
            {
                // Only a null argument creates the white border. A border passed in keeps its own
                // Background and BorderBrush, as SplitterDiagCard does.
                b ??= new Border { Background = Brushes.White, BorderBrush = BrushFromHex("#CBD5E1") };
                // Thickness, corner radius, padding and margin are always overwritten, even on a
                // border passed in.
                b.Child = body; b.BorderThickness = new Thickness(1); b.CornerRadius = new CornerRadius(6);
                b.Padding = new Thickness(12); b.Margin = new Thickness(8);
                return b;
            }
            Border Group(string title, params UIElement[] items)
            {
                var p = V(items);
                // A null title gives no heading. The drive storage card uses this and supplies its
                // own title block instead.
                if (title != null) p.Children.Insert(0, Lbl(title, 16, true));
                return Card(p);
            }
            Border Badge(Border b, TextBlock t, string text)
            {
                b.Child = Txt(t, text, 12, true); b.CornerRadius = new CornerRadius(10); b.Padding = new Thickness(8, 0, 8, 0);
                // ??= keeps a background that was set before the call, as with the green
                // SpaceFreedBadge; only badges without one get the light grey.
                b.Margin = new Thickness(4); b.Background ??= BrushFromHex("#F1F5F9"); b.HorizontalAlignment = HorizontalAlignment.Left;
                return b;
            }
            CheckBox Chk(CheckBox c, string text) { c.Content = text; c.Margin = new Thickness(4, 6, 4, 6); return c; }
            // Height is set here and Width through Sized, both to the same size, so the ellipse is
            // a circle.
            Ellipse Dot(Ellipse e, double size, Brush fill) { e.Fill = fill; e.Height = size; return Sized(e, size); }
            void Items(ComboBox c, params object[] items)
            {
                // Items that are already a ComboBoxItem are added as they are, keeping their Tag,
                // as for the MQTT data source. Anything else is wrapped with itself as Content, so
                // the combo's Text shows that string.
                foreach (var i in items) c.Items.Add(i as ComboBoxItem ?? new ComboBoxItem { Content = i });
            }
            // The first element docked to one side, the second filling the rest.
            DockPanel Docked(UIElement docked, Dock side, UIElement fill)
            {
                // The dock is set before the children are added. DockPanel stretches its last
                // child by default, so the docked element has to be first and the filler second.
                DockPanel.SetDock(docked, side);
                return Fill(new DockPanel(), new[] { docked, fill });
            }
            // Each screen grid gets exactly one child: a scrolling vertical stack of its groups.
            // This lets long settings pages scroll inside the host cell.
            void Screen(Grid screen, params UIElement[] groups)
                => screen.Children.Add(new ScrollViewer { Content = V(groups), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
            void Overlay(Grid overlay, Border card, double maxWidth, Color dim)
            {
                // The overlay starts collapsed. Once visible, its partly transparent colour dims
                // everything beneath it.
                overlay.Background = new SolidColorBrush(dim); overlay.Visibility = Visibility.Collapsed;
                card.MaxWidth = maxWidth; card.Margin = new Thickness(30); card.VerticalAlignment = VerticalAlignment.Center;
                overlay.Children.Add(card);
                // Root has three rows: banner, navigation bar and host. Spanning all three lets
                // the overlay cover the whole window.
                Grid.SetRowSpan(overlay, 3);
            }
            // Columns are "Header|Path|Format": a Path ending in '?' is a check box column, one
            // ending in '#' is read-only.
            void Columns(DataGrid g, bool editable, bool canAdd, params string[] cols)
            {
                // IsReadOnly is the inverse of editable. canAdd switches on the grid's blank row
                // where the user types a new item.
                g.AutoGenerateColumns = false; g.IsReadOnly = !editable; g.CanUserAddRows = canAdd;
                g.SelectionMode = DataGridSelectionMode.Single; g.HeadersVisibility = DataGridHeadersVisibility.Column;
                // Every grid built here is capped at 280 pixels; HistoryGrid lifts the cap
                // afterwards.
                g.Margin = new Thickness(4); g.MaxHeight = 280;
                foreach (var c in cols)
                {
                    // Each spec needs at least "Header|Path". A third part, when present, becomes
                    // the cell's StringFormat.
                    var p = c.Split('|');
                    bool readOnly = p[1].EndsWith("#");
                    // The markers are trimmed off before the binding path is built. For example,
                    // "Order|SortOrder#" binds SortOrder OneWay in a read-only column, while
                    // "Enabled|IsEnabled?" in an editable grid binds IsEnabled TwoWay as a check
                    // box.
                    var b = new Binding(p[1].TrimEnd('?', '#')) { Mode = editable && !readOnly ? BindingMode.TwoWay : BindingMode.OneWay };
                    // For example, "HH:mm:ss" shows Timestamp as a time only, and "F3" shows 1.5
                    // as 1.500.
                    if (p.Length > 2) b.StringFormat = p[2];
                    // A '?' suffix picks a check box column, and any other path gets a text
                    // column. Both share the binding and read-only flag set below.
                    DataGridBoundColumn col = p[1].EndsWith("?") ? new DataGridCheckBoxColumn() : new DataGridTextColumn();
                    col.Header = p[0]; col.Binding = b; col.IsReadOnly = readOnly;
                    g.Columns.Add(col);
                }
            }
            // A button in every row; its Tag and DataContext are the row.
            DataGridTemplateColumn ButtonColumn(string caption, RoutedEventHandler click)
            {
                // A factory-built template gives each row its own Button instance, created when
                // the row is generated.
                var f = new FrameworkElementFactory(typeof(Button));
                f.SetValue(ContentControl.ContentProperty, caption);
                f.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
                f.SetValue(Control.PaddingProperty, new Thickness(8, 0, 8, 0));
                // A binding with no path binds to the DataContext itself, which is the row item.
                // The click handler can therefore read the row from the button's Tag.
                f.SetBinding(FrameworkElement.TagProperty, new Binding());
                // The same handler is attached to every generated button; the sender tells which
                // row was clicked.
                f.AddHandler(ButtonBase.ClickEvent, click);
                return new DataGridTemplateColumn { Header = caption, CellTemplate = new DataTemplate { VisualTree = f } };
            }

            // ---- button captions ----
            foreach (var (b, caption) in new (Button, string)[]
            {
                (UnlockAdminBtn, "Admin Settings"), (OpenLineConfigBtn, "Line Config"), (OpenEnergyMeterBtn, "Energy Dashboard"),
                (ScanMissingBtn, "Scan Missing Records"), (RefreshLinesBtn, "Refresh Lines"),
                (CloseAdminBtn, "Close"), (BrowseFileBtn, "Browse..."), (UploadPrnBtn, "Upload PRN"), (PreviewPrnBtn, "Preview / Edit PRN"),
                (AddRuleBtn, "Add Rule"), (InitDbBtn, "Initialize Database"), (SaveConfigBtn, "Save Settings"),
                (RefreshStorageSizesBtn, "Refresh Sizes"), (ElvalorCleanNowBtn, "Clean Up Now"), (ReloadCleanupLogBtn, "Reload Log"),
                (OpenCleanupLogBtn, "Open Log File"), (SaveCleanupConfigBtn, "Save Cleanup Settings"),
                (TestReportBtn, "Send Test Report"), (SaveReportConfigBtn, "Save Report Settings"), (SendTestEmailBtn, "Send Test E-mail"),
                (BrowseCsvWatchBtn, "Browse..."), (FixExistingCsvBtn, "Fix All Existing Files Now"), (SaveSyncConfigBtn, "Save Sync Settings"),
                (OpenAdvancedModbusBtn, "Custom Registers..."), (TestEnergyConnectionBtn, "Test Connection"),
                (StartEngineBtn, "Start Printing"), (StopEngineBtn, "Stop Printing"),
                (UpdatePasswordBtn, "Update Password"), (UpdateStopSettingsBtn, "Save Stop Settings"),
                (AdminForceStartBtn, "Force Start (Admin)"), (AdminForceStopBtn, "Force Stop (Admin)"), (ResetLockoutBtn, "Reset Stop Lockout"),
                (TelegramSetupGuideBtn, "Setup Guide"), (TestTelegramBtn, "Send Test Message"), (SaveTelegramSettingsBtn, "Save Telegram Settings"),
                (OpenMqttWebBtn, "Open Web Page"), (TestMqttBtn, "Test Connection"), (PublishMqttNowBtn, "Publish Now"), (SaveMqttBtn, "Save MQTT Settings"),
                (SplitterStartStopBtn, "Start Splitter"), (SaveSplitterSettingsBtn, "Save Splitter Settings"), (SplitterScanPortsBtn, "Scan Ports"),
                (SplitterApplyInputBtn, "Apply Input"), (SplitterSimBtn, "Simulation OFF (Live HW)"), (SplitterAutoFixBtn, "Auto-Fix Splitter"),
                (SplitterCleanVirtualPortsBtn, "Remove Virtual Ports"), (SplitterAddOutputBtn, "Add Output"), (SplitterDeleteOutputBtn, "Delete Selected"),
                (SplitterSetupVirtualPortsBtn, "Register Virtual Ports"), (SplitterCopyIpBtn, "Copy IP"),
                (SplitterAddUpdateSlaveBtn, "Add / Update Slave"), (SplitterRemoveSlaveBtn, "Remove Selected"),
                (CloseErrorOverlayBtn, "Close"), (RetryPrintingBtn, "Retry Printing"),
            })
            {
                // Every button gets the same margin, padding and left alignment, so rows of
                // buttons look alike across screens.
                b.Content = caption;
                b.Margin = new Thickness(4);
                b.Padding = new Thickness(10, 4, 10, 4);
                b.HorizontalAlignment = HorizontalAlignment.Left;
            }

            // ---- top banner ----
            void Put(Canvas c, Shape s, double x = 0, double y = 0) { Canvas.SetLeft(s, x); Canvas.SetTop(s, y); c.Children.Add(s); }
            Shape Paint(Shape s, string data, bool stroke, Brush brush, double thickness = 1)
            {
                // Only Path shapes take geometry data. The ellipses and rectangle pass null and
                // keep the size set just before the call.
                if (s is Path p) p.Data = Geometry.Parse(data);
                // Stroked shapes are drawn as outlines with the given thickness; others are filled
                // solid.
                if (stroke) { s.Stroke = brush; s.StrokeThickness = thickness; } else s.Fill = brush;
                return s;
            }
            // The path coordinates below are in this 24 by 18 canvas space; each path is put at
            // offset 0,0.
            var mqttIcon = new Canvas { Width = 24, Height = 18, Margin = new Thickness(0, 0, 4, 0) };
            Put(mqttIcon, Paint(BannerMqttWings, "M7,16 L17,16 L17,18 L7,18 Z", false, grey));
            Put(mqttIcon, Paint(BannerMqttBody, "M10,10 L14,10 L15.5,16 L8.5,16 Z", false, grey));
            Put(mqttIcon, Paint(BannerMqttStrokes, "M12,10 L12,16 M9.5,13 L14.5,13", true, grey));
            Put(mqttIcon, Paint(BannerMqttWave1, "M8.5,5 A5,5 0 0 1 15.5,5", true, grey, 1.5));
            Put(mqttIcon, Paint(BannerMqttWave2, "M5.5,3 A9,9 0 0 1 18.5,3", true, grey, 1.5));
            // Ellipses have no geometry, so they are sized here and placed by the x and y offsets
            // given to Put.
            BannerMqttHead.Width = BannerMqttHead.Height = 4;
            Put(mqttIcon, Paint(BannerMqttHead, null, false, grey), 10, 6);
            BannerMqttDot.Width = BannerMqttDot.Height = 5;
            Put(mqttIcon, Paint(BannerMqttDot, null, false, grey), 19, 12);
            // The pill shows the icon and then the status text. Each shape and the text are
            // separate members, so their brushes and text can be changed one by one.
            BannerMqttPill.Child = H(mqttIcon, Txt(BannerMqttText, "MQTT • OFF", 12, true));

            // The CPU parts are blue and the RAM parts teal.
            var cpuBrush = BrushFromHex("#2563EB");
            var cpuIcon = new Canvas { Width = 16, Height = 16, Margin = new Thickness(0, 0, 2, 0) };
            BannerCpuBox.Width = BannerCpuBox.Height = 10;
            BannerCpuBox.RadiusX = BannerCpuBox.RadiusY = 1.5;
            // The 10 by 10 box at (3,3) covers 3 to 13 on each axis. The pin strokes run 0 to 3
            // and 13 to 16, touching its edges, and the 4 by 4 core at (6,6) sits in its centre.
            Put(cpuIcon, Paint(BannerCpuBox, null, true, cpuBrush, 1.2), 3, 3);
            BannerCpuCore.Width = BannerCpuCore.Height = 4;
            Put(cpuIcon, Paint(BannerCpuCore, null, false, cpuBrush), 6, 6);
            Put(cpuIcon, Paint(BannerCpuPins, "M5.5,0 V3 M8,0 V3 M10.5,0 V3 M5.5,13 V16 M8,13 V16 M10.5,13 V16 M0,5.5 H3 M0,8 H3 M0,10.5 H3 M13,5.5 H16 M13,8 H16 M13,10.5 H16", true, cpuBrush));
            var ramBrush = BrushFromHex("#0D9488");
            var ramIcon = new Canvas { Width = 20, Height = 14, Margin = new Thickness(6, 0, 2, 0) };
            Put(ramIcon, Paint(BannerRamFrame, "M0.5,2.5 H19.5 V10.5 H0.5 Z M4,10.5 V13.5 M8,10.5 V13.5 M12,10.5 V13.5 M16,10.5 V13.5", true, ramBrush));
            Put(ramIcon, Paint(BannerRamChips, "M2.5,4.5 H6 V8.5 H2.5 Z M8.25,4.5 H11.75 V8.5 H8.25 Z M14,4.5 H17.5 V8.5 H14 Z", false, ramBrush));
            BannerSysStatsPill.Child = H(cpuIcon, Txt(BannerCpuTxt, "CPU --", 12, true), ramIcon, Txt(BannerRamTxt, "RAM --", 12, true));

            // Both pills get the same rounded, bordered look.
            foreach (var pill in new[] { BannerMqttPill, BannerSysStatsPill })
            {
                pill.CornerRadius = new CornerRadius(12); pill.BorderThickness = new Thickness(1); pill.Padding = new Thickness(8, 0, 8, 0);
                pill.Margin = new Thickness(4); pill.Background = BrushFromHex("#F8FAFC"); pill.BorderBrush = BrushFromHex("#CBD5E1");
            }
            // The pills are docked to the right. The title, PRN status and printing status fill
            // the rest of the white banner from the left.
            var top = Docked(H(BannerMqttPill, BannerSysStatsPill), Dock.Right,
                H(Lbl("ELVAZO-Print Station", 20, true), Txt(PrnStatusTxt, "PRN File: Not Loaded", 13, true), Txt(StatusText, "Printing: stopped", 13, true)));
            top.Background = Brushes.White;

            // ---- navigation: the dashboard is open to all, the settings screens only after the admin password ----
            var screens = new (Grid Screen, string Caption)[]
            {
                (DashboardGrid, "Dashboard"), (EnergyMeterGrid, "Energy Meter"), (ConfigGrid, "Sync & Reports"),
                (AdminSettingsGrid, "Passwords & Control"), (AlertsGrid, "Telegram Alerts"), (ElvalorCleanupGrid, "Storage & Cleanup"),
                (SplitterGrid, "Laser Splitter"), (MqttGrid, "MQTT"),
            };
            // ClipToBounds hides anything drawn outside the host cell, such as a sliding screen,
            // so it never paints over the banner or navigation bar.
            var host = new Grid { ClipToBounds = true };
            NavGrid.Background = BrushFromHex("#1E293B");
            // Each screen adds one star-sized column, so the eight navigation buttons share the
            // bar's width equally, in array order.
            for (int i = 0; i < screens.Length; i++)
            {
                // Copied into a local so that each click lambda captures its own grid. Reading
                // screens[i] inside the lambda would use i after the loop has ended, which is 8
                // and out of range.
                var screen = screens[i].Screen;
                NavGrid.ColumnDefinitions.Add(new ColumnDefinition());
                // Only the dashboard button (index 0) starts enabled. EnableSettingsNavigation
                // enables the rest.
                var nav = new Button { Content = screens[i].Caption, Margin = new Thickness(4), Padding = new Thickness(6), IsEnabled = i == 0 };
                // Sliding to the screen already shown would slide it out and leave none visible.
                nav.Click += (_, _) => { if (screen.Visibility != Visibility.Visible) SwitchScreen(screen); };
                Place(NavGrid, nav, 0, i);
                // No row or column is set, so all eight screens overlap in the host's single cell.
                // Visibility alone decides which one shows.
                screen.Visibility = i == 0 ? Visibility.Visible : Visibility.Collapsed;
                host.Children.Add(screen);
            }

            // ---- dashboard ----
            foreach (var s in new[] { FrontStartSlider, FrontStopSlider })
            {
                // Both sliders run from 0 to 100 and start at 0; the labels above them ask the
                // user to slide to the end.
                s.Minimum = 0; s.Maximum = 100; s.Value = 0;
                s.Margin = new Thickness(4, 2, 4, 10);
            }
            // The bare wire list's item template is a horizontal row of three text blocks bound to
            // Date, Time and SpoolId.
            var spoolRow = new FrameworkElementFactory(typeof(StackPanel));
            spoolRow.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            // The column widths are 90, 70 and 170. The header labels are sized 82 and 62 with a
            // margin of 4 each side, taking 90 and 70, so the headers line up with these cells.
            foreach (var (path, width) in new[] { ("Date", 90.0), ("Time", 70.0), ("SpoolId", 170.0) })
            {
                var cell = new FrameworkElementFactory(typeof(TextBlock));
                cell.SetBinding(TextBlock.TextProperty, new Binding(path));
                cell.SetValue(FrameworkElement.WidthProperty, width);
                spoolRow.AppendChild(cell);
            }
            BareWireList.ItemTemplate = new DataTemplate { VisualTree = spoolRow };
            BareWireList.Margin = new Thickness(4);

            // Read-only and with no add row. Timestamp is shown as time of day only, since the
            // date comes from the date picker above.
            Columns(HistoryGrid, false, false, "Time|Timestamp|HH:mm:ss", "Line|LineName", "Spool ID|SpoolId", "Status|Status");
            HistoryGrid.Columns.Add(ButtonColumn("Reprint", ReprintBtn_Click));
            // Lifts the 280-pixel cap that Columns set, so the grid fills historyArea.
            HistoryGrid.MaxHeight = double.PositiveInfinity;
            // The badge gets a new block that nothing else refers to, because its text never
            // changes.
            Badge(EmptyStateOverlay, new TextBlock(), "No print records for this day");
            EmptyStateOverlay.HorizontalAlignment = HorizontalAlignment.Center;
            EmptyStateOverlay.VerticalAlignment = VerticalAlignment.Center;
            // Lets clicks pass through the notice to the grid beneath it.
            EmptyStateOverlay.IsHitTestVisible = false;
            // Shown while the history grid has no rows, whatever collection is bound to it.
            EmptyStateOverlay.SetBinding(VisibilityProperty, new Binding(nameof(ItemsControl.HasItems))
            {
                Source = HistoryGrid,
                Converter = new FuncConverter(v => v is true ? Visibility.Collapsed : Visibility.Visible)
            });
            // Grid and notice share one cell. The notice is added later, so it draws on top, and
            // MinHeight keeps room for it when the grid is empty.
            var historyArea = new Grid { MinHeight = 300 };
            historyArea.Children.Add(HistoryGrid);
            historyArea.Children.Add(EmptyStateOverlay);
            // The heading and the filter row are docked to the top; historyArea takes the
            // remaining height.
            var historyPanel = Docked(V(
                H(Lbl("Print history", 16, true), Txt(HistoryDateDisplayTxt, null, 14, true)),
                H(Lbl("Date:"), Sized(HistoryDatePicker, 140), Lbl("Line:"), Sized(LineFilterCombo, 180), RefreshLinesBtn, ScanMissingBtn)),
                Dock.Top, historyArea);

            // Dashboard row 0 is sized to the status card and row 1 takes the rest. The columns
            // are a fixed 390-pixel left pane and a star-sized history pane.
            DashboardGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            DashboardGrid.RowDefinitions.Add(new RowDefinition());
            DashboardGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(390) });
            DashboardGrid.ColumnDefinitions.Add(new ColumnDefinition());
            // The status card sits in row 0 and spans both columns.
            Place(DashboardGrid, Card(H(
                Txt(DailySpoolCountTxt, "Spools: 0", 14, true), Txt(DailyCsvFixedCountTxt, "CSV fixed: 0", 14, true),
                Lbl("Processed jobs:"), Txt(ProcessedCountTxt, "0", 14, true),
                Lbl("Database:"), Dot(DbStatusDot, 10, BrushFromHex("#16A34A")), Txt(DbStatusTxt, "Online"),
                Txt(SmartKattSyncStatusTxt, "⏳ Waiting for the first SmartKatt sync..."))), 0, 0, 2);
            // The left pane scrolls on its own, so a long bare wire list never pushes the printing
            // sliders off screen.
            Place(DashboardGrid, new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = V(
                    Group("Printing",
                        Lbl("Slide to the end to START printing"), FrontStartSlider,
                        Lbl("Slide to the end to STOP printing"), FrontStopSlider,
                        H(UnlockAdminBtn, OpenLineConfigBtn, OpenEnergyMeterBtn)),
                    Group("Bare wire spools",
                        H(Sized(Lbl("Date", 12, true), 82), Sized(Lbl("Time", 12, true), 62), Lbl("Spool ID", 12, true)),
                        new ScrollViewer { Content = BareWireList, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto })),
            }, 1, 0);
            // The history card fills row 1, column 1.
            Place(DashboardGrid, Card(historyPanel), 1, 1);

            // ---- admin window (overlay) ----
            PrnPreviewTxt.IsReadOnly = true;
            // Placeholder text for the read-only PRN box before any template is uploaded.
            PrnPreviewTxt.Text = "No file uploaded";
            // Mappings are editable and new rows can be added in the grid; the two identifier
            // flags are check box columns.
            Columns(MappingsGrid, true, true, "Column #|ColumnIndex", "Column name|ColumnName", "Line ID|IsLineIdentifier?", "Spool ID|IsSpoolIdentifier?");
            // Rules are editable but have no blank add row; new rules come from AddRuleBtn.
            // SortOrder is read-only because of its '#' marker.
            Columns(RulesGrid, true, false, "Order|SortOrder#", "Rule|RuleName", "Column|ColumnIdentifier", "Operator|Operator",
                "Threshold|ThresholdValue", "Output|OutputValue", "Enabled|IsEnabled?");
            // The Delete button's Tag is the rule row, for DeleteRuleBtn_Click.
            RulesGrid.Columns.Add(ButtonColumn("Delete", DeleteRuleBtn_Click));
            RulesExpander.Header = "Printing rules";
            RulesExpander.Margin = new Thickness(4, 8, 4, 4);
            // The expander holds the rules output file row, the Add Rule button and the rules
            // grid.
            RulesExpander.Content = V(Row("Rules output file", RuleDefaultOutputTxt), AddRuleBtn, RulesGrid);
            // The admin settings form is a scrollable card no wider than 1000 pixels, on a dark
            // overlay over the whole window.
            Overlay(AdminModalOverlay, Card(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = V(Docked(CloseAdminBtn, Dock.Right, Lbl("Admin Settings", 18, true)),
                    Row("Watch CSV file", WatchFilePathTxt, BrowseFileBtn),
                    Row("Label printer", PrinterNameCombo),
                    Row("Keep print log (days)", RetentionDaysTxt),
                    Chk(AutoStartChk, "Start ELVAZO-Print with Windows"),
                    Row("PRN template", PrnPreviewTxt, H(UploadPrnBtn, PreviewPrnBtn)),
                    Lbl("CSV column mappings", 14, true), MappingsGrid,
                    RulesExpander,
                    H(InitDbBtn, SaveConfigBtn)),
            }), 1000, Color.FromArgb(0x99, 0, 0, 0));

            // ---- settings screens ----
            Screen(AdminSettingsGrid, Group("Passwords and control",
                Row("New admin password", NewAdminPwdTxt, UpdatePasswordBtn),
                Row("Stop password (empty = none)", StopPasswordTxt),
                Chk(StopAlertChk, "E-mail an alert on every stop or stop attempt"),
                UpdateStopSettingsBtn,
                Lbl("Printing engine", 14, true),
                H(StartEngineBtn, StopEngineBtn, AdminForceStartBtn, AdminForceStopBtn, ResetLockoutBtn)));

            // Three schedule choices, with Daily (index 0) selected to start.
            Items(ReportScheduleCmb, "Daily", "Both Shifts", "Weekly");
            ReportScheduleCmb.SelectedIndex = 0;
            Screen(ConfigGrid,
                Group("Machine sync and CSV",
                    Chk(SmartKattSyncEnabledChk, "Sync SmartKatt machine records"),
                    Row("Sync interval (minutes)", SmartKattSyncIntervalTxt),
                    Chk(CsvWatchEnabledChk, "Watch the CSV folder and fix dates to dd/MM/yyyy"),
                    Row("CSV watch folder", CsvWatchPathTxt, BrowseCsvWatchBtn),
                    H(FixExistingCsvBtn, SaveSyncConfigBtn)),
                Group("E-mail and reports",
                    Chk(SmtpEnabledChk, "Enable e-mail"),
                    Chk(ScreenAlertsEnabledChk, "Show printer errors on screen"),
                    Row("SMTP host", SmtpHostTxt), Row("SMTP port", SmtpPortTxt), Chk(SmtpUseTlsChk, "Use TLS"),
                    Row("SMTP user", SmtpUserTxt), Row("SMTP password", SmtpPassTxt),
                    Row("From address", SmtpFromEmailTxt), Row("From name", SmtpFromNameTxt), Row("Company name", SmtpCompanyNameTxt),
                    Row("Alert recipients", SmtpToTxt),
                    Chk(AutoReportEnabledChk, "Send production reports automatically"),
                    Row("Report schedule", ReportScheduleCmb), Row("Report recipients", ReportEmailsTxt),
                    Row("Elvalor database", ElvalorDbNameTxt), Row("Elvalor DB user", ElvalorDbUserTxt), Row("Elvalor DB password", ElvalorDbPassTxt),
                    H(SendTestEmailBtn, TestReportBtn, SaveReportConfigBtn)));

            // Quality alert rules are editable and new rows can be added directly in the grid;
            // Enabled is a check box column.
            Columns(QualityAlertRulesGrid, true, true, "CSV column|ColumnName", "Operator|Operator", "Threshold|Threshold", "Enabled|IsEnabled?");
            Screen(AlertsGrid, Group("Telegram",
                TelegramSetupGuideBtn,
                Row("Bot token", TelegramBotTokenTxt), Row("Machine name", TelegramMachineNameTxt),
                Row("Day shift chat ID", TelegramDayChatIdTxt), Row("Day shift start", TelegramDayStartTxt), Row("Day shift end", TelegramDayEndTxt),
                Row("Night shift chat ID", TelegramNightChatIdTxt), Row("Night shift start", TelegramNightStartTxt), Row("Night shift end", TelegramNightEndTxt),
                Chk(TelegramAlertEnabledChk, "Send quality alerts to Telegram"),
                Chk(TelegramEmailAlertEnabledChk, "Also send quality alerts by e-mail"),
                Lbl("Quality alert rules", 14, true), QualityAlertRulesGrid,
                H(TestTelegramBtn, SaveTelegramSettingsBtn)));

            // Three equal columns: Elvalor database, ELVAZO-Print database and drive storage.
            var dbCards = new UniformGrid { Columns = 3 };
            dbCards.Children.Add(Group("Elvalor database", Badge(ElvalorStatusBadge, ElvalorStatusTxt, "Not checked"),
                Txt(ElvalorDbNameDisplay, "-"), Txt(ElvalorTotalSizeTxt, "-", 20, true), Txt(ElvalorBreakdownTxt, "")));
            dbCards.Children.Add(Group("ELVAZO-Print database", Badge(ElvazoStatusBadge, ElvazoStatusTxt, "Not checked"),
                Txt(ElvazoTotalSizeTxt, "-", 20, true), Txt(ElvazoBreakdownTxt, "")));
            // The bar runs 0 to 100, so it takes a used percentage directly.
            DriveProgressBar.Minimum = 0; DriveProgressBar.Maximum = 100;
            DriveProgressBar.Height = 14; DriveProgressBar.Margin = new Thickness(4);
            // A null title, because DriveTitleTxt is the heading here.
            dbCards.Children.Add(Group(null, Txt(DriveTitleTxt, "Drive Storage", 16, true), Txt(DriveUsedPercentTxt, "-"), DriveProgressBar,
                Txt(DriveCapacityTxt, ""), Txt(DriveFreeTxt, "", 14, true)));
            var audit = new Grid { Margin = new Thickness(4) };
            // A 4 by 4 array: a header row, then one row each for the two databases and the drive,
            // with Before, After and Change cells. Element [r,c] is placed at grid row r, column
            // c.
            var auditCells = new[,]
            {
                { Lbl("Cleanup audit", 13, true), Lbl("Before", 13, true), Lbl("After", 13, true), Lbl("Change", 13, true) },
                { Lbl("Elvalor DB"), Txt(AuditElvalorBeforeTxt, "-"), Txt(AuditElvalorAfterTxt, "-"), Txt(AuditElvalorChangeTxt, "-") },
                { Lbl("ELVAZO-Print DB"), Txt(AuditElvazoBeforeTxt, "-"), Txt(AuditElvazoAfterTxt, "-"), Txt(AuditElvazoChangeTxt, "-") },
                { Lbl("Drive"), Txt(AuditDriveBeforeTxt, "-"), Txt(AuditDriveAfterTxt, "-"), Txt(AuditDriveChangeTxt, "-") },
            };
            // Four equal columns.
            for (int c = 0; c < 4; c++) audit.ColumnDefinitions.Add(new ColumnDefinition());
            for (int r = 0; r < 4; r++)
            {
                // Each audit row is sized to its text.
                audit.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                for (int c = 0; c < 4; c++) Place(audit, auditCells[r, c], r, c);
            }
            // A monospaced font keeps the columns of the cleanup log aligned.
            CleanupLogTxt.IsReadOnly = true; CleanupLogTxt.Height = 220; CleanupLogTxt.FontFamily = new FontFamily("Consolas");
            CleanupLogTxt.Margin = new Thickness(4);
            CleanupLogTxt.VerticalScrollBarVisibility = CleanupLogTxt.HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
            // Set before Badge is called, so its ??= keeps this green. The badge stays collapsed
            // until it is made visible.
            SpaceFreedBadge.Background = BrushFromHex("#DCFCE7");
            SpaceFreedBadge.Visibility = Visibility.Collapsed;
            Screen(ElvalorCleanupGrid, Group("Storage and cleanup",
                dbCards,
                H(RefreshStorageSizesBtn, Txt(StorageLastCheckedTxt, "Not checked yet")),
                Chk(ElvalorAutoCleanupEnabledChk, "Clean up old Elvalor records every night"),
                Row("Keep Elvalor records (days)", ElvalorRetentionDaysTxt),
                H(ElvalorCleanNowBtn, SaveCleanupConfigBtn),
                H(Dot(CleanupStatusDot, 10, grey), Txt(CleanupStatusTxt, "No cleanup run yet"), Lbl("Last run:"), Txt(LastCleanupTimeTxt, "-")),
                Badge(SpaceFreedBadge, SpaceFreedBadgeTxt, ""),
                audit,
                H(ReloadCleanupLogBtn, OpenCleanupLogBtn),
                CleanupLogTxt));

            // "Custom Configuration" is what MeterConfigDialog stores as the model, so LoadSettings
            // can select it by Text; the selection handler saves nothing for it.
            Items(EnergyModelCombo, "Selec MFM383A-C", "Elmeasure LG+ 5310", "Schneider EM6400", "Multispan MFM", "Custom Configuration");
            // Editable, so a COM port name can be typed as well as picked.
            EnergyPortCombo.IsEditable = true;
            Screen(EnergyMeterGrid, Group("Energy meter",
                Row("Meter model", EnergyModelCombo, OpenAdvancedModbusBtn),
                Row("COM port", EnergyPortCombo), Row("Slave ID", EnergySlaveIdTxt), Row("Poll interval (ms)", EnergyIntervalTxt),
                Chk(EnergyAutoStartChk, "Start polling when the energy dashboard opens"),
                H(TestEnergyConnectionBtn, Txt(ConnectionStatusTxt, "", 13, true)),
                Lbl("Port, slave ID, interval and auto-start are saved by any Save Settings button.", 12)));

            // Editable like the energy meter port.
            SplitterInputPortCombo.IsEditable = true;
            // The same five baud rates as the output combo, but no item is preselected here, while
            // the output combo starts at 9600.
            Items(SplitterInputBaudCombo, "9600", "19200", "38400", "57600", "115200");
            Items(SplitterAddOutBaudCombo, "9600", "19200", "38400", "57600", "115200");
            SplitterAddOutBaudCombo.SelectedIndex = 0;
            // Starts at index 0, "COM Port (serial)".
            Items(SplitterAddOutTypeCombo, "COM Port (serial)", "TCP Modbus", "TCP JSON");
            SplitterAddOutTypeCombo.SelectedIndex = 0;
            // These colours are set before the border goes through Card, which keeps them.
            SplitterDiagCard.Background = BrushFromHex("#F8FAFC");
            SplitterDiagCard.BorderBrush = grey;
            SplitterDiagProblemBorder.Background = BrushFromHex("#FEF2F2");
            SplitterDiagSolutionBorder.Background = BrushFromHex("#F0FDF4");
            // Each diagnostics border wraps its own text block, with padding and vertical spacing.
            foreach (var (b, t) in new[] { (SplitterDiagProblemBorder, SplitterDiagProblemTxt), (SplitterDiagSolutionBorder, SplitterDiagSolutionTxt) })
            {
                b.Child = Txt(t); b.Padding = new Thickness(6); b.Margin = new Thickness(0, 4, 0, 4);
            }
            // The return value is not needed: Card fills SplitterDiagCard itself, which is placed
            // as a whole in the splitter screen below.
            Card(V(H(Txt(SplitterDiagIcon, "⚪", 16), Txt(SplitterDiagTitle, "Diagnostics", 15, true)),
                SplitterDiagProblemBorder, SplitterDiagSolutionBorder,
                H(SplitterAutoFixBtn, SplitterCleanVirtualPortsBtn)), SplitterDiagCard);
            // Outputs are display-only; they are added and removed with the buttons below the
            // grid.
            Columns(SplitterOutputsGrid, false, false, "Type|RelayType", "Port|OutputPort", "Pair|PairBridge", "Baud / protocol|BaudOrProto",
                "Label|Label", "Status|LiveStatus", "Relayed|RelayedTx");
            // Measurements use "F3", so 0.25 shows as 0.250. The update time is shown as time of
            // day.
            Columns(SplitterMicrometersGrid, false, false, "Slave|SlaveId", "Name|Name", "Nominal X|NominalX|F3", "Nominal Y|NominalY|F3",
                "X (mm)|X|F3", "Y (mm)|Y|F3", "Area (mm²)|Area|F3", "Raw X|RawX", "Raw Y|RawY", "Status|StatusText", "Updated|LastUpdated|HH:mm:ss");
            // The splitter screen has status and control, input settings, the diagnostics card,
            // outputs and micrometers, top to bottom.
            Screen(SplitterGrid,
                Group("Laser splitter",
                    H(Txt(SplitterStatusTxt, "Status: -", 14, true), Badge(SplitterModeBadgeBorder, SplitterModeBadgeTxt, "● STOPPED")),
                    H(SplitterStartStopBtn, SplitterSimBtn, SaveSplitterSettingsBtn),
                    Chk(SplitterAutoStartChk, "Start the splitter with the application"),
                    Row("Inspect slave", SplitterInspectSlaveCombo),
                    H(Lbl("X:"), Txt(SplitterLiveXTxt, "-", 16, true), Lbl("Y:"), Txt(SplitterLiveYTxt, "-", 16, true), Lbl("Area:"), Txt(SplitterLiveAreaTxt, "-", 16, true))),
                Group("Input",
                    Row("Input COM port", SplitterInputPortCombo, SplitterScanPortsBtn),
                    Row("Baud rate", SplitterInputBaudCombo), Row("Poll interval (ms)", SplitterPollMsTxt),
                    SplitterApplyInputBtn, Txt(SplitterDetectedPortsTxt, "")),
                SplitterDiagCard,
                Group("Outputs",
                    Txt(SplitterClientsTxt, "TCP Clients: 0"), SplitterOutputsGrid,
                    H(Sized(SplitterAddOutTypeCombo, 160), Txt(SplitterAddOutPortLbl, "Port:"), Sized(SplitterAddOutPortTxt, 80),
                        Txt(SplitterAddOutBaudLbl, "Baud:"), Sized(SplitterAddOutBaudCombo, 90), Lbl("Label:"), Sized(SplitterAddOutLabelTxt, 180), SplitterAddOutputBtn),
                    H(SplitterDeleteOutputBtn, SplitterSetupVirtualPortsBtn),
                    H(Txt(SplitterRemoteIpTxt, ""), SplitterCopyIpBtn)),
                Group("Micrometers",
                    SplitterMicrometersGrid,
                    H(Lbl("Slave ID:"), Sized(SplitterAddSlaveIdTxt, 50), Lbl("Name:"), Sized(SplitterAddSlaveTagTxt, 180),
                        Lbl("Nominal X:"), Sized(SplitterAddNomXTxt, 70), Lbl("Nominal Y:"), Sized(SplitterAddNomYTxt, 70),
                        SplitterAddUpdateSlaveBtn, SplitterRemoveSlaveBtn)));
            // RefreshSplitterUi writes STOPPED / SIMULATION / LIVE into the badge text; its
            // background follows that text.
            SplitterModeBadgeBorder.SetBinding(Border.BackgroundProperty, new Binding(nameof(TextBlock.Text))
            {
                Source = SplitterModeBadgeTxt,
                Converter = new FuncConverter(v => BrushFromHex((v as string ?? "").Contains("LIVE") ? "#DCFCE7" : (v as string ?? "").Contains("SIMULATION") ? "#FEF3C7" : "#E2E8F0"))
            });
            // The baud label dims with its combo, which is disabled for TCP outputs.
            SplitterAddOutBaudLbl.SetBinding(OpacityProperty, new Binding(nameof(IsEnabled))
            {
                Source = SplitterAddOutBaudCombo,
                Converter = new FuncConverter(v => v is true ? 1.0 : 0.4)
            });

            // These items carry a Tag next to the display text, and Items adds them unwrapped.
            Items(MqttDataSourceCombo,
                new ComboBoxItem { Content = "SQL Server (publish lines)", Tag = "SqlServer" },
                new ComboBoxItem { Content = "LabVIEW over MQTT (listen)", Tag = "LabViewMqtt" });
            MqttDataSourceCombo.SelectedIndex = 0;
            // Plain strings, so each shown text is the mode name itself; "Auto" is selected to
            // start.
            Items(MqttModeCombo, "Auto", "BuiltInBroker", "Client");
            MqttModeCombo.SelectedIndex = 0;
            // Disabled to start.
            OpenMqttWebBtn.IsEnabled = false;
            // Read-only preview of per-line values.
            Columns(MqttPreviewGrid, false, false, "Controller|ControllerID", "Line|Line", "Status|StatusText", "Spool ID|SpoolID", "Metal|Metal",
                "Dia|Dia", "Speed|Speed", "Length|Length", "Pinholes|PinholeTotal", "Alarms|Alarms", "Updated|Updated");
            // A status group, a settings group and the line preview grid.
            Screen(MqttGrid,
                Group("MQTT status",
                    H(Dot(MqttStatusDot, 12, BrushFromHex("#7F8C8D")), Txt(MqttStatusStateTxt, "Disabled", 14, true)),
                    Txt(MqttActiveModeTxt, "Mode: Idle"), Txt(MqttEndpointTxt, "Endpoint: --"), Txt(MqttLinesCountTxt, "0 Lines"),
                    Txt(MqttMessagesSentTxt, "Sent: 0 | Last: Never"),
                    H(Txt(MqttWebStatusTxt, "Disabled"), OpenMqttWebBtn),
                    Txt(MqttLastErrorTxt, "Last Error: None")),
                Group("MQTT",
                    Chk(MqttEnabledChk, "Enable MQTT"), Chk(MqttRetainChk, "Retain messages"), Chk(MqttWebEnabledChk, "Enable web status page"),
                    Row("Data source", MqttDataSourceCombo), Row("Mode", MqttModeCombo),
                    Row("Controller ID", MqttControllerIdTxt), Row("Controller type", MqttControllerTypeTxt),
                    Row("Broker host", MqttBrokerHostTxt), Row("Broker port", MqttBrokerPortTxt),
                    Row("Topic namespace", MqttNamespaceTxt), Row("Publish interval (ms)", MqttIntervalMsTxt),
                    Row("Username", MqttUsernameTxt), Row("Password", MqttPasswordTxt), Row("Web page port", MqttWebPortTxt),
                    H(TestMqttBtn, PublishMqttNowBtn, SaveMqttBtn)),
                Group("Line preview", MqttPreviewGrid));

            // ---- error overlay ----
            var errTitle = Lbl("⚠ Printer error", 20, true);
            // Red title text on the error card.
            errTitle.Foreground = BrushFromHex("#B91C1C");
            // A narrower card, at most 600 pixels, on a red-tinted overlay.
            Overlay(ErrorOverlay, Card(V(errTitle, Txt(ErrorOverlayMessageTxt, "", 14), H(RetryPrintingBtn, CloseErrorOverlayBtn))),
                600, Color.FromArgb(0xAA, 0x40, 0, 0));

            // ---- window ----
            var root = new Grid();
            // Banner and navigation bar rows are sized to their content; the third row gives the
            // host the rest of the window.
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition());
            Place(root, top, 0, 0);
            Place(root, NavGrid, 1, 0);
            Place(root, host, 2, 0);
            // The overlays are added after the host, so they draw above every screen, and the
            // error overlay draws above the admin one.
            root.Children.Add(AdminModalOverlay);
            root.Children.Add(ErrorOverlay);
            // Setting Content makes the whole built tree the window's visual content.
            Content = root;
        }

        /// <summary>
        /// Enables the navigation buttons of the seven settings screens. Called once the admin
        /// password has been accepted; until then only the dashboard can be opened.
        /// </summary>
        private void EnableSettingsNavigation()
        {
            // Every button in NavGrid is enabled, the dashboard's included. Only the navigation
            // buttons are placed in NavGrid, so nothing else is affected.
            foreach (var b in NavGrid.Children.OfType<Button>()) b.IsEnabled = true;
        }

        #endregion
    }
}
