/*
 * A clickable box that toggles a boolean and paints its background with one of two brushes.
 * IsChecked, CheckedBrush and UnCheckedBrush are dependency properties whose change callbacks all
 * call Refresh, so changing any of them repaints with the current combination. A change of
 * IsChecked also raises a bubbling Checked or UnChecked routed event after the repaint. The
 * mouse-up handler flips IsChecked, which starts that whole path.
 */
namespace GeneralUI
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Input;

    public partial class CheckBoxExtended : UserControl
    {
        public CheckBoxExtended()
        {
            this.InitializeComponent();
        }
        #region dependencyproperty
        #region Checked
        /// <summary>
        /// Both events bubble, so a parent can handle them for every box it contains. They are
        /// raised only from the IsChecked change callback.
        /// </summary>
        public static readonly RoutedEvent UnCheckedEvent = EventManager.RegisterRoutedEvent("UnChecked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CheckBoxExtended));
        public static readonly RoutedEvent CheckedEvent = EventManager.RegisterRoutedEvent("Checked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(CheckBoxExtended));

        public event RoutedEventHandler Checked
        {
            add { AddHandler(CheckedEvent, value); }
            remove { RemoveHandler(CheckedEvent, value); }
        }
        public event RoutedEventHandler UnChecked
        {
            add { AddHandler(UnCheckedEvent, value); }
            remove { RemoveHandler(UnCheckedEvent, value); }
        }


        /// <summary>
        /// Defaults to true. WPF calls the change callback only when the value actually differs, so
        /// setting the same value neither repaints nor raises an event. The default alone never
        /// paints the background.
        /// </summary>
        public bool IsChecked
        {
            get { return (bool)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }
        public static DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool), typeof(CheckBoxExtended),
            new PropertyMetadata(true, new PropertyChangedCallback(OnIsCheckedChanged)), new ValidateValueCallback(IsCheckedvalidateValueRequested));

       

        /// <summary>
        /// Repaints first, then raises Checked for true or UnChecked for false, with this control
        /// as the source. For example, going from true to false sets Background to UnCheckedBrush
        /// and raises UnChecked.
        /// </summary>
        private static void OnIsCheckedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CheckBoxExtended ui = (CheckBoxExtended)d;
            bool newValue = (bool)e.NewValue;
            ui.Refresh(newValue, ui.CheckedBrush, ui.UnCheckedBrush);
            ui.RaiseEvent(newValue ? new RoutedEventArgs(CheckedEvent, ui) : new RoutedEventArgs(UnCheckedEvent, ui));

        }
        /// <summary>
        /// Accepts every value, so validation never rejects a set.
        /// </summary>
        private static bool IsCheckedvalidateValueRequested(object value)
        {
            return true;
        }
        #endregion
        #region CheckedBrush
        public Brush CheckedBrush
        {
            get { return (Brush)GetValue(CheckedBrushProperty); }
            set { SetValue(CheckedBrushProperty, value); }
        }
        /// <summary>
        /// The default is one SolidColorBrush instance held by the metadata and shared by every
        /// control that sets no brush of its own.
        /// </summary>
        public static DependencyProperty CheckedBrushProperty =
            DependencyProperty.Register("CheckedBrush", typeof(Brush), typeof(CheckBoxExtended),
                                        new PropertyMetadata(new SolidColorBrush(), new PropertyChangedCallback(OnCheckedBrushChanged)), new ValidateValueCallback(CheckedBrushvalidateValueRequested));

       

        /// <summary>
        /// Repaints only and raises no event. While the box is unchecked, the new brush is just
        /// stored until the next toggle.
        /// </summary>
        private static void OnCheckedBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CheckBoxExtended ui = (CheckBoxExtended)d;
            Brush newValue = (Brush)e.NewValue;
            ui.Refresh(ui.IsChecked, newValue, ui.UnCheckedBrush);

        }

        private static bool CheckedBrushvalidateValueRequested(object value)
        {
            return true;
        }
        #endregion
        #region UnCheckedBrush 
        public Brush UnCheckedBrush
        {
            get { return (Brush)GetValue(UnCheckedBrushProperty); }
            set { SetValue(UnCheckedBrushProperty, value); }
        }
        public static DependencyProperty UnCheckedBrushProperty = DependencyProperty.Register("UnCheckedBrush", typeof(Brush), 
            typeof(CheckBoxExtended), new PropertyMetadata(new SolidColorBrush(), new PropertyChangedCallback(OnUnCheckedBrushChanged)), new ValidateValueCallback(UnCheckedBrushvalidateValueRequested));

       

        /// <summary>
        /// Mirrors the checked-brush callback: the new brush becomes the background only while the
        /// box is unchecked.
        /// </summary>
        private static void OnUnCheckedBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            CheckBoxExtended ui = (CheckBoxExtended)d;
            Brush newValue = (Brush)e.NewValue;
            ui.Refresh(ui.IsChecked, ui.CheckedBrush, newValue);
        }

        private static bool UnCheckedBrushvalidateValueRequested(object value)
        {
            return true;
        }
        #endregion
        #region Text
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), 
            typeof(CheckBoxExtended),new PropertyMetadata(null));

       

        #endregion
        #endregion
        private void Refresh(bool isChecked, Brush checkedBrush, Brush uncheckedBrush)
        {
            if (isChecked)
            {
                this.Background = checkedBrush;
            }
            else
            {
                this.Background = uncheckedBrush;
            }
        }
        /// <summary>
        /// Toggles on mouse-up of any button. The resulting change callback does the repaint and
        /// raises the event.
        /// </summary>
        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            IsChecked = !IsChecked;
        }
    }
}
