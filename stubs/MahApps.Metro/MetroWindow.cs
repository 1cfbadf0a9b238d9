// Stand-in for MahApps.Metro, which the package registry here does not serve: a plain Window that
// shows its RightWindowCommands at the top right, above its content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public static readonly DependencyProperty RightWindowCommandsProperty =
            DependencyProperty.Register(nameof(RightWindowCommands), typeof(WindowCommands), typeof(MetroWindow));

        public WindowCommands RightWindowCommands
        {
            get { return (WindowCommands)GetValue(RightWindowCommandsProperty); }
            set { SetValue(RightWindowCommandsProperty, value); }
        }

        /// <summary>
        /// Unlike MahApps, whose MetroWindow draws its own title bar and hosts these commands in
        /// it, this stub keeps the system title bar and docks RightWindowCommands above the
        /// content.
        /// </summary>
        public MetroWindow()
        {
            var commands = new FrameworkElementFactory(typeof(ContentPresenter));
            commands.SetValue(DockPanel.DockProperty, Dock.Top);
            commands.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Right);
            commands.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(RightWindowCommands)) { RelativeSource = RelativeSource.TemplatedParent });

            var panel = new FrameworkElementFactory(typeof(DockPanel));
            panel.AppendChild(commands);
            panel.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));

            var adorner = new FrameworkElementFactory(typeof(AdornerDecorator));
            adorner.AppendChild(panel);

            var border = new FrameworkElementFactory(typeof(Border));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
            border.AppendChild(adorner);

            Template = new ControlTemplate(typeof(MetroWindow)) { VisualTree = border };
        }
    }
}
