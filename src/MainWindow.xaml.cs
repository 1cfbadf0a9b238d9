/*
 * Runs a desktop window that configures a serial-connected distance sensor, starts and stops it,
 * and plots each reading it reports. Start parses the frequency, ROI and mode fields, opens
 * MainDataAcquirer, sends an eight-byte start command built by GenerateCommand and waits for a
 * one-byte reply in CheckResponse. Only a 0x90 reply sets flagCOM and locks the settings. Each
 * SensorDataChangedEvent then redraws the canvas through DrawStatus, adds a row to a grid of at
 * most 500 rows and, while recording, adds the packet to dp_Record, which the Record button writes
 * to a tab-separated file. A window hook ends the session when the chosen port leaves the
 * registry's serial-port list, and resizing recomputes the scale and origin that DrawStatus reads.
 */
using MahApps.Metro.Controls;  //For MetroWindow

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Interop;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Threading;
using System.IO;
using System.Linq;

namespace BW_CE30_DS_V0._0._0
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : MetroWindow
    {
        /// <summary>
        /// Object instances
        /// </summary>
        public static SensorDataAcquirer MainDataAcquirer = new SensorDataAcquirer();

        /// <summary>
        /// Global Variables
        /// </summary>
        private readonly int baudrate = 115200;

        /// <summary>
        /// Plot width in pixels between the left and right margins. MnW_SCd_Resize sets it to the
        /// canvas width minus 40.
        /// </summary>
        private double X_Length = 870.0;
        /// <summary>
        /// Plot height in pixels. After the first resize it is X_Length * tan(24°), so the plot's
        /// top corners lie on the 24° field edges drawn from the origin.
        /// </summary>
        private double Y_Length = 386.0;

        private readonly double X_Margin = 30.0;
        private readonly double X_Margin_R = 10.0;
        private readonly double Y_Margin_Top = 20.0;
        private readonly double Y_Margin_Bot = 25.0;
        /// <summary>
        /// The distance that fills the full plot height. Zc_Scale = Y_Length / Zc_Range gives
        /// pixels per distance unit, e.g. 386 / 400 = 0.965.
        /// </summary>
        private readonly double Zc_Range = 400.0;

        /// <summary>
        /// Both ROI values come from the text boxes. roi_Width is the half width, so it is doubled
        /// before drawing but sent as typed in the start command.
        /// </summary>
        private int roi_Depth;
        private int roi_Width;
        /// <summary>
        /// The first Start overwrites this from the frequency box. Only its low byte is sent.
        /// </summary>
        private int fps = 20;
        /// <summary>
        /// Set to the line-mode combo index minus one, so "Default" gives -1 and "Mode 2" gives 2.
        /// These are the cases GenerateCommand switches on.
        /// </summary>
        private int mode = -1;

        /// <summary>
        /// True only until the first SizeChanged event, which is skipped so the geometry from
        /// MainWindow_Loaded stands at startup.
        /// </summary>
        private bool flagInitUI = true;
        /// <summary>
        /// True draws the ROI view and false draws the single-point view. The "Single Point" check
        /// box sets it false when checked.
        /// </summary>
        private bool flagDisplayMode = true;

        /// <summary>
        /// True only between a confirmed start reply and Stop, a port loss or a refused ROI view.
        /// It selects which branch Btn_Click_Start takes.
        /// </summary>
        private bool flagCOM = false;
        /// <summary>
        /// Read by the data handler under the dp_Record lock, and by MainWindow_Closing to refuse
        /// closing while a recording is still unsaved.
        /// </summary>
        private bool flagRecord = false;

        /// <summary>
        /// Diameter of the single-point dot, rescaled on resize to 8/900 of X_Length, e.g. about
        /// 7.7 px for X_Length 870.
        /// </summary>
        private double size_Point = 8;

        /// <summary>
        /// Name of the selected serial port, taken from the registry values listed in cmbPort.
        /// Empty means none is chosen, so Start refuses and the device hook does nothing.
        /// </summary>
        private string strPort = string.Empty;
        /// <summary>
        /// Start and end times use the short time format with ':' replaced by '_', because they
        /// become part of the record file name.
        /// </summary>
        private string strStart = string.Empty;
        private string strEnd = string.Empty;
        /// <summary>
        /// Captured once when the window is built. A recording made on a later day still carries
        /// this day in its file name.
        /// </summary>
        private string strDay = DateTime.Now.ToString("yyyy-MM-dd");
        /// <summary>
        /// Also the lock object shared by the event thread that appends packets and the Record
        /// handler that writes them out.
        /// </summary>
        private List<SensorDataPack> dp_Record = new List<SensorDataPack> { };
        /// <summary>
        /// Newest readings shown in the grid. The handler drops the oldest entry once 500 are held.
        /// </summary>
        private ObservableCollection<RealTimeDataPack> dp_RealTime = new ObservableCollection<RealTimeDataPack>();

        private About aboutWin;
        private Calibration calibrationWin;

        /// <summary>
        /// Sensor position on the canvas, at the bottom centre of the plot. All drawing offsets are
        /// measured from here, upward as decreasing Y.
        /// </summary>
        private Point P_Original;
        /// <summary>
        /// Pixels per distance unit, recomputed with the plot height. DrawStatus multiplies every
        /// distance by it.
        /// </summary>
        private double Zc_Scale;

        public MainWindow()
        {
            InitializeComponent();
            DataContext = this;
            // Hooks that need the rendered window and its controls are attached in
            // MainWindow_Loaded rather than here.
            Loaded += MainWindow_Loaded;
            Closing += MainWindow_Closing;
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            // While recording is on, closing is cancelled so the buffered packets can still be
            // saved with the Record button. A running acquisition is not stopped here.
            if (flagRecord)
            {
                MessageBox.Show(WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "数据未保存, 请先保存数据" : "Please save data first!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                e.Cancel = true;
            }
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Initial geometry from the default lengths: Zc_Scale = 386 / 400 = 0.965 and the
            // origin at (30 + 435, 20 + 386) = (465, 406).
            Zc_Scale = Y_Length / Zc_Range;
            P_Original = new Point(X_Margin + X_Length / 2, Y_Margin_Top + Y_Length); //Original point

            txbxFrq.KeyDown += TxbxFrq_KeyDown;
            txbxROIDepth.KeyDown += TxbxROIDepth_KeyDown;
            txbxROIWidth.KeyDown += TxbxROIWidth_KeyDown;
            MainDataAcquirer.SensorDataChangedEvent += MainDataAcquirer_SensorDataChangedEvent;

            // The window handle exists only once the window is shown, which is why the message
            // hook is added in Loaded.
            HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            hwndSource.AddHook(new HwndSourceHook(HwndProc));

            // The item order fixes the mode mapping in CMB_SCd_Lines: index 0..3 becomes mode
            // -1..2.
            cmbLines.Items.Add("Default");
            cmbLines.Items.Add("Mode 0");
            cmbLines.Items.Add("Mode 1");
            cmbLines.Items.Add("Mode 2");
            cmbLines.SelectedIndex = 0;
        }

        /// <summary>
        /// Listens for window message 0x0219 and re-reads the registry's serial-port map. It always
        /// returns zero and never sets handled, so normal message processing goes on.
        /// </summary>
        private IntPtr HwndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case 0x0219:
                    RegistryKey keyCom = Registry.LocalMachine.OpenSubKey("Hardware\\DeviceMap\\SerialComm");

                    // A missing registry key gives an empty list, so a selected port then counts
                    // as gone.
                    string[] serialInfo = keyCom != null ? keyCom.GetValueNames() : new string[0];
                    // With no port selected, the message only opens and closes the key.
                    if (strPort != string.Empty)
                    {
                        foreach (string sName in serialInfo)
                        {
                            // A registry value equal to the selected name means the port is still
                            // present, and nothing else is done.
                            if ((string)keyCom.GetValue(sName) == strPort)
                            {
                                // The key is closed here because the early return skips the close
                                // at the end.
                                keyCom.Close();
                                return IntPtr.Zero;
                            }
                        }
                        // Clearing the list and strPort forces the user to pick a port again
                        // before the next Start.
                        cmbPort.Items.Clear();
                        strPort = string.Empty;
                        // A running test is ended as Stop ends it, except that no shutdown
                        // command goes to the vanished port.
                        if (flagCOM) MainDataAcquirer.Close();
                        flagCOM = false;
                        btnStart.Content = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "开始测试" : "Start";
                        // Puts the settings back into their idle state, as Stop does.
                        ShowOrHideComponent(true);
                        MessageBox.Show(WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "串口断开, 请查看!" : "Serial Port has been disconnected, please check!", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    }
                    keyCom?.Close();
                    break;
            }
            return IntPtr.Zero;
        }

        private void MainDataAcquirer_SensorDataChangedEvent(SensorDataPack dp, long cnt)
        {
            // roi_Width is the half width, so the full width goes to the drawing, e.g. 50 becomes
            // 100.
            DrawStatus(dp, roi_Depth, roi_Width * 2);
            Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                // Keeps the grid at 500 rows by removing the oldest row before adding one.
                if (dp_RealTime.Count == 500) dp_RealTime.RemoveAt(0);
                dp_RealTime.Add(new RealTimeDataPack() { Dist = dp.DistN.ToString(), Degree = dp.DegreeN.ToString() });
                dtgdData.DataContext = dp_RealTime;
                // Selecting and scrolling to the last row keeps the newest reading in view.
                dtgdData.SelectedIndex = dp_RealTime.Count - 1;
                dtgdData.UpdateLayout();
                dtgdData.ScrollIntoView(dtgdData.SelectedItem, null);
            })
            );
            // This append runs on the thread that raised the event, not through the dispatcher, so
            // it shares a lock with the writing of the file.
            lock (dp_Record) if (flagRecord) dp_Record.Add(dp);
        }

        private void Btn_Click_Start(object sender, RoutedEventArgs e)
        {
            if (!flagCOM)   //start
            {
                // TryParse sets its out field to 0 on failure, so an empty box zeroes that field
                // before this silent return.
                if (!int.TryParse(txbxFrq.Text, out fps)) return;
                if (!int.TryParse(txbxROIDepth.Text, out roi_Depth)) return;
                if (!int.TryParse(txbxROIWidth.Text, out roi_Width)) return;

                // Depth is clamped to 10..400 for the command. Only the lower clamp is written
                // back to the box, so a larger typed value stays shown while 400 is used.
                if (roi_Depth < 10)
                {
                    roi_Depth = 10;
                    txbxROIDepth.Text = "10";
                }
                else if (roi_Depth > 400)
                {
                    roi_Depth = 400;
                }

                // The ROI view (box unchecked) needs a non-zero width, so the box is checked and the
                // next Start runs in single-point view.
                if (roi_Width == 0 && flagDisplayMode)  //模式判断
                {
                    MessageBox.Show(WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "ROI宽度为零时不能开启避障模式，请重新设定!" : "The ROI Width cannot be 0 in avoiding mode, please reset!", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    ckbDisplayMode.IsChecked = true;
                    return;
                }
                // Any port must be chosen from the list first. The width was already capped at 127
                // by its TextChanged handler.
                if (strPort == string.Empty)
                {
                    MessageBox.Show("Please choose a COM Port first!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return;
                }
                // Initialize, Start and Check run in this order. When Check fails, the acquirer is
                // closed again and no command is sent.
                MainDataAcquirer.Initialize(strPort, baudrate); //Initialize serial port
                MainDataAcquirer.Start(); //Start thread

                //Start Sequence
                if (MainDataAcquirer.Check())
                {
                    // Raised only for the handshake and lowered again after it, whether or not the
                    // sensor accepts the command.
                    WinLanguage.IsCheckingResponse = true;

                    // The pause and the buffer emptying come before the command, so the reply that
                    // CheckResponse reads is the first data after it. This blocks the UI thread
                    // for 100 ms.
                    Thread.Sleep(100);
                    MainDataAcquirer.EmptyBuffer();
                    // Example with mode -1, fps 20, half width 50 and depth 300: the bytes are AA
                    // 55 C1 32 00 2C 01 14. The second identical call stores a copy in
                    // WinLanguage.CMDSent.
                    MainDataAcquirer.SendCommand(GenerateCommand(mode, fps, roi_Width, roi_Depth));
                    WinLanguage.CMDSent = GenerateCommand(mode, fps, roi_Width, roi_Depth);
                    // Blocks until the sensor sends at least one byte, or for 2 s.
                    if (CheckResponse())  //wait for response from lidar
                    {
                        flagCOM = true;
                        btnStart.Content = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "停止测试" : "Stop";
                        txbcStatus.Text = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "开始测试..." : "Start Test";
                        ShowOrHideComponent(false);
                    }
                    else
                    {
                        // A missing or refused reply closes the port. flagCOM stays false, so the
                        // button still reads Start.
                        MainDataAcquirer.Close();
                    }

                    WinLanguage.IsCheckingResponse = false;
                }
                else
                {
                    MainDataAcquirer.Close();
                    MessageBox.Show("Open Serial Port Failed!", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                }
            }
            else
            {
                // Stop sends the shutdown command before closing the port. It then restores the
                // idle controls through ShowOrHideComponent(true).
                MainDataAcquirer.SendCommand(new byte[] { 0xAA, 0x55, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }); //Shutdown CMD
                btnStart.Content = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "开始测试" : "Start";
                flagCOM = false;
                MainDataAcquirer.Close();
                txbcStatus.Text = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "测试终止!" : "Test has been ended!";
                ShowOrHideComponent(true);
            }
        }

        private void Btn_Click_About(object sender, RoutedEventArgs e)
        {
            // A new modal dialog is built on every click, with this window passed to it.
            aboutWin = new About(this);
            aboutWin.ShowDialog();
        }

        private void Btn_Click_Folder(object sender, RoutedEventArgs e)
        {
            // Creates the relative "Data" folder when it is missing, then opens the application's
            // Data folder in Explorer.
            if (!Directory.Exists("Data\\"))
            {
                Directory.CreateDirectory("Data\\");
                txbcStatus.Text = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "创建数据文件夹成功" : "Succeed in creating data folder";
            }

            string strPath = AppDomain.CurrentDomain.BaseDirectory;
            strPath += "Data";
            System.Diagnostics.Process.Start("explorer.exe", strPath);
        }

        private void Btn_Click_Record(object sender, RoutedEventArgs e)
        {
            // The folder is ensured first, because the file written when recording stops goes into
            // it.
            if (!Directory.Exists("Data\\"))
            {
                Directory.CreateDirectory("Data\\");
                txbcStatus.Text = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "创建数据文件夹成功" : "Succeed in creating data folder";
            }

            // Recording can only be toggled while a test runs, since ShowOrHideComponent enables
            // btnRecord only then.
            if (!flagRecord)
            {
                // The list is cleared before flagRecord turns true, so the event thread cannot add
                // a packet that the clear then removes.
                dp_Record.Clear();

                flagRecord = true;
                btnRecord.Content = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "终止记录" : "Stop Recording";
                strStart = DateTime.Now.ToString("t").Replace(':', '_');
            }
            else
            {
                // The flag is lowered before writing, so the handler stops appending. The lock
                // below then waits for any append already in progress.
                flagRecord = false;
                btnRecord.Content = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "记录数据" : "Record Data";
                strEnd = DateTime.Now.ToString("t").Replace(':', '_');
                // The file is named day-start-end.txt. FileMode.Create replaces an earlier file of
                // the same name, e.g. two recordings that start and end in the same minutes.
                using (var fs = new FileStream("Data\\" + strDay + "-" + strStart + "-" + strEnd + ".txt", FileMode.Create))
                {
                    using (var sw = new StreamWriter(fs))
                    {
                        lock (dp_Record)
                        {
                            // One line per packet: distance, a tab, then angle.
                            foreach (SensorDataPack dp in dp_Record) sw.WriteLine(dp.DistN + "\t" + dp.DegreeN);
                        }
                    }
                }
            }
        }

        private void Btn_Click_Calibrate(object sender, RoutedEventArgs e)
        {
            calibrationWin = new Calibration(this);
            calibrationWin.ShowDialog();
        }

        private void Btn_Click_Language(object sender, RoutedEventArgs e)
        {
            // The button always shows the label of the other language, and ChangeLanguage relabels
            // the rest of the window.
            if (WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese)
            {
                WinLanguage.CurrentLanguage = WinLanguage.LanguageType.English;
                btnLanguage.Content = "中";

            }
            else
            {
                WinLanguage.CurrentLanguage = WinLanguage.LanguageType.Chinese;
                btnLanguage.Content = "EN";
            }
            ChangeLanguage(WinLanguage.CurrentLanguage);
        }

        /// <summary>
        /// Lets through only top-row and keypad digits, Backspace and Left/Right. Any other key is
        /// marked handled and suppressed. Text that reaches the box in other ways is still checked
        /// by the TextChanged handlers.
        /// </summary>
        private void TxbxFrq_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                e.Handled = false;
            else if (e.Key >= Key.D0 && e.Key <= Key.D9)
                e.Handled = false;
            else if (e.Key == Key.Back) //退格键
                e.Handled = false;
            else if (e.Key == Key.Left || e.Key == Key.Right)
                e.Handled = false;
            else
                e.Handled = true;
        }

        /// <summary>
        /// Same key filter as TxbxFrq_KeyDown, for the ROI half-width box.
        /// </summary>
        private void TxbxROIWidth_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                e.Handled = false;
            else if (e.Key >= Key.D0 && e.Key <= Key.D9)
                e.Handled = false;
            else if (e.Key == Key.Back) //退格键
                e.Handled = false;
            else if (e.Key == Key.Left || e.Key == Key.Right)
                e.Handled = false;
            else
                e.Handled = true;
        }

        /// <summary>
        /// Same key filter as TxbxFrq_KeyDown, for the ROI depth box.
        /// </summary>
        private void TxbxROIDepth_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
                e.Handled = false;
            else if (e.Key >= Key.D0 && e.Key <= Key.D9)
                e.Handled = false;
            else if (e.Key == Key.Back) //退格键
                e.Handled = false;
            else if (e.Key == Key.Left || e.Key == Key.Right)
                e.Handled = false;
            else
                e.Handled = true;
        }

        /// <summary>
        /// A failed parse sets roi_Width to 0, which blocks the ROI view. Writing "127" back raises
        /// TextChanged again, and that second pass parses 127 and stops.
        /// </summary>
        private void Txbx_TCd_Width(object sender, TextChangedEventArgs e)
        {
            if (int.TryParse(txbxROIWidth.Text, out roi_Width))
            {
                if (roi_Width > 127)
                {
                    roi_Width = 127;
                    txbxROIWidth.Text = "127";
                }
            }
        }

        /// <summary>
        /// Two caps apply. The text is capped at 2550, and the value at 400. Typing 3000 shows
        /// 2550, and typing 500 stays shown; both use 400. A failed parse sets roi_Depth to 0.
        /// </summary>
        private void Txbx_TCd_Depth(object sender, TextChangedEventArgs e)
        {
            if (int.TryParse(txbxROIDepth.Text, out roi_Depth))
            {
                if (roi_Depth > 2550) txbxROIDepth.Text = "2550";
                if (roi_Depth > 400) roi_Depth = 400; //positive constraint
            }
        }

        /// <summary>
        /// A local variable is used, so a failed parse leaves fps unchanged. No range is enforced
        /// here; GenerateCommand keeps only the low byte, so 300 is sent as 44.
        /// </summary>
        private void Txbx_TCd_Frq(object sender, TextChangedEventArgs e)
        {
            int frq;
            if (int.TryParse(txbxFrq.Text, out frq))
            {
                fps = frq;
            }
        }

        private void CMB_SCd_Port(object sender, SelectionChangedEventArgs e)
        {
            // Copies the selected port name. It only does so while the list has entries.
            if (cmbPort.Items.Count > 0)
                strPort = cmbPort.Items[cmbPort.SelectedIndex].ToString();
        }

        private void CMB_SCd_Lines(object sender, SelectionChangedEventArgs e)
        {
            if (cmbLines.Items.Count > 0)
            {
                // Default maps to -1 and Mode 0..2 to 0..2.
                mode = cmbLines.SelectedIndex - 1;
            }
        }

        /// <summary>
        /// Rebuilds the port list from the registry's serial-port values on each mouse press, so
        /// ports plugged in since the last press appear.
        /// </summary>
        private void CMB_PMD_Port(object sender, MouseButtonEventArgs e)
        {
            RegistryKey keyCom = Registry.LocalMachine.OpenSubKey("Hardware\\DeviceMap\\SerialComm");
            if (keyCom != null)
            {
                string[] serialInfo = keyCom.GetValueNames();
                cmbPort.Items.Clear();
                foreach (string sName in serialInfo)
                {
                    string serial = (string)keyCom.GetValue(sName);
                    cmbPort.Items.Add(serial);
                }
                keyCom.Close();
            }
        }

        /// <summary>
        /// 状态绘制与图像显示
        /// <see cref="DrawStatus(SensorDataPack, int, int)"/>
        /// </summary>
        /// <param name="dp">数据包</param>
        /// <param name="roiD">深度roi</param>
        /// <param name="roiW">宽度roi</param>
        private void DrawStatus(SensorDataPack dp, int roiD, int roiW)
        {
            Dispatcher.BeginInvoke(new ThreadStart(() =>
            {
                txbcDistN.Text = dp.DistN.ToString();
                txbcDegreeN.Text = $"{dp.DegreeN}°";

                cvsDrawing.Children.Clear();
                // The reading is drawn only when |DegreeN| <= 64, it is not the (0, 0) pair, and
                // DistN does not exceed the ROI depth. Otherwise only the region outline is drawn.
                bool flagPoint = true;

                if (Math.Abs(dp.DegreeN) > 64)
                    flagPoint = false;
                else if (dp.DegreeN == 0 && dp.DistN == 0)
                    flagPoint = false;
                else if (dp.DistN > roiD)
                    flagPoint = false;

                // flagDisplayMode is read when the posted work runs, not when the packet arrives.
                if (flagDisplayMode)
                {
                    Polygon plg_Block = new Polygon();
                    plg_Block.StrokeThickness = 1;
                    plg_Block.Stroke = Brushes.Gray;
                    plg_Block.Fill = new SolidColorBrush(Colors.Transparent);

                    // tan(24°) * roiW/2 is the height where a 24° edge reaches the ROI side. If
                    // the depth is below it, the region is a triangle cut at roiD; e.g. width 100
                    // gives 22.3, so depth 10 is a triangle about 22.5 wide each side.
                    if (Math.Tan(24 / 180.0 * Math.PI) * (roiW / 2.0) > roiD)
                    {
                        plg_Block.Points = new PointCollection
                        {
                            P_Original,
                                new Point(
                                    P_Original.X + roiD / Math.Tan(24 / 180.0 * Math.PI) * Zc_Scale,
                                    P_Original.Y - roiD * Zc_Scale
                                ),
                                new Point(
                                    P_Original.X - roiD / Math.Tan(24 / 180.0 * Math.PI) * Zc_Scale,
                                    P_Original.Y - roiD * Zc_Scale
                                )
                        };
                    }
                    else
                    {
                        // Pentagon case, e.g. width 100 and depth 300: edges rise to (±50, 22.3),
                        // go straight up to (±50, 300) and close across the top, all in distance
                        // units times Zc_Scale.
                        plg_Block.Points = new PointCollection
                        {
                            P_Original,
                                new Point(
                                    P_Original.X + roiW / 2.0 * Zc_Scale,
                                    P_Original.Y - Math.Tan(24 / 180.0 * Math.PI) * (roiW / 2.0) * Zc_Scale //roi width分割计算
                                ),
                                new Point(
                                    P_Original.X + roiW / 2.0 * Zc_Scale,
                                    P_Original.Y - roiD * Zc_Scale
                                ),
                                new Point(
                                    P_Original.X - roiW / 2.0 * Zc_Scale,
                                    P_Original.Y - roiD * Zc_Scale
                                ),
                                new Point(
                                    P_Original.X - roiW / 2.0 * Zc_Scale,
                                    P_Original.Y - Math.Tan(24 / 180.0 * Math.PI) * (roiW / 2.0) * Zc_Scale //roi width分割计算
                                )
                        };
                    }

                    cvsDrawing.Children.Add(plg_Block);

                    if (flagPoint)
                    {
                        // Colour comes from the distance: above 250 it is pure green, otherwise
                        // (255 - d, d, 0), e.g. 100 gives (155, 100, 0).
                        int[] color = ToningRainbow(250, dp.DistN); //工程经验值(101~)
                        double pY = P_Original.Y - dp.DistN * Zc_Scale;
                        Polygon plg_ROI = new Polygon();
                        plg_ROI.StrokeThickness = 1;
                        plg_ROI.Stroke = Brushes.Transparent;
                        plg_ROI.Fill = new SolidColorBrush(Color.FromRgb((byte)color[0], (byte)color[1], (byte)color[2]));

                        // Same triangle-or-pentagon choice as the outline, with the reading's
                        // distance as the fill height.
                        if (Math.Tan(24 / 180.0 * Math.PI) * (roiW / 2.0) > dp.DistN)
                        {
                            plg_ROI.Points = new PointCollection
                            {
                                P_Original,
                                    new Point(
                                        P_Original.X + dp.DistN / Math.Tan(24 / 180.0 * Math.PI) * Zc_Scale,
                                        pY
                                    ),
                                    new Point(
                                        P_Original.X - dp.DistN / Math.Tan(24 / 180.0 * Math.PI) * Zc_Scale,
                                        pY
                                    )
                            };
                        }
                        else
                        {
                            plg_ROI.Points = new PointCollection
                            {
                                P_Original,
                                    new Point(
                                        P_Original.X + roiW / 2.0 * Zc_Scale,
                                        P_Original.Y - Math.Tan(24 / 180.0 * Math.PI) * (roiW / 2.0) * Zc_Scale //roi width分割计算
                                    ),
                                    new Point(
                                        P_Original.X + roiW / 2.0 * Zc_Scale,
                                        pY
                                    ),
                                    new Point(
                                        P_Original.X - roiW / 2.0 * Zc_Scale,
                                        pY
                                    ),
                                    new Point(
                                        P_Original.X - roiW / 2.0 * Zc_Scale,
                                        P_Original.Y - Math.Tan(24 / 180.0 * Math.PI) * (roiW / 2.0) * Zc_Scale //roi width分割计算
                                    )
                            };
                        }
                        cvsDrawing.Children.Add(plg_ROI);
                    }
                }
                else
                {
                    // In single-point view a zero width draws no region, only the dot. The region
                    // is filled light grey when the reading passes the flagPoint checks.
                    if (roiW != 0)
                    {
                        Polygon plg_Block = new Polygon();
                        plg_Block.StrokeThickness = 1;
                        plg_Block.Stroke = Brushes.Gray;
                        plg_Block.Fill = flagPoint ? Brushes.LightGray : Brushes.Transparent;

                        if (Math.Tan(24 / 180.0 * Math.PI) * (roiW / 2.0) > roiD)
                        {
                            plg_Block.Points = new PointCollection
                            {
                                P_Original,
                                    new Point(
                                        P_Original.X + roiD / Math.Tan(24 / 180.0 * Math.PI) * Zc_Scale,
                                        P_Original.Y - roiD * Zc_Scale
                                    ),
                                    new Point(
                                        P_Original.X - roiD / Math.Tan(24 / 180.0 * Math.PI) * Zc_Scale,
                                        P_Original.Y - roiD * Zc_Scale
                                    )
                            };
                        }
                        else
                        {
                            plg_Block.Points = new PointCollection
                            {
                                P_Original,
                                    new Point(
                                        P_Original.X + roiW / 2.0 * Zc_Scale,
                                        P_Original.Y - Math.Tan(24 / 180.0 * Math.PI) * (roiW / 2.0) * Zc_Scale //roi width分割计算
                                    ),
                                    new Point(
                                        P_Original.X + roiW / 2.0 * Zc_Scale,
                                        P_Original.Y - roiD * Zc_Scale
                                    ),
                                    new Point(
                                        P_Original.X - roiW / 2.0 * Zc_Scale,
                                        P_Original.Y - roiD * Zc_Scale
                                    ),
                                    new Point(
                                        P_Original.X - roiW / 2.0 * Zc_Scale,
                                        P_Original.Y - Math.Tan(24 / 180.0 * Math.PI) * (roiW / 2.0) * Zc_Scale //roi width分割计算
                                     )
                            };
                        }

                        cvsDrawing.Children.Add(plg_Block);
                    }

                    if (flagPoint)
                    {
                        Ellipse ep = new Ellipse();
                        ep.StrokeThickness = 0.5;
                        ep.Fill = Brushes.Red;
                        ep.Width = size_Point;
                        ep.Height = size_Point;
                        // dist / tan(90° - deg) equals dist * tan(deg), so DistN acts as the
                        // forward distance. E.g. 100 at 30° is about 57.7 units to the right.
                        double x = P_Original.X + dp.DistN / Math.Tan(((90 - dp.DegreeN) / 180.0) * Math.PI) * Zc_Scale;
                        double y = P_Original.Y - dp.DistN * Zc_Scale;
                        // Canvas offsets place the top-left corner, so half the dot size is
                        // subtracted to centre it on the reading.
                        Canvas.SetTop(ep, y - size_Point / 2);
                        Canvas.SetLeft(ep, x - size_Point / 2);

                        cvsDrawing.Children.Add(ep);
                    }
                }
            }
        ));
        }

        /// <summary>
        /// true is the idle state, with the settings editable. false is the running state, where
        /// only Record, Calibrate and the display-mode box are enabled.
        /// </summary>
        private void ShowOrHideComponent(bool v)
        {
            cmbPort.IsEnabled = v;
            txbxFrq.IsEnabled = v;
            cmbLines.IsEnabled = v;
            btnRecord.IsEnabled = !v;
            txbxROIDepth.IsEnabled = v;
            txbxROIWidth.IsEnabled = v;
            btnCalibrate.IsEnabled = !v;
            ckbDisplayMode.IsEnabled = !v;
        }

        /// <summary>
        /// Builds eight bytes: two header bytes, the mode byte, the 16-bit half width and the
        /// 16-bit depth (each low byte first), then the low byte of the frequency.
        /// </summary>
        private byte[] GenerateCommand(int mode, int frq, int roiW, int roiD)
        {
            byte bt_Mode = 0x01;

            // Any mode outside -1..2 keeps 0x01, the same byte as mode 0.
            switch (mode)
            {
                case -1:
                    bt_Mode = 0b11000001; //avoiding mode
                    break;

                case 0:
                    bt_Mode = 0b00000001; //default mode
                    break;

                case 1:
                    bt_Mode = 0b01000001; //mode_0
                    break;

                case 2:
                    bt_Mode = 0b10000001; //mode_1
                    break;
            }
            return new byte[] { 0xAA, 0x55, bt_Mode, (byte)(roiW & 0xFF), (byte)((roiW >> 8) & 0xFF), (byte)(roiD & 0xFF), (byte)((roiD >> 8) & 0xFF), (byte)frq}; //Start CMD
        }

        private void MnW_SCd_Resize(object sender, SizeChangedEventArgs e)
        {
            // The first SizeChanged event only clears the flag, leaving the startup geometry set
            // in MainWindow_Loaded.
            if (flagInitUI)
            {
                flagInitUI = false;
                return;
            }

            Size size = cvsBackground.RenderSize;
            double w = size.Width;
            double h = size.Height;

            // E.g. a width of 910 gives X_Length 870 and Y_Length 870 * tan(24°) ≈ 387.3. The 2 *
            // X / 2 product is just X_Length.
            X_Length = w - X_Margin - X_Margin_R;
            Y_Length = 2 * X_Length / 2 * Math.Tan(24 / 180.0 * Math.PI);
            // Unlike MainWindow_Loaded, the origin is measured up from the bottom margin of the
            // actual canvas height.
            P_Original = new Point(X_Length / 2 + X_Margin, h - Y_Margin_Bot);
            Zc_Scale = Y_Length / Zc_Range;

            // Keeps the dot at the same share of the plot width as the window is resized.
            size_Point = 8.0 / 900.0 * X_Length;

            Thickness tk = new Thickness(X_Margin - 18, h - Y_Margin_Bot - 18, 0, 0);
            lblY0.Margin = tk;

            // Y labels sit at each quarter of the plot height. With Zc_Range 400, each quarter is
            // 100 distance units.
            tk = new Thickness(0, h - Y_Margin_Bot - 13 - Y_Length / 4, 0, 0);
            lblY1.Margin = tk;

            tk = new Thickness(0, h - Y_Margin_Bot - 13 - 2 * Y_Length / 4, 0, 0);
            lblY2.Margin = tk;

            tk = new Thickness(0, h - Y_Margin_Bot - 13 - 3 * Y_Length / 4, 0, 0);
            lblY3.Margin = tk;

            tk = new Thickness(0, h - Y_Margin_Bot - 13 - 4 * Y_Length / 4, 0, 0);
            lblY4.Margin = tk;

            tk = new Thickness(X_Margin - 19, h - Y_Margin_Bot, 0, 0);
            lblX1.Margin = tk;

            tk = new Thickness(X_Margin + 1.0 * X_Length / 4 - 19, h - Y_Margin_Bot, 0, 0);
            lblX2.Margin = tk;

            tk = new Thickness(X_Margin + 2.0 * X_Length / 4 - 09, h - Y_Margin_Bot, 0, 0);
            lblX3.Margin = tk;

            tk = new Thickness(X_Margin + 3.0 * X_Length / 4 - 14, h - Y_Margin_Bot, 0, 0);
            lblX4.Margin = tk;

            tk = new Thickness(X_Margin + 4.0 * X_Length / 4 - 29, h - Y_Margin_Bot, 0, 0);
            lblX5.Margin = tk;

            ln0040.Y1 = ln0040.Y2 = h - Y_Margin_Bot;
            ln0040.X2 = X_Length + X_Margin;

            ln0004.Y1 = h - Y_Margin_Bot;

            ln4044.X1 = ln4044.X2 = w - X_Margin_R;
            ln4044.Y1 = h - Y_Margin_Bot;

            ln0141.X2 = w - X_Margin_R;
            ln0141.Y1 = ln0141.Y2 = h - Y_Margin_Bot - Y_Length / 4;

            ln0242.X2 = w - X_Margin_R;
            ln0242.Y1 = ln0242.Y2 = h - Y_Margin_Bot - 2 * Y_Length / 4;

            ln0343.X2 = w - X_Margin_R;
            ln0343.Y1 = ln0343.Y2 = h - Y_Margin_Bot - 3 * Y_Length / 4;

            ln0444.X2 = w - X_Margin_R;
            ln0444.Y1 = ln0444.Y2 = h - Y_Margin_Bot - 4 * Y_Length / 4;

            // The half-height point at the plot edge lies on the 24° line, since (X_Length / 2) *
            // tan(24°) = Y_Length / 2. So these two lines draw the field edges to the origin.
            ln0420.Y1 = ln0420.Y2 = h - Y_Margin_Bot - 2 * Y_Length / 4;
            ln0420.X2 = P_Original.X;
            ln0420.Y2 = P_Original.Y;

            ln2044.X1 = P_Original.X;
            ln2044.Y1 = P_Original.Y;
            ln2044.X2 = w - X_Margin_R;
            ln2044.Y2 = h - Y_Margin_Bot - 2 * Y_Length / 4;

            // Vertical grid lines at each quarter of the plot width, matching the X label
            // positions.
            ln1014.X1 = ln1014.X2 = X_Margin + 1 * X_Length / 4;
            ln1014.Y1 = h - Y_Margin_Bot;

            ln2024.X1 = ln2024.X2 = X_Margin + 2 * X_Length / 4;
            ln2024.Y1 = h - Y_Margin_Bot;

            ln3034.X1 = ln3034.X2 = X_Margin + 3 * X_Length / 4;
            ln3034.Y1 = h - Y_Margin_Bot;

            lnTop.X2 = w - X_Margin_R;
        }

        private int[] ToningRainbow(double threshold, double v)
        {
            int[] data;
            // Returns {R, G, B}. Readings above the threshold are green, and those at or below it
            // blend from red toward green as v rises.
            if (v > threshold)
                data = new int[3] { 0, 255, 0 };
            else
            {
                data = new int[3] { 255 - (int)v, (int)v, 0 };
            }

            return data;
        }

        private void ChangeLanguage(WinLanguage.LanguageType lngt)
        {
            txbcCOM.Text = lngt == WinLanguage.LanguageType.Chinese ? "串口: " : "COM: ";
            txbcFrame.Text = lngt == WinLanguage.LanguageType.Chinese ? "帧率: " : "FPS: ";
            txbcLines.Text = lngt == WinLanguage.LanguageType.Chinese ? "模式: " : "Mode: ";
            txbcROIW.Text = lngt == WinLanguage.LanguageType.Chinese ? "ROI半宽: " : "ROIWidth(1/2): ";
            txbcROIW.Width = lngt == WinLanguage.LanguageType.Chinese ? 65 : 90;
            txbcROID.Text = lngt == WinLanguage.LanguageType.Chinese ? "ROI深度: " : "ROIDepth: ";
            ckbDisplayMode.Content = lngt == WinLanguage.LanguageType.Chinese ? "单点显示" : "Single Point";

            // Button texts depend on the running and recording flags, so they stay correct after a
            // language switch.
            btnStart.Content = lngt == WinLanguage.LanguageType.Chinese ? (flagCOM ? "停止测试" : "开始测试") : (flagCOM ? "Stop" : "Start");
            btnRecord.Content = lngt == WinLanguage.LanguageType.Chinese ? (!flagRecord ? "记录数据" : "终止记录") : (!flagRecord ? "Record Data" : "Stop Recording");
            btnFolder.Content = lngt == WinLanguage.LanguageType.Chinese ? "数据文件夹" : "Data Folder";
            btnCalibrate.Content = lngt == WinLanguage.LanguageType.Chinese ? "0度校正" : "Zero Calibration";

            dtgdHeader_Deg.Header = lngt == WinLanguage.LanguageType.Chinese ? "角度(°)" : "Deg.(°)";
            dtgdHeader_Dist.Header = lngt == WinLanguage.LanguageType.Chinese ? "距离(cm)" : "Dist(cm)";
            // Only the ready message is translated. Any other status text keeps the language it
            // was written in.
            if (txbcStatus.Text == "就绪..." && WinLanguage.CurrentLanguage == WinLanguage.LanguageType.English)
                txbcStatus.Text = "Ready...";
            if (txbcStatus.Text == "Ready..." && WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese)
                txbcStatus.Text = "就绪...";
        }

        private bool CheckResponse()
        {
            // Waits up to 2 s for the reply. Only its first byte is taken.
            byte? recvData = MainDataAcquirer.ReadResponse();
            if (recvData == null)
            {
                MessageBox.Show(WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "CE30无响应!" : "No response from CE30", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            // Only 0x90 counts as success. Its status text is posted to the dispatcher, and each
            // other byte shows an error box and returns false.
            switch (recvData)
            {
                case 0x90:
                    Dispatcher.BeginInvoke(new ThreadStart(() =>
                    {
                        txbcStatus.Text = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "CE30启动成功!" : "CE30 has been activated";
                    }));
                    return true;

                case 0x91:
                    MessageBox.Show(WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "CE30错误(0x91)!" : "Error(0x91)", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;

                case 0x92:
                    MessageBox.Show(WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "参数错误(0x92)!" : "Parameter Error(0x92)", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;

                case 0x94:
                    MessageBox.Show(WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "Lidar异常(0x94)!" : "Error(0x94)", "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                default:
                    // Unlisted replies are shown as two hex digits.
                    MessageBox.Show((WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "启动异常: " : "Failed to activate CE30:") + recvData.Value.ToString("X2"), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
            }
        }

        private void CKB_Ckd_DisplayMode(object sender, RoutedEventArgs e)
        {
            // Checking the box selects the single-point view from the next drawn packet on.
            flagDisplayMode = false;
        }

        private void CKB_UCkd_DisplayMode(object sender, RoutedEventArgs e)
        {
            // The ROI view needs a non-zero half width. If the width is zero, the test is stopped
            // as Stop does it and the box is checked again, which also raises the checked handler.
            if (roi_Width == 0)
            {
                MessageBox.Show(WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "ROI宽度为零时不能开启避障模式，请重新设定!" : "The ROI Width cannot be 0 in avoiding mode, please reset!", "Warning", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                MainDataAcquirer.SendCommand(new byte[] { 0xAA, 0x55, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }); //Shutdown CMD
                btnStart.Content = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "开始测试" : "Start";
                flagCOM = false;
                MainDataAcquirer.Close();
                txbcStatus.Text = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "测试终止!" : "Stop";
                ShowOrHideComponent(true);
                ckbDisplayMode.IsChecked = true;
                flagDisplayMode = false;
                return;
            }

            flagDisplayMode = true;
        }
    }
}
