/*
 * Opens an About window owned by the main window, with its title and version label in the current
 * language and the version number of the running assembly.
 */
using MahApps.Metro.Controls;  //For MetroWindow

using System.Reflection;

namespace BW_CE30_DS_V0._0._0
{
    /// <summary>
    /// About.xaml 的交互逻辑
    /// </summary>
    public partial class About : MetroWindow
    {
        public About(MainWindow owner)
        {
            InitializeComponent();
            Owner = owner;

            Title = WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "关于" : "About";
            txbcVersion.Text = (WinLanguage.CurrentLanguage == WinLanguage.LanguageType.Chinese ? "版本: " : "Version: ") + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
