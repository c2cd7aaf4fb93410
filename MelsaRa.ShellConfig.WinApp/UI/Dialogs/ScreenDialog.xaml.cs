/*
 * Shows the screen modes listed by App.screen, preselects the one marked as active, and on Apply
 * passes the selected mode to App.screen to test and then save. Changing the selection only
 * updates the summary text, and nothing else happens until Apply.
 */
namespace MelsaRa.ShellConfig.WinApp.UI.Dialogs
{
    using MelsaRa.Shared.Lib.UI.Support;
    using static MelsaRa.ShellConfig.Lib.Screen;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for ScreenDialog.xaml
    /// </summary>
    public partial class ScreenDialog : Window
    {
        /// <summary>
        /// The constructor replaces this empty collection with a new collection filled from
        /// App.screen.ScreenList, so adding to or removing from this collection does not change
        /// that list.
        /// </summary>
        public ObservableCollection<ScreenDefinition> AvailableResolutions { get; set; } = new ObservableCollection<ScreenDefinition>();

        public ScreenDialog()
        {
            InitializeComponent();
            WindowEx.CenterWindow(this);

            AvailableResolutions = new ObservableCollection<ScreenDefinition>(App.screen.ScreenList);
            AvailableResolutionList.ItemsSource = AvailableResolutions;

            // If no entry has ActiveSetting set, no item is preselected.
            ScreenDefinition CurrentResolution = AvailableResolutions.Where(q => q.ActiveSetting).FirstOrDefault();

            if (CurrentResolution != null)
            {
                AvailableResolutionList.SelectedIndex = AvailableResolutions.IndexOf(CurrentResolution);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void AvailableResolutionList_Selected(object sender, SelectionChangedEventArgs e)
        {
            ScreenDefinition screenResolution = AvailableResolutionList.SelectedItem as ScreenDefinition;
            if (screenResolution == null)
            {
                return;
            }

            // Builds text such as "1920x1080@60Hz 32-Bit". A DisplayFrequency of 0 is left out,
            // which gives "1024x768 32-Bit".
            SelectedResolution.Text = $"{screenResolution.Width}x{screenResolution.Height}";

            if (screenResolution.DisplayFrequency != 0)
            {
                SelectedResolution.Text += $"@{screenResolution.DisplayFrequency}Hz";
            }

            SelectedResolution.Text += $" {screenResolution.BitsPerPixel}-Bit";
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            ScreenDefinition screenResolution = AvailableResolutionList.SelectedItem as ScreenDefinition;
            if (screenResolution == null)
            {
                return;
            }

            // The test call runs first, so the mode is saved only after TestVideoMode has
            // returned. Both calls get the same selected definition.
            App.screen.TestVideoMode(screenResolution);
            App.screen.SaveVideoMode(screenResolution);
        }
    }
}
