namespace PlayerUI
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Forms.Integration;
    using System.Windows.Media;

    using DaldaRa;

    using UserControl = System.Windows.Controls.UserControl;

    /// <summary>
    /// A stereo level meter with a scale label.
    /// </summary>
    public partial class Meter : UserControl
    {
        #region Fields

        /// <summary>
        /// The _left meter.
        /// </summary>
        private DaldaRa.Meter _leftMeter;

        /// <summary>
        /// The _rigth meter.
        /// </summary>
        private DaldaRa.Meter _rigthMeter;

        /// <summary>
        /// The _lbl meter.
        /// </summary>
        private DaldaRa.Meter _lblMeter;

        /// <summary>
        /// The _l host.
        /// </summary>
        private WindowsFormsHost _lHost;

        /// <summary>
        /// The _r host.
        /// </summary>
        private WindowsFormsHost _rHost;

        /// <summary>
        /// The _lbl host.
        /// </summary>
        private WindowsFormsHost _lblHost;

        /// <summary>
        /// The _channel.
        /// </summary>
        private Channels _channel;

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether enable label.
        /// </summary>
        public bool EnableLabel
        {
            get
            {
                // The property defaults to true, so the label column starts at 40 wide.
                return (bool)GetValue(EnableLabelProperty);
            }
            set
            {
                SetValue(EnableLabelProperty, value);
            }
        }

        /// <summary>
        /// The enable label property.
        /// </summary>
        public static DependencyProperty EnableLabelProperty = DependencyProperty.Register(
            "EnableLabel", typeof(bool), typeof(Meter),
            new PropertyMetadata(true, OnEnableLabelChanged), EnableLabelvalidateValueRequested);

        /// <summary>
        /// The on enable label changed.
        /// </summary>
        /// <param name="d">
        /// The d.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private static void OnEnableLabelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var userController = (Meter)d;
            var value = (bool)e.NewValue;
            // A hidden label still keeps a 1-wide column rather than 0.
            userController._clmdLabel.Width = new GridLength(value ? 40 : 1);
        }

        /// <summary>
        /// The enable label validate value requested.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        private static bool EnableLabelvalidateValueRequested(object value)
        {
            // Every value is accepted.
            return true;
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// Gets or sets a value indicating whether enable back border.
        /// </summary>
        public bool EnableBackBorder
        {
            get
            {
                return (bool)GetValue(EnableBackBorderProperty);
            }
            set
            {
                SetValue(EnableBackBorderProperty, value);
            }
        }

        /// <summary>
        /// The enable back border property.
        /// </summary>
        public static DependencyProperty EnableBackBorderProperty = DependencyProperty.Register(
            "EnableBackBorder", typeof(bool), typeof(Meter),
            new PropertyMetadata(true, OnEnableBackBorderChanged), EnableBackBordervalidateValueRequested);

        /// <summary>
        /// The on enable back border changed.
        /// </summary>
        /// <param name="d">
        /// The d.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private static void OnEnableBackBorderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var userController = (Meter)d;
            var value = (bool)e.NewValue;
            // Hidden rather than Collapsed, so the border keeps its place in layout.
            userController._brdBack.Visibility = value ? Visibility.Visible : Visibility.Hidden;
            // The 8 margin matches the margin set in the XAML, and is removed along with the
            // border.
            userController._gridMeters.Margin = value ? new Thickness(8) : new Thickness(0);          
        }

        /// <summary>
        /// The enable back border validate value requested.
        /// </summary>
        /// <param name="value">
        /// The value.
        /// </param>
        /// <returns>
        /// The System.Boolean.
        /// </returns>
        private static bool EnableBackBordervalidateValueRequested(object value)
        {
            return true;
        }

        #endregion

        /// <summary>
        /// The _trasform 90.
        /// </summary>
        private RotateTransform _trasform90 = new RotateTransform(90);

        /// <summary>
        /// The _trasform 0.
        /// </summary>
        private RotateTransform _trasform0 = new RotateTransform(0);

        /// <summary>
        /// Initializes a new instance of the <see cref="Meter"/> class.
        /// </summary>
        public Meter()
        {
            // InitializeComponent must run first, because the named grid and column used below are
            // created there.
            InitializeComponent();

            // The WinForms meters need WindowsFormsHost wrappers to sit inside the WPF grid.
            _lHost = new WindowsFormsHost();
            _lHost.SizeChanged += _lHost_SizeChanged;

            _rHost = new WindowsFormsHost();
            _rHost.SizeChanged += _rHost_SizeChanged;

            _lblHost = new WindowsFormsHost();

            _leftMeter = new DaldaRa.Meter();
            _rigthMeter = new DaldaRa.Meter();
            _lblMeter = new DaldaRa.Meter();

            _lHost.Child = _leftMeter;
            _rHost.Child = _rigthMeter;
            _lblHost.Child = _lblMeter;

            // Column 1 is the 1-wide gap between the left and right meters, so the hosts go in
            // columns 0 and 2.
            this._gridMeters.Children.Add(_lHost);
            Grid.SetColumn(_lHost, 0);
            this._gridMeters.Children.Add(_rHost);
            Grid.SetColumn(_rHost, 2);
            this._gridMeters.Children.Add(_lblHost);
            Grid.SetColumn(_lblHost, 3);

            _lHost.VerticalAlignment = VerticalAlignment.Stretch;
            _lHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            _rHost.VerticalAlignment = VerticalAlignment.Stretch;
            _rHost.HorizontalAlignment = HorizontalAlignment.Stretch;
            // A minimum width of 1 stops a star column from shrinking a host to zero.
            _lHost.MinWidth = 1;
            _rHost.MinWidth = 1;

            _lblHost.VerticalAlignment = VerticalAlignment.Stretch;
            _lblHost.HorizontalAlignment = HorizontalAlignment.Stretch;

            // The right padding is read once here, at 40, and is not updated later when
            // EnableLabel changes the column width.
            _lblMeter.Margin = new System.Windows.Forms.Padding(5, 5, (int)_clmdLabel.Width.Value, 10);
            // The scale covers 0 down to -48 with 9 ticks, which gives one tick every 6 dB.
            _lblMeter.Range = -48;
            _lblMeter.TickCount = 9;
            _lblMeter.ForeColor = System.Drawing.Color.White;
        }

        #region Public Methods

        /// <summary>
        /// The initialize.
        /// </summary>
        /// <param name="leftMeter">
        /// The left meter.
        /// </param>
        /// <param name="rigthMeter">
        /// The rigth meter.
        /// </param>
        public void Initialize(MeterOutput leftMeter, MeterOutput rigthMeter)
        {
            // The meter outputs are usually the player's LeftMeterOutput and RightMeterOutput.
            this._leftMeter.Initialize(leftMeter);
            this._rigthMeter.Initialize(rigthMeter);
        }

        #endregion

        /// <summary>
        /// The _r host_ size changed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void _rHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }

        /// <summary>
        /// The _l host_ size changed.
        /// </summary>
        /// <param name="sender">
        /// The sender.
        /// </param>
        /// <param name="e">
        /// The e.
        /// </param>
        private void _lHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
        }
    }
}
