/*
 * Handles screen changes for the main window's eight content grids and supplies the value
 * converters that its bindings use. It also runs the periodic data work: loading the job history
 * from SQL Server, or from the watched CSV file when the query fails; the scheduled tick that
 * fires the shift chime, nightly cleanup, morning CSV repair and e-mail reports; and the SmartKatt
 * sync and staging cleanup. The tick decides what is due on the UI dispatcher and saves each run
 * date through the repository, then hands mail and cleanup calls to a background task.
 * LoadRecentJobs is the shared refresh point that sync and CSV repair call after they change data.
 * The control fields at the end are created in code, and InitializeComponent attaches their event
 * handlers.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Microsoft.Data.SqlClient;
using System.Windows.Media.Animation;
using MQTTnet;
using System.IO.Ports;
using System.Net.Sockets;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Windows.Media;
using System.Windows.Shapes;
namespace EltaTo
{
    public partial class MainWindow : Window
    {
        #region Animations & UI Helpers

        /// <summary>
        /// Fades an element in over 0.25 s. When the element is one of the eight screens and
        /// differs from the screen judged current, it also slides 40 px into place. An element
        /// outside the list only fades, plus the optional scale pop at the end.
        /// </summary>
        private void AnimateIn(UIElement element)
        {
            // A null or identity transform is replaced by a centred 1:1 ScaleTransform.
            // Transform.Identity is a shared frozen instance and cannot be animated, so the later
            // steps need a real transform object.
            if (element.RenderTransform == null || element.RenderTransform == Transform.Identity)
            {
                element.RenderTransformOrigin = new Point(0.5, 0.5);
                element.RenderTransform = new ScaleTransform(1.0, 1.0);
            }

            double dur = 0.25;
            // The array order sets the slide direction: a higher index counts as lying to the
            // right. It matches the array in SwitchScreen, so both methods agree on direction.
            UIElement[] screens = { DashboardGrid, EnergyMeterGrid, ConfigGrid, AdminSettingsGrid, AlertsGrid, ElvalorCleanupGrid, SplitterGrid, MqttGrid };

            // หาตำแหน่งหน้าจอปัจจุบันก่อนย้ายไป
            int oldIndex = 0;
            // The current screen is the first visible grid in array order, and index 0 when none
            // is visible. When NavGrid exists and is fully opaque, the condition is already true
            // at i = 0, so oldIndex stays 0 whatever is visible.
            for (int i = 0; i < screens.Length; i++)
            {
                if (screens[i].Visibility == Visibility.Visible || (NavGrid != null && NavGrid.Opacity == 1))
                {
                    oldIndex = i;
                    break;
                }
            }
            // IndexOf returns -1 for an element not in the array, which skips the slide setup
            // below.
            int newIndex = Array.IndexOf(screens, element);

            // เซ็ตตำแหน่งเริ่มต้น (ซ้าย หรือ ขวา)
            if (newIndex != -1 && oldIndex != -1 && newIndex != oldIndex)
            {
                // Example: going from ConfigGrid (index 2) to MqttGrid (index 7) starts the
                // element 40 px to the right. Going from index 2 back to DashboardGrid (0) starts
                // it 40 px to the left. This replaces any existing transform, including the
                // ScaleTransform set above.
                element.RenderTransform = new TranslateTransform(newIndex > oldIndex ? 40 : -40, 0);
            }

            // Opacity is zeroed before the element becomes visible, so it does not show at full
            // opacity before the fade begins.
            element.Opacity = 0;
            element.Visibility = Visibility.Visible;

            // Fade In
            var fade = new DoubleAnimation { From = 0, To = 1, Duration = TimeSpan.FromSeconds(dur) };
            // BeginAnimation replaces any opacity animation already running on the element, so
            // each call restarts the fade from 0.
            element.BeginAnimation(UIElement.OpacityProperty, fade);

            // Slide เข้าหาจุดศูนย์กลางของมัน
            if (element.RenderTransform is TranslateTransform)
            {
                // No From value is set, so the slide starts from the current X: 40, -40, or
                // wherever an earlier slide left it. It always ends at 0.
                var slide = new DoubleAnimation { To = 0, Duration = TimeSpan.FromSeconds(dur) };
                element.RenderTransform.BeginAnimation(TranslateTransform.XProperty, slide);
            }

            // A TranslateTransform and the 1:1 ScaleTransform both have M11 = 1, so this branch
            // skips them. It runs only when the current transform scales X by more than 5%; for
            // example, M11 = 0.9 gives |0.9 - 1| = 0.1 > 0.05. The transform is then replaced by a
            // 1.05 scale that eases down to 1.0 over the same 0.25 s.
            if (Math.Abs(element.RenderTransform.Value.M11 - 1.0) > 0.05)
            {
                var scaleTrans = new ScaleTransform(1.05, 1.05);
                element.RenderTransform = scaleTrans;
                var ease = new QuadraticEase { EasingMode = EasingMode.EaseOut };
                var anim = new DoubleAnimation(1.05, 1.0, TimeSpan.FromSeconds(dur)) { EasingFunction = ease };
                // One animation instance drives both axes, so X and Y scale stay equal throughout
                // the pop.
                scaleTrans.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
                scaleTrans.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
            }
        }

        /// <summary>
        /// When the target is one of the eight screens, the visible screen slides out and the
        /// target slides in horizontally. Any other element is passed to AnimateIn. Direction
        /// follows array order, as in AnimateIn.
        /// </summary>
        private void SwitchScreen(UIElement targetScreen)
        {
            var activeScreens = new[] { DashboardGrid, EnergyMeterGrid, ConfigGrid, AdminSettingsGrid, AlertsGrid, ElvalorCleanupGrid, SplitterGrid, MqttGrid };
            
            // ตรวจตำแหน่งเดิม
            int oldIndex = 0;
            for (int i = 0; i < activeScreens.Length; i++)
            {
                // Uses the same current-screen rule as AnimateIn: the first visible grid, or index
                // 0 when NavGrid is fully opaque or nothing is visible.
                if (activeScreens[i].Visibility == Visibility.Visible || (NavGrid != null && NavGrid.Opacity == 1)) 
                { oldIndex = i; break; }
            }
            int newIndex = Array.IndexOf(activeScreens, targetScreen);
            // The slide distance is the target's rendered width, so screens travel a full width.
            // Before the first layout ActualWidth is 0, and 900 px is used instead. Example: a
            // 1280 px wide target moving forward starts at X = 1280, and the old screen leaves
            // toward X = -1280.
            double offset = targetScreen is FrameworkElement fe && fe.ActualWidth > 0 ? fe.ActualWidth : 900;

            // This is the same membership test as newIndex being other than -1.
            if (targetScreen == DashboardGrid || targetScreen == EnergyMeterGrid || targetScreen == ConfigGrid || targetScreen == AdminSettingsGrid || targetScreen == AlertsGrid || targetScreen == ElvalorCleanupGrid || targetScreen == SplitterGrid || targetScreen == MqttGrid)
            {
                // slide เดิมออก
                foreach (var screen in activeScreens)
                {
                    // Only screens that are currently visible are animated out; collapsed ones
                    // keep their transforms as they are.
                    if (screen.Visibility != Visibility.Visible) continue;
                    // A forward move to a higher index pushes the old screen left (-offset); a
                    // backward move pushes it right (+offset).
                    var outOffset = (oldIndex != -1 && newIndex > oldIndex) ? -offset : offset;
                    var slideOut = new DoubleAnimation { To = outOffset, Duration = TimeSpan.FromSeconds(0.22) };
                    // When the slide-out ends, the screen is collapsed. Its X animation is then
                    // removed (BeginAnimation with null) and X is reset to 0. Without this, the
                    // animation would keep holding the off-screen offset the next time the screen
                    // is shown.
                    slideOut.Completed += (s, ev) => { screen.Visibility = Visibility.Collapsed; if (screen.RenderTransform is TranslateTransform tt) { tt.BeginAnimation(TranslateTransform.XProperty, null); tt.X = 0; } };
                    screen.RenderTransformOrigin = new Point(0.5, 0.5);
                    // A screen without a TranslateTransform gets a fresh one. Its completion
                    // handler restores Transform.Identity instead of resetting X, which is the
                    // state AnimateIn's first check handles.
                    if (screen.RenderTransform is TranslateTransform translate) translate.BeginAnimation(TranslateTransform.XProperty, slideOut);
                    else { screen.RenderTransform = new TranslateTransform(); var newSlideOut = new DoubleAnimation { To = outOffset, Duration = TimeSpan.FromSeconds(0.22) }; newSlideOut.Completed += (s, ev) => { screen.Visibility = Visibility.Collapsed; screen.RenderTransform = Transform.Identity; }; screen.RenderTransform.BeginAnimation(TranslateTransform.XProperty, newSlideOut); }
                }
                // slide ใหม่เข้า
                targetScreen.RenderTransformOrigin = new Point(0.5, 0.5);
                // The target's transform is replaced outright, so an animation still running on
                // its previous transform no longer moves it. The target starts one full width
                // away, on the side it enters from.
                targetScreen.RenderTransform = new TranslateTransform(newIndex > oldIndex ? offset : -offset, 0);
                // Opacity is set straight to 1 because this path animates only position, not a
                // fade.
                targetScreen.Opacity = 1; targetScreen.Visibility = Visibility.Visible;
                // The slide-in takes 0.28 s, against 0.22 s for the slide-out. A strong ease-out
                // (exponent 4) covers most of the distance early, and the screen then settles
                // slowly at X = 0.
                var slideIn = new DoubleAnimation { To = 0, Duration = TimeSpan.FromSeconds(0.28), EasingFunction = new ExponentialEase { EasingMode = EasingMode.EaseOut, Exponent = 4 } };
                ((TranslateTransform)targetScreen.RenderTransform).BeginAnimation(TranslateTransform.XProperty, slideIn);
                // Returning here keeps listed screens from also getting AnimateIn's fade and
                // offset.
                return;
            }

            // ใช้ AnimateIn สำหรับหน้าจอเดี่ยว
            AnimateIn(targetScreen);
            return;
        }

        // กำหนดคลาสพวก Converter เอาไว้
        public class BoolToTextConverter : System.Windows.Data.IValueConverter
        {
            /// <summary>
            /// Only a boxed true yields the enabled label. False, null or any non-bool value gets
            /// the off label.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => value is bool b && b ? "✔ ให้ทำงาน" : "ปิด";
            /// <summary>
            /// ConvertBack returns the displayed value unchanged, with no mapping back to the
            /// source type. Every converter in this region does the same.
            /// </summary>
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;
        }
        public class BoolToColorConverter : System.Windows.Data.IValueConverter
        {
            /// <summary>
            /// True maps to one fixed RGB brush and anything else to another. A new brush object is
            /// created on every call.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => value is bool b && b
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(134, 239, 172))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(148, 163, 184));
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;
        }
        public class BoolToBorderConverter : System.Windows.Data.IValueConverter
        {
            /// <summary>
            /// Only true gives a visible, partly transparent brush (alpha 55 of 255). False, null
            /// or a non-bool value gives a transparent border.
            /// </summary>
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
                => value is bool b && b
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(55, 34, 197, 94))
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;
        }
        public class JobStatusToColorConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // A null or non-string value becomes an empty string, which falls through to the
                // default brush.
                var status = value as string ?? "";
                // The comparison is exact and case-sensitive. "Queued" and "Auto-Matched" get the
                // opaque brush; every other status, including empty, gets a brush with alpha 35.
                if (status == "Queued" || status == "Auto-Matched")
                {
                    return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(30, 41, 59));
                }
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(35, 220, 38, 38));
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;
        }

        public class EnergyModeToVisibilityConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // Only EnergyMode.Physical is visible. Other modes and non-enum values collapse,
                // so the bound element takes no layout space.
                return value is EnergyMode mode && mode == EnergyMode.Physical
                    ? System.Windows.Visibility.Visible
                    : System.Windows.Visibility.Collapsed;
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;
        }

        public class EnergyModeToStringConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                // The enum member name is shown as it is. Anything that is not an EnergyMode
                // becomes an empty string.
                return value is EnergyMode mode ? mode.ToString() : string.Empty;
            }

            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;
        }
        // Converter สำหรับสีข้าง (Left Bar) ถ้าคิวมีปัญหาให้เป็นสีแดง
        public class JobStatusToBorderColorConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var status = value as string ?? "";
                // Only the exact, case-sensitive strings "Out of Range" and "Parse Failed" get the
                // solid bar. A status with any extra text or different casing falls through to
                // transparent.
                if (status == "Out of Range" || status == "Parse Failed") return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(220, 38, 38));
                return new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Transparent);
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;
        }

        // ส่งข้อความภาษาไทยลงป้ายสถานะ
        public class JobStatusToTextConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                var status = value as string ?? "";
                // Uses the same exact matching as the border converter, so the side bar and this
                // label always agree. Any other status, including empty, shows the default label.
                if (status == "Out of Range") return "⚠️ เลยกรอบผ้า";
                if (status == "Parse Failed") return "❌ อ่านไฟล์ล้มเหลว";
                return "พร้อมรอพิมพ์";
            }
            public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) => value;
        }


        #endregion

        #region Providers & Views
        private void RefreshPrinters()
        {
            // InstalledPrinters is a collection of printer name strings, and Cast<string> exposes
            // it as IEnumerable<string> for the combo. The sequence is lazy, so the names are read
            // when the combo enumerates it.
            PrinterNameCombo.ItemsSource = System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>();
        }

        #endregion

        #region Timers & Data Link

        /// <summary>
        /// Rebuilds _viewModel.Jobs from the ProcessingJobs table, newest Id first. If the
        /// connection or read fails, the catch either reloads the list from the watched CSV file or
        /// leaves it alone, depending on _simulatedJobCount. In both cases it marks the database as
        /// offline.
        /// </summary>
        private void LoadRecentJobs()
        {
            // Without a service no connection string can be built, so the current list is left
            // untouched rather than cleared.
            if (_service == null) return;
            try
            {
                // The using declarations dispose the reader, command and connection at the end of
                // the try block. This also happens when an exception jumps to the catch.
                using var connection = new SqlConnection(_service.BuildConnectionString(_config.ElvalorDbName, _config.ElvalorDbUser, _config.ElvalorDbPass));
                connection.Open();
                // The SELECT column order fixes the ordinals used below (0 = Id to 15 =
                // WarnWidth). LEFT keeps ProductModel up to its first ':'; appending ':'
                // guarantees CHARINDEX finds one. For example, "ABC: 120x" gives "ABC" and "XYZ"
                // gives "XYZ". The joins match line names under Thai_CI_AI, which ignores case and
                // accents. A line with no matching EquipConfigs row falls back to the
                // unknown-machine label. There is no TOP, so every row is read.
                using var command = new SqlCommand(@"
 SELECT Id, ISNULL(WorkOrder,'-'),
        ISNULL(Barcode,''),
        ISNULL(Line,''),
        LEFT(ISNULL(ProductModel,'-'), CHARINDEX(':',ISNULL(ProductModel,'-')+':')-1),
        ISNULL(InchingX,0),  ISNULL(InchingY,0),
        ISNULL(RunningX,0),  ISNULL(RunningY,0),
        ISNULL(ChangeX,0),   ISNULL(ChangeY,0),
        ISNULL(e1.MachineName, 'ไม่รู้จัก'),
        ISNULL(e2.MachineName, 'ไม่รู้จัก'),
        ProcessedAt, Status, WarnWidth
 FROM ProcessingJobs j
 LEFT JOIN EquipConfigs e1 ON j.EnterDev1 = e1.Line_Name COLLATE Thai_CI_AI
 LEFT JOIN EquipConfigs e2 ON j.EnterDev2 = e2.Line_Name COLLATE Thai_CI_AI
 ORDER BY Id DESC", connection);
                using var reader = command.ExecuteReader();

                // The list is cleared only after the reader opens. A failure to connect or run the
                // query therefore leaves the old jobs in place for the catch to handle.
                _viewModel.Jobs.Clear();
                while (reader.Read())
                {
                    // Ordinal 13 is ProcessedAt.
                    var processedAt = reader.GetDateTime(13);
                    // ถ้าเป็นงาน SmartKatt Auto-Sync ที่บันทึกเป็น UTC ให้แปลงเป็น Local Time ตอนแสดงผล
                    if (Math.Abs((DateTime.UtcNow - processedAt).TotalMinutes) < 5 && (DateTime.Now - processedAt).TotalHours > 3)
                    {
                        // A stamp within 5 minutes of UtcNow but more than 3 hours behind local
                        // time is taken as a fresh UTC value. ToLocalTime treats the reader's
                        // unspecified-kind value as UTC. Example at UTC+7, local 14:00 (07:00
                        // UTC): a row stamped 06:58 is 2 minutes from UtcNow and over 7 hours
                        // behind local time, so it becomes 13:58. The test cannot pass in zones
                        // less than about 3 hours ahead of UTC.
                        processedAt = processedAt.ToLocalTime();
                    }

                    // The IsDBNull checks on ordinals 1 to 4 repeat the query's ISNULL defaults.
                    // Trimming ProductModel removes a space left before the cut-off ':', as in
                    // "ABC :".
                    _viewModel.Jobs.Add(new ProcessingJob
                    {
                        Id = reader.GetInt64(0),
                        WorkOrder = reader.IsDBNull(1) ? "-" : reader.GetString(1),
                        BarcodePalletNumber = reader.IsDBNull(2) ? "-" : reader.GetString(2),
                        Line = reader.IsDBNull(3) ? "" : reader.GetString(3),
                        ProductModel = reader.IsDBNull(4) ? "-" : reader.GetString(4).Trim(),
                        InchingOffsetX = reader.GetDouble(5),
                        InchingOffsetY = reader.GetDouble(6),
                        RunningOffsetX = reader.GetDouble(7),
                        RunningOffsetY = reader.GetDouble(8),
                        ChangeOffsetX = reader.GetDouble(9),
                        ChangeOffsetY = reader.GetDouble(10),
                        EnterDev1Name = reader.GetString(11),
                        EnterDev2Name = reader.GetString(12),
                        DateProcessed = processedAt,
                        Status = reader.GetString(14),
                        WarnWidth = reader.GetDouble(15)
                    });
                }
            }
            catch (Exception ex)
            {
                // When _simulatedJobCount is below 1, the list is rebuilt from the watch file.
                // Otherwise the counter is reset to 0, so the next failure takes the file path.
                // The offline indicator and the diagnostics entry follow in either case.
                if (_simulatedJobCount < 1)
                {
                    _viewModel.Jobs.Clear();

                    // Tries the current culture first, then the invariant culture. Text that
                    // neither accepts gets the caller's fallback, which is DateTime.Now in the one
                    // call below.
                    DateTime TryParseDateTime(string text, DateTime fallback)
                    {
                        text = text.Trim();
                        if (DateTime.TryParse(text, System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out var parsed))
                            return parsed;
                        if (DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
                            return parsed;
                        return fallback;
                    }

                    // NumberStyles.Float allows a sign, a decimal point and an exponent, but no
                    // thousands separators. In a culture whose decimal separator is a comma,
                    // "12.5" fails the first attempt and then parses as 12.5 under the invariant
                    // culture. Text that neither accepts becomes 0.0, so a bad number reads as a
                    // zero offset.
                    double TryParseDouble(string text)
                    {
                        text = text.Trim();
                        if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var parsed))
                            return parsed;
                        if (double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed))
                            return parsed;
                        return 0.0;
                    }

                    // Builds a job for the short-form rows. Ids continue from the last job in the
                    // list; because the list was cleared first, file rows are numbered 1, 2, 3 in
                    // file order.
                    ProcessingJob CreateJob(string workOrder, string barcode, string line, string productModel,
                                            double inchX, double inchY, double runX, double runY, double changeX, double changeY,
                                            string dev1, string dev2, DateTime processedAt, string status, double warnWidth)
                    {
                        return new ProcessingJob
                        {
                            Id = _viewModel.Jobs.Count > 0 ? _viewModel.Jobs[_viewModel.Jobs.Count - 1].Id + 1 : 1,
                            WorkOrder = workOrder,
                            BarcodePalletNumber = barcode,
                            Line = line,
                            ProductModel = productModel,
                            InchingOffsetX = inchX,
                            InchingOffsetY = inchY,
                            RunningOffsetX = runX,
                            RunningOffsetY = runY,
                            ChangeOffsetX = changeX,
                            ChangeOffsetY = changeY,
                            EnterDev1Name = dev1,
                            EnterDev2Name = dev2,
                            DateProcessed = processedAt,
                            Status = status,
                            WarnWidth = warnWidth
                        };
                    }

                    // File.ReadLines reads lines lazily as the loop runs. A missing watch file
                    // yields no rows, so the list stays empty.
                    var rows = File.Exists(_config.WatchFilePath)
                        ? File.ReadLines(_config.WatchFilePath)
                        : Enumerable.Empty<string>();

                    foreach (var row in rows)
                    {
                        if (string.IsNullOrWhiteSpace(row)) continue;

                        // A plain comma split with each field trimmed. Quotes get no special
                        // treatment, so a comma inside quotes still splits the field.
                        var fields = row.Split(',');

                        for (int i = 0; i < fields.Length; i++)
                        {
                            fields[i] = fields[i].Trim();
                        }

                        // Rows of 16 or more fields use the full layout. Field 0 is the work
                        // order, 1 the line, 2 the model, 5 to 10 the offsets, 11 and 12 the
                        // device names, 13 the processed time, 14 the status and 15 the warning
                        // width. Fields after 15 are ignored, and BarcodePalletNumber is not set
                        // on this path.
                        if (fields.Length >= 16)
                        {
                            var lineText = fields.Length > 1 ? fields[1] : "";
                            var modelText = fields.Length > 2 ? fields[2] : "-";
                            var inchX = TryParseDouble(fields[5]);
                            var inchY = TryParseDouble(fields[6]);
                            var runX = TryParseDouble(fields[7]);
                            var runY = TryParseDouble(fields[8]);
                            var changeX = TryParseDouble(fields[9]);
                            var changeY = TryParseDouble(fields[10]);
                            var dev1 = fields.Length > 11 ? fields[11] : string.Empty;
                            var dev2 = fields.Length > 12 ? fields[12] : string.Empty;
                            // A processed time that cannot be parsed becomes the time of this
                            // load.
                            var processedAt = fields.Length > 13 ? TryParseDateTime(fields[13], DateTime.Now) : DateTime.Now;
                            var status = fields.Length > 14 ? fields[14] : "Saved to DB";
                            var warnWidth = fields.Length > 15 ? TryParseDouble(fields[15]) : 0;

                            _viewModel.Jobs.Add(new ProcessingJob
                            {
                                Id = _viewModel.Jobs.Count > 0 ? _viewModel.Jobs[_viewModel.Jobs.Count - 1].Id + 1 : 1,
                                WorkOrder = fields.Length > 0 ? fields[0] : "-",
                                Line = lineText,
                                ProductModel = modelText,
                                InchingOffsetX = inchX,
                                InchingOffsetY = inchY,
                                RunningOffsetX = runX,
                                RunningOffsetY = runY,
                                ChangeOffsetX = changeX,
                                ChangeOffsetY = changeY,
                                EnterDev1Name = dev1,
                                EnterDev2Name = dev2,
                                DateProcessed = processedAt,
                                Status = status,
                                WarnWidth = warnWidth
                            });
                        }
                        else
                        {
                            // รูปแบบย่อ: WO|MODEL|X|Y|W|L, LABEL|SSCC|Lot|Pkg|WO|MODEL|INCH|INCHY|RUN|RUNY|CHANGE|CHANGEY, หรือ RAW
                            // Every comma splits, so a row with LABEL in parts[5] reaches the
                            // extended branch and its offset fields.
                            var parts = row.Split(',', StringSplitOptions.TrimEntries);

                            // A row counts as a label row when its first field is LABEL, in any
                            // case. It is tested after the parts[5] check, so a row with LABEL in
                            // both places takes the extended form.
                            bool isLabelRow = parts.Length >= 6 && parts[0].Equals("LABEL", StringComparison.OrdinalIgnoreCase);
                            // This branch only receives rows of 7 to 15 fields, because rows of 16
                            // or more took the full layout above. Example in a dot-decimal
                            // culture: "WO1,M1,120,80,2.5,LABEL,x" gives work order and barcode
                            // WO1, line M1, model text "M1: 120x 80w 2.5l", warning width 2.5 and
                            // zero offsets.
                            if (parts.Length >= 7 && parts[5].Equals("LABEL", StringComparison.OrdinalIgnoreCase))
                            {
                                var wo = parts[0];
                                var model = parts[1];
                                var x = TryParseDouble(parts[2]);
                                var y = TryParseDouble(parts[3]);
                                var w = TryParseDouble(parts[4]);
                                var inch = 0.0; var inchY = 0.0;
                                var run = 0.0; var runY = 0.0;
                                var change = 0.0; var changeY = 0.0;

                                // Since this branch sees fewer than 16 fields, the check holds
                                // only for rows of exactly 15. Positions 7 to 10 give inching and
                                // running X/Y, 12 gives change X and 14 gives change Y. Positions
                                // 6, 11 and 13 are not read.
                                if (parts.Length >= 15)
                                {
                                    inch = TryParseDouble(parts[7]);
                                    inchY = TryParseDouble(parts[8]);
                                    run = TryParseDouble(parts[9]);
                                    runY = TryParseDouble(parts[10]);
                                    change = TryParseDouble(parts[12]);
                                    changeY = TryParseDouble(parts[14]);
                                }

                                _viewModel.Jobs.Add(CreateJob(
                                    workOrder: wo,
                                    barcode: wo,
                                    line: model,
                                    productModel: $"{model}: {x}x {y}w {w}l",
                                    inchX: inch, inchY: inchY,
                                    runX: run, runY: runY,
                                    changeX: change, changeY: changeY,
                                    dev1: "Measured Offset", dev2: "Measured Offset",
                                    processedAt: DateTime.Now,
                                    status: "Saved to DB",
                                    warnWidth: w));
                                continue;
                            }

                            // The label form has LABEL first. parts[1] is the barcode, parts[2]
                            // the work order and parts[3] to parts[5] the three measurements;
                            // parts[4] is also the warning width. Example:
                            // "LABEL,SSCC1,WO1,120,80,2.5" gives model text "WO1: 120x 80w 2.5l"
                            // and warning width 80. The measurement text is copied as written, not
                            // reformatted.
                            if (parts.Length >= 6 && isLabelRow)
                            {
                                _viewModel.Jobs.Add(CreateJob(
                                    workOrder: parts[2],
                                    barcode: parts[1],
                                    line: "LABEL",
                                    productModel: $"{parts[2]}: {parts[3]}x {parts[4]}w {parts[5]}l",
                                    inchX: 0, inchY: 0,
                                    runX: 0, runY: 0,
                                    changeX: 0, changeY: 0,
                                    dev1: "Measured Offset", dev2: "Measured Offset",
                                    processedAt: DateTime.Now,
                                    status: "Saved to DB",
                                    warnWidth: TryParseDouble(parts[4])));
                                continue;
                            }

                            // Any other row of 6 to 15 fields is read as WO,MODEL,X,Y,W with zero
                            // offsets, and fields after position 4 are ignored. Unlike the label
                            // form, the numbers pass through TryParseDouble, so "120.0" appears as
                            // "120" in the model text.
                            if (parts.Length >= 6)
                            {
                                var wo = parts[0];
                                var model = parts[1];
                                var x = TryParseDouble(parts[2]);
                                var y = TryParseDouble(parts[3]);
                                var w = TryParseDouble(parts[4]);
                                var inch = 0.0; var inchY = 0.0;
                                var run = 0.0; var runY = 0.0;
                                var change = 0.0; var changeY = 0.0;

                                _viewModel.Jobs.Add(CreateJob(
                                    workOrder: wo,
                                    barcode: wo,
                                    line: model,
                                    productModel: $"{model}: {x}x {y}w {w}l",
                                    inchX: inch, inchY: inchY,
                                    runX: run, runY: runY,
                                    changeX: change, changeY: changeY,
                                    dev1: "Measured Offset", dev2: "Measured Offset",
                                    processedAt: DateTime.Now,
                                    status: "Saved to DB",
                                    warnWidth: w));
                                continue;
                            }

                            // A row with fewer than 6 fields is kept whole, untrimmed, in every
                            // text field, with its length in the status. For example, "A,B,C"
                            // gives "Parse Failed (5 chars)".
                            _viewModel.Jobs.Add(CreateJob(
                                workOrder: row,
                                barcode: row,
                                line: "",
                                productModel: row,
                                inchX: 0, inchY: 0,
                                runX: 0, runY: 0,
                                changeX: 0, changeY: 0,
                                dev1: "-", dev2: "-",
                                processedAt: DateTime.Now,
                                status: $"Parse Failed ({row.Length} chars)",
                                warnWidth: 0));
                        }
                    }

                    // The counter shows every row the file produced, including rows that failed to
                    // parse.
                    ProcessedCountTxt.Text = _viewModel.Jobs.Count.ToString();
                    ToastService.Show("SQL Server offline — switching to file mode");
                }
                else
                {
                    // Resetting the counter sends the next failed load back to the file path. This
                    // branch itself does not touch the list.
                    _simulatedJobCount = 0;
                    ToastService.Show("SQL Server offline — switching to file mode");
                }
                // These indicator updates run for every failure, whichever branch ran above.
                DbStatusDot.Fill = new SolidColorBrush(Color.FromRgb(211, 47, 47));
                DbStatusTxt.Text = "ออฟไลน์  (คลิกเพื่อแจ้งเตือน)";
                // The null-conditional call skips the diagnostics entry when no diagnostics
                // service is set.
                _diagService?.RecordError("DbStatus", $"SQL Server เชื่อมต่อไม่ได้: {ex.Message}");
            }
        }

        /// <summary>
        /// The body runs inside Dispatcher.Invoke, so controls, _config and the repository are
        /// accessed on the UI thread while the calling timer thread waits for it to finish. The
        /// mail and cleanup work is passed to Task.Run at the end so it does not hold the UI
        /// thread. The 08:00 CSV repair is the exception and runs inline.
        /// </summary>
        private void AuditTrailTimer_Tick(object? sender, ElapsedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                // One timestamp serves every window check in this tick, so the checks agree with
                // each other.
                DateTime now = DateTime.Now;
                bool runAutoClean = false;
                bool runAutoReport = false;

                // ตรวจสอบตารางเวลาทุกๆ 5 วินาที (สั้นกว่าช่วงเวลาที่สั้นที่สุด 10 วินาที)
                if ((now - _lastScheduleCheck).TotalSeconds >= 5)
                {
                    // The scheduled windows below are checked only when at least 5 s have passed
                    // since the last check. Each window is 10 or 15 s long and needs at least one
                    // check inside it, so the timer interval must stay below the window length or
                    // that day's run is missed.
                    _lastScheduleCheck = now;

                    // แจ้งเตือนเสียงเมื่อถึงเวลา 08:30:00 (ครั้งเดียวต่อวัน)
                    if (now.TimeOfDay >= new TimeSpan(8, 30, 0) && now.TimeOfDay < new TimeSpan(8, 30, 10))
                    {
                        // Two guards apply: the flag blocks a second chime within the same 10 s
                        // window, and the stored date blocks another chime later the same day.
                        if (!_shiftDayChimedThisDay && _lastShiftDayChimeDate != now.Date)
                        {
                            _lastShiftDayChimeDate = now.Date;
                            _shiftDayChimedThisDay = true;
                            AudioService.PlayShiftDayChime();
                        }
                    }
                    else
                    {
                        // Outside the window the flag is cleared, so the next day's window can
                        // chime again.
                        if (_shiftDayChimedThisDay) _shiftDayChimedThisDay = false;
                    }

                    // ข่ายสายตรวจเช็ค,ตรวจสอบว่าถึงเวลา 00:00 น. หรือไม่ (ให้ทำงานทันทีโดยไม่ต้องรอ 24 ชม.)
                    if (now.TimeOfDay >= new TimeSpan(0, 0, 0) && now.TimeOfDay < new TimeSpan(0, 0, 15))
                    {
                        // The cleanup date is saved before the background task runs it. A restart
                        // inside the 15 s window therefore does not repeat the cleanup, and a run
                        // that fails is not retried until the next midnight.
                        if (_config.LastDailyCleanupDate != now.Date)
                        {
                            runAutoClean = true;
                            _config.LastDailyCleanupDate = now.Date;
                            _repo.SaveConfig(_config);
                        }
                    }

                    // ตรวจสอบ 8 โมงเช้า (08:00)
                    if (now.TimeOfDay >= new TimeSpan(8, 0, 0) && now.TimeOfDay < new TimeSpan(8, 0, 15))
                    {
                        // Uses the same once-a-day pattern at 08:00, but the repair runs right
                        // here on the UI thread, and the config date is written only after it
                        // returns. RunAutoFixCsv catches its own errors, so the date is saved even
                        // when the repair fails. _lastCsvFixDate is set as well, but the
                        // comparison reads _config.LastCsvFixDate.
                        if (_config.LastCsvFixDate != now.Date)
                        {
                            _lastCsvFixDate = now.Date;
                            RunAutoFixCsv();
                            _config.LastCsvFixDate = now.Date;
                            _repo.SaveConfig(_config);
                        }
                    }

                    // ตรวจสอบว่าเป็นเวลาส่งรายงานอัตโนมัติหรือไม่ (รายวัน หรือ รายสัปดาห์)
                    if (_config.AutoReportEnabled && now.TimeOfDay >= new TimeSpan(_config.ReportScheduleHour, _config.ReportScheduleMinute, 0) && now.TimeOfDay < new TimeSpan(_config.ReportScheduleHour, _config.ReportScheduleMinute, 15))
                    {
                        // The report window lasts 15 s from the configured hour and minute, and
                        // applies only when auto reports are enabled. An hour of 24 or more never
                        // matches, because TimeOfDay stays below 24 h.
                        bool isTimeForReport = false;
                        if (_config.ReportSchedule == "Daily")
                        {
                            // Daily: due on any day that differs from the stored report date.
                            isTimeForReport = _config.LastReportDate != now.Date;
                        }
                        else if (_config.ReportSchedule == "Weekly")
                        {
                            // Weekly: due when 7 or more calendar days have passed. A report 6
                            // days ago gives 6, which is not due; 7 days gives 7, which is due. It
                            // is also due on the same day of the year in a different year. Any
                            // other ReportSchedule value leaves isTimeForReport false.
                            int daysSinceLastReport = (now.Date - _config.LastReportDate).Days;
                            isTimeForReport = daysSinceLastReport >= 7 || (_config.LastReportDate.DayOfYear == now.DayOfYear && _config.LastReportDate.Year != now.Year);
                        }

                        if (isTimeForReport)
                        {
                            // The flag is acted on in the background task below. As with cleanup,
                            // the date is saved first.
                            runAutoReport = true;
                            _config.LastReportDate = now.Date;
                            _repo.SaveConfig(_config);
                        }
                    }
                }

                // แยกวางแถบสถานะสแกนไฟล์ CSV ออกมาให้สดชื่นเรียลไทม์ไม่ถูกดึงพักค้าง
                CleanUpExpiredSnoozes();
                UpdateCsvScanStatus(DateTime.Now);

                // This is fire-and-forget: the task is discarded, so an exception thrown outside
                // the inner try blocks is never observed. Each step has its own try, so one
                // failure does not stop the next. Critical-alert checks run on every tick while
                // SMTP is enabled, not only inside a schedule window.
                _ = Task.Run(async () =>
                {
                    if (runAutoReport)
                    {
                        try { await _mailer.SendDailyReportAsync(); }
                        catch (Exception ex) { _error.Log("SendDailyReportAsync", ex.Message, ex); }
                    }
                    if (_config.IsSmtpEnabled)
                    {
                        try { await _mailer.CheckCriticalAlertsAsync(); }
                        catch (Exception ex) { _error.Log("CheckCriticalAlertsAsync", ex.Message, ex); }
                    }
                    // The database cleanup is awaited before the SmartKatt step starts.
                    if (runAutoClean)
                    {
                        try { await RunSilentDbCleanupAsync(); }
                        catch (Exception ex) { _error.Log("RunSilentDbCleanupAsync", ex.Message, ex); }
                        // The SmartKatt LineStatus mirror is purged too, as RunDatabaseCleanupUI does;
                        // a failure there changes nothing else.
                        try { _smartKattManager?.RunNightlyCleanup(); }
                        catch { }
                    }
                });

            });
        }

        /// <summary>
        /// Runs automatic cleanup only when a service exists and ElvalorAutoCleanupEnabled is on.
        /// It times the service call, writes a log entry with trigger "Auto", then e-mails a
        /// summary. If the cleanup call throws, no log entry or mail is produced, and only the
        /// error log records the failure.
        /// </summary>
        private async Task RunSilentDbCleanupAsync()
        {
            if (_service == null || !_config.ElvalorAutoCleanupEnabled)
                return;
            try
            {
                int retentionDays = _config.ElvalorRetentionDays;
                // The stopwatch covers only CleanupDatabaseAsync, not the log write or the mail.
                var cleanupWatch = Stopwatch.StartNew();
                var result = await _service.CleanupDatabaseAsync(_config.ElvalorDbName, _config.ElvalorDbUser, _config.ElvalorDbPass, retentionDays);
                cleanupWatch.Stop();

                // The log entry is written before the mail is attempted, so a mail failure does
                // not lose the record.
                new DbCleanupLogService().Write(new DbCleanupLogEntry
                {
                    Timestamp = DateTime.Now,
                    Trigger = "Auto",
                    User = Environment.UserName,
                    Source = "MainWindow.RunSilentDbCleanup",
                    RetentionDays = retentionDays,
                    DeleteBeforeDate = result.DeleteBeforeDate,
                    ElvalorBeforeMb = result.ElvalorBeforeMb,
                    ElvalorAfterMb = result.ElvalorAfterMb,
                    ElvazoBeforeMb = result.ElvazoBeforeMb,
                    ElvazoAfterMb = result.ElvazoAfterMb,
                    ProcessingJobsDeleted = result.ProcessingJobsDeleted,
                    EquipmentRowsDeleted = result.EquipmentRowsDeleted,
                    SuccessRows = result.SuccessRows,
                    FailedRows = result.FailedRows,
                    FailedFormats = result.FailedFormats,
                    Durations = new List<DbCleanupStepDuration>
                    {
                        new() { Step = "ElvalorCleanup", Milliseconds = (int)cleanupWatch.ElapsedMilliseconds }
                    }
                });

                // Mail has its own try, so a send failure is logged under its own source. It never
                // reaches the outer catch, which would report the whole cleanup as failed.
                try
                {
                    // Example: 120 ProcessingJobs rows and 5 EquipConfigs rows give a total of
                    // 125.
                    int totalRowsDeleted = result.ProcessingJobsDeleted + result.EquipmentRowsDeleted;
                    string subject = $"[Auto Cleanup] Database maintenance: {_config.ElvalorDbName}";
                    // Sizes are printed with two decimals (F2), and the cutoff date as yyyy-MM-dd
                    // HH:mm:ss.
                    string body =
                        $"Current DB status:{Environment.NewLine}" +
                        $"- ELVALOR: {result.ElvalorBeforeMb:F2} MB -> {result.ElvalorAfterMb:F2} MB{Environment.NewLine}" +
                        $"- ELVAZO: {result.ElvazoBeforeMb:F2} MB -> {result.ElvazoAfterMb:F2} MB{Environment.NewLine}{Environment.NewLine}" +
                        $"Action done:{Environment.NewLine}" +
                        $"- Deleted older than: {result.DeleteBeforeDate:yyyy-MM-dd HH:mm:ss}{Environment.NewLine}" +
                        $"- ProcessingJobs removed: {result.ProcessingJobsDeleted}{Environment.NewLine}" +
                        $"- EquipConfigs removed: {result.EquipmentRowsDeleted}{Environment.NewLine}" +
                        $"- Total rows removed: {totalRowsDeleted}{Environment.NewLine}" +
                        $"- Retention: {retentionDays} days{Environment.NewLine}{Environment.NewLine}" +
                        $"Parse results:{Environment.NewLine}" +
                        $"- ParseSuccess: {result.SuccessRows}{Environment.NewLine}" +
                        $"- ParseFailed: {result.FailedRows}{Environment.NewLine}";
                    await _mailer.SendEmailAsync(subject, body);
                }
                catch (Exception mailEx)
                {
                    _error.Log("RunSilentDbCleanup.Mail", $"ส่งอีเมลผลล้างข้อมูลล้มเหลว: {mailEx.Message}", mailEx);
                }
            }
            catch (Exception ex)
            {
                _error.Log("RunSilentDbCleanup", "ล้างข้อมูล DB อัตโนมัติล้มเหลว", ex);
            }
        }

        #endregion
        #region Auto Sync & Auto Fix CSV

        /// <summary>
        /// Asks the service to adopt watched-CSV rows that are missing from the database. It is
        /// skipped unless a service exists, machine sync is enabled and the watch file exists. UI
        /// updates go through Dispatcher.InvokeAsync because the code after an await may not be on
        /// the UI thread.
        /// </summary>
        private async Task ScanAndAdoptMissingAsync()
        {
            if (_service == null || !_config.EnableSmartKattMachineSync || string.IsNullOrWhiteSpace(_config.WatchFilePath) || !File.Exists(_config.WatchFilePath))
                return;

            try
            {
                // ใช้เรียกผ่าน Service เพื่อป้องกันการแก้หลายจุด และใช้ฐานข้อมูลอันใหม่ สอดรับกับทุก Version
                int saved = await _service.ScanAndAdoptMissingCsvRowsAsync(_config);
                // A positive count reloads the job list and the stats so the adopted rows appear,
                // then reports the count with the time.
                if (saved > 0)
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        LoadRecentJobs();
                        _viewModel.RefreshStatsFromJobs();
                        if (SmartKattSyncStatusTxt != null)
                            SmartKattSyncStatusTxt.Text = $"[ซิงค์แล้ว {DateTime.Now:HH:mm:ss}] ค้นพบ {saved} รายการ";
                    });
                }
                else
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        // When nothing new is found, the status text is replaced only while it
                        // still starts with ⏳. An earlier success or error message therefore stays
                        // visible.
                        if (SmartKattSyncStatusTxt != null && SmartKattSyncStatusTxt.Text.StartsWith("⏳"))
                            SmartKattSyncStatusTxt.Text = $"ระบบซิงค์พร้อม — ล่าสุด {DateTime.Now:HH:mm:ss}";
                    });
                }

                // Pending Telegram sends are retried only after a scan that did not throw; an
                // exception skips this call and goes to the catch.
                await RetryPendingCsvTelegramAsync();
            }
            catch (Exception ex)
            {
                // Errors are logged and shown in the status text, and the method does not rethrow
                // them.
                _error.Log("ScanAndAdoptMissingAsync", ex.Message, ex);
                await Dispatcher.InvokeAsync(() =>
                {
                    if (SmartKattSyncStatusTxt != null)
                        SmartKattSyncStatusTxt.Text = $"⚠️ ระบบซิงค์ขัดข้อง ({DateTime.Now:HH:mm:ss})";
                });
            }
        }

        /// <summary>
        /// ลบ CSV ใน StagingArea (CompletedFolder) ที่ส่ง Telegram แล้ว
        /// และล้าง staging ของไฟล์ที่กำลังเฝ้าดูอยู่เพื่อให้สแกนใหม่
        /// </summary>
        private void CleanupSentCsvFromStaging()
        {
            // Staging is the workflow service's CompletedFolder. Nothing happens when it is unset
            // or does not exist.
            var stagingDir = _workflowService.CompletedFolder;
            if (string.IsNullOrWhiteSpace(stagingDir) || !Directory.Exists(stagingDir))
                return;

            // currentFile is the watched file's name only, and it is compared by name against the
            // staging files.
            string? currentFile = !string.IsNullOrWhiteSpace(_config.WatchFilePath)
                ? System.IO.Path.GetFileName(_config.WatchFilePath)
                : null;
            // When the watch path is empty or names a printed- or unprinted- file, the newest
            // candidate CSV in the watch folder is used instead. Candidates pass
            // IsCsvTelegramCandidate and are ranked by last write time in UTC. If there are none,
            // currentFile becomes null and no staging file counts as current.
            if ((string.IsNullOrWhiteSpace(currentFile)
                || currentFile.StartsWith("printed-", StringComparison.OrdinalIgnoreCase)
                || currentFile.StartsWith("unprinted-", StringComparison.OrdinalIgnoreCase))
                && Directory.Exists(_config.CsvWatchFolder))
            {
                currentFile = Directory.GetFiles(_config.CsvWatchFolder, "*.csv")
                    .Select(file => new FileInfo(file))
                    .Where(file => IsCsvTelegramCandidate(file.Name))
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .FirstOrDefault()?.Name;
            }

            int deleted = 0;
            foreach (var file in Directory.GetFiles(stagingDir, "*.csv"))
            {
                var fileName = System.IO.Path.GetFileName(file);

                // Names are compared without regard to case.
                bool isCurrentFile = !string.IsNullOrWhiteSpace(currentFile)
                    && string.Equals(fileName, currentFile, StringComparison.OrdinalIgnoreCase);

                if (isCurrentFile)
                {
                    // The staging copy of the current file is deleted whether or not
                    // _completedWatchLookup still finds it. Only the second case also drops the
                    // file's _sendResults entry.
                    if (!_completedWatchLookup.Exists(file))
                    {
                        // ไฟล์เดิมถูกเอาออก / ไม่อยู่ที่โฟลเดอร์ต้นทาง แล้ว → ลบ staging
                        try { File.Delete(file); deleted++; _watchRetrySkipUntil.Remove(fileName); }
                        catch { }
                        continue;
                    }

                    // ไฟล์เดิมถูกเพิ่มงาน → ลบ staging เก่าและให้สแกนรอบหน้าทำใหม่เลย
                    try { File.Delete(file); deleted++; _watchRetrySkipUntil.Remove(fileName); }
                    catch { }
                    // Removing the stored send result makes the next scan treat the file as unsent
                    // and process it again.
                    _sendResults.TryRemove(fileName, out _);
                    continue;
                }

                // เช็คสถานะ Telegram ก่อนลบ: ลบถ้าเป็น "ส่งแล้ว"
                if (!_sendResults.TryGetValue(fileName, out var result)
                    || result.Status != "SENT")
                    continue;

                // Other files are deleted only when a send result exists with status exactly
                // "SENT". Files with no result, or any other status, stay in staging.
                try
                {
                    // deleted is counted only after File.Delete returns. A file that cannot be
                    // deleted, for example because it is in use, is neither counted nor removed
                    // from the retry list.
                    File.Delete(file);
                    deleted++;
                    _watchRetrySkipUntil.Remove(fileName);
                }
                catch { }
            }

            // The summary is logged only when at least one file was removed.
            if (deleted > 0)
                _error.Log("CsvStagingCleanup", $"ลบ CSV ค้างในพื้นที่ทำงาน {deleted} ไฟล์ (ส่งแล้ว หรือ Count=0)");
        }

        /// <summary>
        /// Drops corrupted rows from the watched file first, then runs the CSV fix on the result.
        /// Each call returns a count, and a null service counts as 0. The job list is reloaded only
        /// when either call changed something. Exceptions are logged, not rethrown, which the 08:00
        /// schedule relies on to save its date.
        /// </summary>
        private void RunAutoFixCsv()
        {
            if (!_config.EnableSmartKattMachineSync || string.IsNullOrWhiteSpace(_config.WatchFilePath) || !File.Exists(_config.WatchFilePath)) return;
            try
            {
                int drop = _service?.ExecuteAutoDropTypeCorrupted(_config.WatchFilePath) ?? 0;
                int fix = _service?.ExecuteCsvFix(_config.WatchFilePath) ?? 0;
                if (drop > 0 || fix > 0)
                    LoadRecentJobs();
            }
            catch (Exception ex)
            {
                _error.Log("RunAutoFixCsv", ex.Message, ex);
            }
        }

        #endregion

        #region Layout

        // แถบสถานะด้านบน
        internal TextBlock PrnStatusTxt = new();
        /// <summary>
        /// These controls are plain instances created with the window, and InitializeComponent
        /// below attaches their handlers. Replacing an internal field with a new instance
        /// afterwards would leave its handlers on the old object.
        /// </summary>
        internal TextBlock StatusText = new();
        internal Border BannerMqttPill = new();
        internal System.Windows.Shapes.Path BannerMqttWings = new();
        internal System.Windows.Shapes.Path BannerMqttBody = new();
        internal Ellipse BannerMqttHead = new();
        internal System.Windows.Shapes.Path BannerMqttStrokes = new();
        internal System.Windows.Shapes.Path BannerMqttWave1 = new();
        internal System.Windows.Shapes.Path BannerMqttWave2 = new();
        internal Ellipse BannerMqttDot = new();
        internal TextBlock BannerMqttText = new();
        internal Border BannerSysStatsPill = new();
        internal System.Windows.Shapes.Rectangle BannerCpuBox = new();
        internal System.Windows.Shapes.Rectangle BannerCpuCore = new();
        internal System.Windows.Shapes.Path BannerCpuPins = new();
        internal TextBlock BannerCpuTxt = new();
        internal System.Windows.Shapes.Path BannerRamFrame = new();
        internal System.Windows.Shapes.Path BannerRamChips = new();
        internal TextBlock BannerRamTxt = new();

        // แดชบอร์ด
        internal Slider FrontStartSlider = new();
        internal Slider FrontStopSlider = new();
        internal ItemsControl BareWireList = new();
        internal Button UnlockAdminBtn = new();
        internal Button OpenLineConfigBtn = new();
        internal Button OpenEnergyMeterBtn = new();
        internal TextBlock DailySpoolCountTxt = new();
        internal TextBlock DailyCsvFixedCountTxt = new();
        /// <summary>
        /// The private readonly buttons cannot be reassigned, so the handler wired in
        /// InitializeComponent stays on the instance this field holds.
        /// </summary>
        private readonly Button ScanMissingBtn = new();
        private readonly Button RefreshLinesBtn = new();
        internal ComboBox LineFilterCombo = new();
        internal DatePicker HistoryDatePicker = new();
        internal TextBlock HistoryDateDisplayTxt = new();
        internal DataGrid HistoryGrid = new();
        internal Border EmptyStateOverlay = new();

        // หน้าต่างผู้ดูแลระบบ
        internal Grid AdminModalOverlay = new();
        private readonly Button CloseAdminBtn = new();
        internal TextBox WatchFilePathTxt = new();
        private readonly Button BrowseFileBtn = new();
        internal ComboBox PrinterNameCombo = new();
        internal TextBox RetentionDaysTxt = new();
        internal CheckBox AutoStartChk = new();
        internal TextBox PrnPreviewTxt = new();
        private readonly Button UploadPrnBtn = new();
        private readonly Button PreviewPrnBtn = new();
        internal DataGrid MappingsGrid = new();
        internal Expander RulesExpander = new();
        internal TextBox RuleDefaultOutputTxt = new();
        private readonly Button AddRuleBtn = new();
        internal DataGrid RulesGrid = new();
        private readonly Button InitDbBtn = new();
        private readonly Button SaveConfigBtn = new();

        // พื้นที่จัดเก็บและการล้างข้อมูล
        internal Border ElvalorStatusBadge = new();
        internal TextBlock ElvalorStatusTxt = new();
        internal TextBlock ElvalorDbNameDisplay = new();
        internal TextBlock ElvalorTotalSizeTxt = new();
        internal TextBlock ElvalorBreakdownTxt = new();
        internal Border ElvazoStatusBadge = new();
        internal TextBlock ElvazoStatusTxt = new();
        internal TextBlock ElvazoTotalSizeTxt = new();
        internal TextBlock ElvazoBreakdownTxt = new();
        internal TextBlock DriveTitleTxt = new();
        internal TextBlock DriveUsedPercentTxt = new();
        internal TextBlock DriveCapacityTxt = new();
        internal TextBlock DriveFreeTxt = new();
        internal ProgressBar DriveProgressBar = new();
        private readonly Button RefreshStorageSizesBtn = new();
        internal TextBlock StorageLastCheckedTxt = new();
        internal CheckBox ElvalorAutoCleanupEnabledChk = new();
        internal TextBox ElvalorRetentionDaysTxt = new();
        private readonly Button ElvalorCleanNowBtn = new();
        internal Ellipse CleanupStatusDot = new();
        internal TextBlock CleanupStatusTxt = new();
        internal TextBlock LastCleanupTimeTxt = new();
        internal Border SpaceFreedBadge = new();
        internal TextBlock SpaceFreedBadgeTxt = new();
        internal TextBlock AuditElvalorBeforeTxt = new();
        internal TextBlock AuditElvalorAfterTxt = new();
        internal TextBlock AuditElvalorChangeTxt = new();
        internal TextBlock AuditElvazoBeforeTxt = new();
        internal TextBlock AuditElvazoAfterTxt = new();
        internal TextBlock AuditElvazoChangeTxt = new();
        internal TextBlock AuditDriveBeforeTxt = new();
        internal TextBlock AuditDriveAfterTxt = new();
        internal TextBlock AuditDriveChangeTxt = new();
        private readonly Button ReloadCleanupLogBtn = new();
        private readonly Button OpenCleanupLogBtn = new();
        internal TextBox CleanupLogTxt = new();
        private readonly Button SaveCleanupConfigBtn = new();

        // อีเมลและรายงาน
        internal CheckBox SmtpEnabledChk = new();
        internal CheckBox ScreenAlertsEnabledChk = new();
        internal TextBox SmtpHostTxt = new();
        internal TextBox SmtpPortTxt = new();
        internal CheckBox SmtpUseTlsChk = new();
        internal TextBox SmtpUserTxt = new();
        internal TextBox SmtpPassTxt = new();
        internal TextBox SmtpFromEmailTxt = new();
        internal TextBox SmtpFromNameTxt = new();
        internal TextBox SmtpCompanyNameTxt = new();
        internal TextBox SmtpToTxt = new();
        internal CheckBox AutoReportEnabledChk = new();
        internal ComboBox ReportScheduleCmb = new();
        internal TextBox ElvalorDbNameTxt = new();
        internal TextBox ElvalorDbUserTxt = new();
        internal TextBox ElvalorDbPassTxt = new();
        internal TextBox ReportEmailsTxt = new();
        private readonly Button TestReportBtn = new();
        private readonly Button SaveReportConfigBtn = new();
        private readonly Button SendTestEmailBtn = new();

        // ซิงค์เครื่องจักรและ CSV
        internal CheckBox SmartKattSyncEnabledChk = new();
        internal TextBox SmartKattSyncIntervalTxt = new();
        internal CheckBox CsvWatchEnabledChk = new();
        internal TextBox CsvWatchPathTxt = new();
        private readonly Button BrowseCsvWatchBtn = new();
        internal Button FixExistingCsvBtn = new();
        private readonly Button SaveSyncConfigBtn = new();

        // มิเตอร์ไฟฟ้า
        internal ComboBox EnergyModelCombo = new();
        private readonly Button OpenAdvancedModbusBtn = new();
        internal ComboBox EnergyPortCombo = new();
        internal TextBox EnergySlaveIdTxt = new();
        internal TextBox EnergyIntervalTxt = new();
        internal CheckBox EnergyAutoStartChk = new();
        private readonly Button TestEnergyConnectionBtn = new();
        internal TextBlock ConnectionStatusTxt = new();
        internal Button StartEngineBtn = new();
        internal Button StopEngineBtn = new();

        // รหัสผ่านและการควบคุม
        internal TextBox NewAdminPwdTxt = new();
        private readonly Button UpdatePasswordBtn = new();
        internal TextBox StopPasswordTxt = new();
        internal CheckBox StopAlertChk = new();
        private readonly Button UpdateStopSettingsBtn = new();
        private readonly Button AdminForceStartBtn = new();
        private readonly Button AdminForceStopBtn = new();
        private readonly Button ResetLockoutBtn = new();

        // Telegram
        private readonly Button TelegramSetupGuideBtn = new();
        internal TextBox TelegramBotTokenTxt = new();
        internal TextBox TelegramMachineNameTxt = new();
        internal TextBox TelegramDayChatIdTxt = new();
        internal TextBox TelegramDayStartTxt = new();
        internal TextBox TelegramDayEndTxt = new();
        internal TextBox TelegramNightChatIdTxt = new();
        internal TextBox TelegramNightStartTxt = new();
        internal TextBox TelegramNightEndTxt = new();
        internal CheckBox TelegramAlertEnabledChk = new();
        internal CheckBox TelegramEmailAlertEnabledChk = new();
        internal DataGrid QualityAlertRulesGrid = new();
        private readonly Button TestTelegramBtn = new();
        private readonly Button SaveTelegramSettingsBtn = new();

        // MQTT
        internal Ellipse MqttStatusDot = new();
        internal TextBlock MqttStatusStateTxt = new();
        internal TextBlock MqttActiveModeTxt = new();
        internal TextBlock MqttEndpointTxt = new();
        internal TextBlock MqttLinesCountTxt = new();
        internal TextBlock MqttMessagesSentTxt = new();
        internal TextBlock MqttWebStatusTxt = new();
        internal Button OpenMqttWebBtn = new();
        internal TextBlock MqttLastErrorTxt = new();
        internal CheckBox MqttEnabledChk = new();
        internal CheckBox MqttRetainChk = new();
        internal CheckBox MqttWebEnabledChk = new();
        internal ComboBox MqttDataSourceCombo = new();
        internal ComboBox MqttModeCombo = new();
        internal TextBox MqttControllerIdTxt = new();
        internal TextBox MqttControllerTypeTxt = new();
        internal TextBox MqttBrokerHostTxt = new();
        internal TextBox MqttBrokerPortTxt = new();
        internal TextBox MqttNamespaceTxt = new();
        internal TextBox MqttIntervalMsTxt = new();
        internal TextBox MqttUsernameTxt = new();
        internal TextBox MqttPasswordTxt = new();
        internal TextBox MqttWebPortTxt = new();
        private readonly Button TestMqttBtn = new();
        internal Button PublishMqttNowBtn = new();
        private readonly Button SaveMqttBtn = new();
        internal DataGrid MqttPreviewGrid = new();

        // Splitter
        internal TextBlock SplitterStatusTxt = new();
        internal CheckBox SplitterAutoStartChk = new();
        internal Button SplitterStartStopBtn = new();
        private readonly Button SaveSplitterSettingsBtn = new();
        internal ComboBox SplitterInspectSlaveCombo = new();
        internal Border SplitterModeBadgeBorder = new();
        internal TextBlock SplitterModeBadgeTxt = new();
        internal TextBlock SplitterLiveXTxt = new();
        internal TextBlock SplitterLiveYTxt = new();
        internal TextBlock SplitterLiveAreaTxt = new();
        internal ComboBox SplitterInputPortCombo = new();
        private readonly Button SplitterScanPortsBtn = new();
        internal ComboBox SplitterInputBaudCombo = new();
        internal TextBox SplitterPollMsTxt = new();
        private readonly Button SplitterApplyInputBtn = new();
        internal Button SplitterSimBtn = new();
        internal TextBlock SplitterDetectedPortsTxt = new();
        internal Border SplitterDiagCard = new();
        internal TextBlock SplitterDiagIcon = new();
        internal TextBlock SplitterDiagTitle = new();
        private readonly Button SplitterAutoFixBtn = new();
        private readonly Button SplitterCleanVirtualPortsBtn = new();
        internal Border SplitterDiagProblemBorder = new();
        internal TextBlock SplitterDiagProblemTxt = new();
        internal Border SplitterDiagSolutionBorder = new();
        internal TextBlock SplitterDiagSolutionTxt = new();
        internal TextBlock SplitterClientsTxt = new();
        internal DataGrid SplitterOutputsGrid = new();
        internal ComboBox SplitterAddOutTypeCombo = new();
        internal TextBlock SplitterAddOutPortLbl = new();
        internal TextBox SplitterAddOutPortTxt = new();
        internal TextBlock SplitterAddOutBaudLbl = new();
        internal ComboBox SplitterAddOutBaudCombo = new();
        internal TextBox SplitterAddOutLabelTxt = new();
        private readonly Button SplitterAddOutputBtn = new();
        private readonly Button SplitterDeleteOutputBtn = new();
        private readonly Button SplitterSetupVirtualPortsBtn = new();
        internal TextBlock SplitterRemoteIpTxt = new();
        private readonly Button SplitterCopyIpBtn = new();
        internal DataGrid SplitterMicrometersGrid = new();
        internal TextBox SplitterAddSlaveIdTxt = new();
        internal TextBox SplitterAddSlaveTagTxt = new();
        internal TextBox SplitterAddNomXTxt = new();
        internal TextBox SplitterAddNomYTxt = new();
        private readonly Button SplitterAddUpdateSlaveBtn = new();
        private readonly Button SplitterRemoveSlaveBtn = new();

        // หน้าต่างแจ้งข้อผิดพลาด
        internal Grid ErrorOverlay = new();
        internal TextBlock ErrorOverlayMessageTxt = new();
        private readonly Button CloseErrorOverlayBtn = new();
        private readonly Button RetryPrintingBtn = new();

        /// <summary>
        /// Attaches every event handler to the control fields; no layout or markup is loaded here.
        /// Each += adds a subscription, so calling this more than once would run every handler that
        /// many times per event. SaveConfigBtn_Click serves three buttons: the main, report and
        /// sync settings. Slider_PreviewMouseLeftButtonUp serves both sliders.
        /// </summary>
        private void InitializeComponent()
        {
            Loaded += Window_Loaded;
            Closing += Window_Closing;

            FrontStartSlider.ValueChanged += StartSlider_ValueChanged;
            FrontStartSlider.PreviewMouseLeftButtonUp += Slider_PreviewMouseLeftButtonUp;
            FrontStopSlider.ValueChanged += StopSlider_ValueChanged;
            FrontStopSlider.PreviewMouseLeftButtonUp += Slider_PreviewMouseLeftButtonUp;
            UnlockAdminBtn.Click += UnlockAdminBtn_Click;
            OpenLineConfigBtn.Click += OpenLineConfigBtn_Click;
            OpenEnergyMeterBtn.Click += OpenEnergyMeterBtn_Click;
            ScanMissingBtn.Click += ScanMissingBtn_Click;
            RefreshLinesBtn.Click += RefreshLinesBtn_Click;
            LineFilterCombo.SelectionChanged += LineFilterCombo_SelectionChanged;
            HistoryDatePicker.SelectedDateChanged += HistoryDatePicker_SelectedDateChanged;

            CloseAdminBtn.Click += CloseAdminBtn_Click;
            BrowseFileBtn.Click += BrowseFileBtn_Click;
            UploadPrnBtn.Click += UploadPrnBtn_Click;
            PreviewPrnBtn.Click += PreviewPrnBtn_Click;
            AddRuleBtn.Click += AddRuleBtn_Click;
            InitDbBtn.Click += InitDb_Click;
            SaveConfigBtn.Click += SaveConfigBtn_Click;

            RefreshStorageSizesBtn.Click += RefreshStorageSizes_Click;
            ElvalorCleanNowBtn.Click += ElvalorCleanNowBtn_Click;
            ReloadCleanupLogBtn.Click += ReloadCleanupLog_Click;
            OpenCleanupLogBtn.Click += OpenCleanupLog_Click;
            SaveCleanupConfigBtn.Click += SaveCleanupConfigBtn_Click;

            TestReportBtn.Click += TestReport_Click;
            SaveReportConfigBtn.Click += SaveConfigBtn_Click;
            SendTestEmailBtn.Click += SendTestEmail_Click;

            BrowseCsvWatchBtn.Click += BrowseCsvWatchBtn_Click;
            FixExistingCsvBtn.Click += FixExistingCsvBtn_Click;
            SaveSyncConfigBtn.Click += SaveConfigBtn_Click;

            EnergyModelCombo.SelectionChanged += EnergyModelCombo_SelectionChanged;
            OpenAdvancedModbusBtn.Click += OpenAdvancedModbus_Click;
            EnergyPortCombo.DropDownOpened += EnergyPortCombo_DropDownOpened;
            TestEnergyConnectionBtn.Click += TestEnergyConnection_Click;
            StartEngineBtn.Click += StartEngine_Click;
            StopEngineBtn.Click += StopEngine_Click;

            UpdatePasswordBtn.Click += UpdatePasswordBtn_Click;
            UpdateStopSettingsBtn.Click += UpdateStopSettingsBtn_Click;
            AdminForceStartBtn.Click += AdminForceStartBtn_Click;
            AdminForceStopBtn.Click += AdminForceStopBtn_Click;
            ResetLockoutBtn.Click += ResetLockoutBtn_Click;

            TelegramSetupGuideBtn.Click += TelegramSetupGuide_Click;
            TestTelegramBtn.Click += TestTelegramBtn_Click;
            SaveTelegramSettingsBtn.Click += SaveTelegramSettingsBtn_Click;

            OpenMqttWebBtn.Click += OpenMqttWebBtn_Click;
            TestMqttBtn.Click += TestMqttBtn_Click;
            PublishMqttNowBtn.Click += PublishMqttNowBtn_Click;
            SaveMqttBtn.Click += SaveMqttBtn_Click;

            SplitterStartStopBtn.Click += SplitterStartStop_Click;
            SaveSplitterSettingsBtn.Click += SaveSplitterSettings_Click;
            SplitterInspectSlaveCombo.SelectionChanged += SplitterInspectSlaveCombo_SelectionChanged;
            SplitterScanPortsBtn.Click += SplitterScanPorts_Click;
            SplitterApplyInputBtn.Click += SplitterApplyInput_Click;
            SplitterSimBtn.Click += SplitterToggleSim_Click;
            SplitterAutoFixBtn.Click += SplitterAutoFix_Click;
            SplitterCleanVirtualPortsBtn.Click += SplitterCleanVirtualPorts_Click;
            SplitterAddOutTypeCombo.SelectionChanged += SplitterAddOutTypeCombo_SelectionChanged;
            SplitterAddOutputBtn.Click += SplitterAddOutput_Click;
            SplitterDeleteOutputBtn.Click += SplitterDeleteOutput_Click;
            SplitterSetupVirtualPortsBtn.Click += SplitterSetupVirtualPorts_Click;
            SplitterCopyIpBtn.Click += SplitterCopyIp_Click;
            SplitterAddUpdateSlaveBtn.Click += SplitterAddUpdateSlave_Click;
            SplitterRemoveSlaveBtn.Click += SplitterRemoveSlave_Click;

            CloseErrorOverlayBtn.Click += CloseErrorOverlay_Click;
            RetryPrintingBtn.Click += RetryPrinting_Click;
        }

        #endregion

    }
}
