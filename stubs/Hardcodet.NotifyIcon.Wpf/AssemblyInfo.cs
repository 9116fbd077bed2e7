// Stand-in for the Hardcodet.NotifyIcon.Wpf package, which no registry here serves: maps the XAML namespace to the types.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://www.hardcodet.net/taskbar", "Hardcodet.Wpf.TaskbarNotification")]
