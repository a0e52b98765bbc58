// WPF stand-in for the MaterialDesignThemes.Wpf package (not served by any registry here): only the
// DialogHost that WebInstaller calls, drawing its dialog as a plain overlay over its content.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf
{
    /// <summary>
    /// A container put once around the window's content. Show lays the dialog's content over it
    /// until CloseDialogCommand runs, whose parameter becomes Show's result.
    /// </summary>
    public class DialogHost : Grid
    {
        public static RoutedCommand CloseDialogCommand { get; } = new RoutedCommand("CloseDialog", typeof(DialogHost));

        static DialogHost _current;
        Border _overlay;
        TaskCompletionSource<object> _result;

        public DialogHost()
        {
            _current = this;
            CommandBindings.Add(new CommandBinding(CloseDialogCommand, (sender, e) => Close(e.Parameter)));
        }

        public static Task<object> Show(object content)
        {
            var host = _current;
            host.Close(null);
            host._result = new TaskCompletionSource<object>();
            host._overlay = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)),
                Child = new Border
                {
                    Background = Brushes.White,
                    Padding = new Thickness(16),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new ContentPresenter { Content = content }
                }
            };
            host.Children.Add(host._overlay);
            return host._result.Task;
        }

        void Close(object parameter)
        {
            if (_overlay == null)
            {
                return;
            }
            Children.Remove(_overlay);
            _overlay = null;
            _result.SetResult(parameter);
        }
    }
}
