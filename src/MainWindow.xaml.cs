/*
 * Binds the window to a MainViewModel and starts its Prepare work once, when the window first
 * loads, without awaiting it.
 */
using AutoXSetup.ViewModel;
using System.Windows;

namespace AutoXSetup
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainViewModel viewModel = new MainViewModel();

        public MainWindow()
        {
            InitializeComponent();
            DataContext = viewModel;
            Loaded += MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // 只准备一次
            Loaded -= MainWindow_Loaded;
            // The returned task is discarded, so nothing here observes an exception it throws.
            _ = viewModel.Prepare();
        }
    }
}
