/*
 * Reusable status row that exposes a title, a text and a status value as dependency properties, so
 * markup can bind them. Clicks on its inner buttons are turned into the bubbling ActionClick and
 * AddClick routed events, which lets an ancestor handle them without holding a reference to the
 * control. The action button appears only once ActionText holds a non-empty string. On load, the
 * control reports its ChangeButton width to the main window.
 */
using System.Windows;
using System.Windows.Controls;
using MelsaRa.Shared.Lib.Base.Online;
using MelsaRa.ShellConfig.WinApp.Configuration;

namespace MelsaRa.ShellConfig.WinApp.UI.Support
{
    /// <summary>
    /// Interaktionslogik für StatusControl.xaml
    /// </summary>
    public partial class StatusControl : UserControl
    {
        public static readonly DependencyProperty TitleProperty = DependencyProperty.Register("Title", typeof(string), typeof(StatusControl));
        public string Title
        {
            get { return (string)GetValue(TitleProperty); }
            set { SetValue(TitleProperty, value); }
        }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(StatusControl));
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly DependencyProperty StatusProperty = DependencyProperty.Register("Status", typeof(StatusEnum), typeof(StatusControl));
        public StatusEnum Status
        {
            get { return (StatusEnum)GetValue(StatusProperty); }
            set { SetValue(StatusProperty, value); }
        }

        /// <summary>
        /// The callback runs only when the value changes, so until ActionText is first set,
        /// ActionButton keeps the visibility its markup gives it; for example, setting "Retry"
        /// makes it visible, and setting "" or null collapses it.
        /// </summary>
        public static readonly DependencyProperty ActionTextProperty = DependencyProperty.Register("ActionText", typeof(string), typeof(StatusControl),
            new PropertyMetadata(null, (d, e) =>
            {
                ((StatusControl)d).ActionButton.Visibility = string.IsNullOrEmpty(e.NewValue as string) ? Visibility.Collapsed : Visibility.Visible;
            }));
        public string ActionText
        {
            get { return (string)GetValue(ActionTextProperty); }
            set { SetValue(ActionTextProperty, value); }
        }

        /// <summary>
        /// Because the event bubbles, a handler on any ancestor element receives it after it is
        /// raised here.
        /// </summary>
        public static readonly RoutedEvent ActionClickEvent = EventManager.RegisterRoutedEvent("ActionClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(StatusControl));
        public event RoutedEventHandler ActionClick
        {
            add { AddHandler(ActionClickEvent, value); }
            remove { RemoveHandler(ActionClickEvent, value); }
        }
        /// <summary>
        /// Re-raises the inner button click as ActionClick, so outside code subscribes to this
        /// control rather than to its child button.
        /// </summary>
        private void Action_Click(object sender, RoutedEventArgs e)
        {
            RaiseEvent(new RoutedEventArgs(ActionClickEvent));
        }

        public static readonly RoutedEvent AddClickEvent = EventManager.RegisterRoutedEvent("AddClick", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(StatusControl));
        public event RoutedEventHandler AddClick
        {
            add { AddHandler(AddClickEvent, value); }
            remove { RemoveHandler(AddClickEvent, value); }
        }

        void RaiseAddClickEvent()
        {
            RaiseEvent(new RoutedEventArgs(AddClickEvent));
        }

        protected void OnAddClick()
        {
            RaiseAddClickEvent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            RaiseAddClickEvent();
        }

        public StatusControl()
        {
            InitializeComponent();
            // The hourglass character is the initial Text and stays until a caller or binding
            // replaces it.
            SetValue(TextProperty, "⌛");
        }

        void Init()
        {
        }

        public void Update()
        {
            Init();
        }

        public void Enable(bool value)
        {
            ChangeButton.IsEnabled = value;
        }

        public void SetTitleWidth(double width)
        {
            TitleControl.Width = width;
        }

        protected void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // The null-conditional call skips reporting when no MainWindow instance exists yet.
            MainWindow.Instance?.SetActualWithOfTitle(ChangeButton.ActualWidth);
        }
    }
}
