using System.Windows;

namespace BW_CE30_DS_V0._0._0
{
    /// <summary>
    /// App.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
    }
}
