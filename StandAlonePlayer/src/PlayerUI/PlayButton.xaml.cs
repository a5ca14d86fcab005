namespace PlayerUI
{
    using System;
    using System.Windows;

    using UserControl=System.Windows.Controls.UserControl;

    /// <summary>
    /// A button that toggles between play and pause.
    /// </summary>
    public partial class PlayButton : UserControl
    {
        #region Static Fields

        /// <summary>
        /// The play requested event.
        /// </summary>
        public static readonly RoutedEvent PlayRequestedEvent = EventManager.RegisterRoutedEvent(
            "PlayRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PlayButton));

        /// <summary>
        /// The pause requested event.
        /// </summary>
        public static readonly RoutedEvent PauseRequestedEvent = EventManager.RegisterRoutedEvent(
            "PauseRequested", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(PlayButton));

        #endregion

        #region Public Events

        /// <summary>
        ///     The play requested.
        /// </summary>
        public event RoutedEventHandler PlayRequested
        {
            add
            {
                AddHandler(PlayRequestedEvent, value);
            }

            remove
            {
                RemoveHandler(PlayRequestedEvent, value);
            }
        }

        /// <summary>
        ///  The pause requested
        /// </summary>
        public event RoutedEventHandler PauseRequested
        {
            add
            {
                AddHandler(PauseRequestedEvent, value);
            }

            remove
            {
                RemoveHandler(PauseRequestedEvent, value);
            }
        }

        #endregion

        /// <summary>
        /// Initializes a new instance of the <see cref="PlayButton"/> class.
        /// </summary>
        public PlayButton()
        {
            InitializeComponent();
        }

        #region Public Properties

        /// <summary>
        /// Gets or sets PlayState.
        /// </summary>
        public PlayPauseState PlayState
        {
            get
            {
                return (PlayPauseState)GetValue(PlayStateProperty);
            }
            set
            {
                SetValue(PlayStateProperty, value);
            }
        }

        /// <summary>
        /// The on play state changed.
        /// </summary>
        /// <param name="d">
        /// The d.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private static void OnPlayStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// The play state validate value requested.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        private static bool PlayStatevalidateValueRequested(object value)
        {
            return true;
        }

        /// <summary>
        /// The play state property.
        /// </summary>
        public static DependencyProperty PlayStateProperty = DependencyProperty.Register(
            "PlayState", typeof(PlayPauseState), typeof(PlayButton),
            new PropertyMetadata(PlayPauseState.NotLoaded, OnPlayStateChanged), PlayStatevalidateValueRequested);

        #endregion

        /// <summary>
        /// The button_ click.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // The button does not change PlayState itself; it only raises a request, and the owner
            // has to update the state.
            switch (this.PlayState)
            {
                // Without loaded media a click is ignored.
                case PlayPauseState.NotLoaded:
                    break;
                case PlayPauseState.Paused:
                    this.RaiseEvent(new RoutedEventArgs(PlayRequestedEvent, this));
                    break;
                case PlayPauseState.Playing:
                    this.RaiseEvent(new RoutedEventArgs(PauseRequestedEvent, this));
                    break;

                default:
                    // This is reached only for values outside the enum, since the validate
                    // callback accepts any PlayPauseState.
                    throw new ArgumentOutOfRangeException();
            }
        }

    }
}
