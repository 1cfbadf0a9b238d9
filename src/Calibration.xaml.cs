using MahApps.Metro.Controls;  //For MetroWindow

using System.Threading;
using System.Windows;

namespace BW_CE30_DS_V0._0._0
{
    /// <summary>
    /// Calibration.xaml 的交互逻辑
    /// </summary>
    public partial class Calibration : MetroWindow
    {
        public Calibration(MainWindow owner)
        {
            InitializeComponent();
            Owner = owner;

            Title = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "0度校正" : "Zero Calibration";
            txbcHint.Text = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "请将目标放在正前方(0度)处, 然后点击校正" : "Put a target straight ahead, at 0°, then click Calibrate";
            btnCalibrate.Content = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "校正" : "Calibrate";
        }

        private void Btn_Click_Calibrate(object sender, RoutedEventArgs e)
        {
            // The sensor takes a calibration only while stopped, so it is stopped first and
            // started again with the command of the running test.
            WinLanguage.IsCheckingResponse = true;
            MainWindow.MainDataAcquirer.SendCommand(new byte[] { 0xAA, 0x55, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 }); //Shutdown CMD

            // As in Btn_Click_Start, the pause lets the stream stop before the buffer is emptied.
            Thread.Sleep(100);
            MainWindow.MainDataAcquirer.EmptyBuffer();
            MainWindow.MainDataAcquirer.SendCommand(new byte[] { 0xAA, 0x55, 0x5A, 0x00, 0x00, 0x00, 0x00, 0x00 }); //Calibration CMD
            // 0x00 stands for no reply.
            byte recvCalibration = MainWindow.MainDataAcquirer.ReadResponse() ?? 0x00;

            MainWindow.MainDataAcquirer.EmptyBuffer();
            MainWindow.MainDataAcquirer.SendCommand(WinLanguage.CMDSent); //Start CMD
            byte recvStart = MainWindow.MainDataAcquirer.ReadResponse() ?? 0x00;

            WinLanguage.IsCheckingResponse = false;

            if (recvCalibration != 0x90)
                txbcResult.Text = (WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "校正失败: " : "Calibration failed: ") + recvCalibration.ToString("X2");
            else if (recvStart != 0x90)
                txbcResult.Text = (WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "启动异常: " : "Failed to activate CE30:") + recvStart.ToString("X2");
            else
                txbcResult.Text = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "校正完成!" : "Calibration done!";
        }
    }
}
