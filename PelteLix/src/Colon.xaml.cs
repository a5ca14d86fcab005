/*
 * Drives the fade of the _lEDExtra element between full opacity and a dimmed level. Changing
 * ColonTurnedOn or MinOpacity runs SetMinOpacity, which either animates the opacity over
 * ColonAnimationDuration or sets it at once, depending on ColonAnimatable. When the colon is on,
 * the target is always 1.0; when it is off, the target is MinOpacity.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PelteLix {
    public partial class Colon : UserControl {
        #region Properties
        /// <summary>
        /// Has no change callback, so toggling it takes effect only at the next change of
        /// ColonTurnedOn or MinOpacity.
        /// </summary>
        public static DependencyProperty ColonAnimatableProperty = DependencyProperty.Register("ColonAnimatable", typeof(bool), typeof(Colon), new PropertyMetadata(true));
        public bool ColonAnimatable {
            get { return (bool)GetValue(ColonAnimatableProperty); }
            set { SetValue(ColonAnimatableProperty, value); }
        }

        /// <summary>
        /// Defaults to 150 ms and is read only when a fade starts, so changing it does not alter a
        /// fade already running.
        /// </summary>
        public static DependencyProperty ColonAnimationDurationProperty = DependencyProperty.Register("ColonAnimationDuration", typeof(System.TimeSpan), typeof(Colon), new PropertyMetadata(new System.TimeSpan(0, 0, 0, 0, 150)));
        public System.TimeSpan ColonAnimationDuration {
            get { return (System.TimeSpan)GetValue(ColonAnimationDurationProperty); }
            set { SetValue(ColonAnimationDurationProperty, value); }
        }

        public static DependencyProperty ColonTurnedOnProperty = DependencyProperty.Register("ColonTurnedOn", typeof(bool), typeof(Colon), new PropertyMetadata(true, OnColonTurnedOnChanged));
        public bool ColonTurnedOn {
            get { return (bool)GetValue(ColonTurnedOnProperty); }
            set { SetValue(ColonTurnedOnProperty, value); }
        }
        
        /// <summary>
        /// Passes the current MinOpacity, so turning off dims to that level and turning on returns
        /// to 1.0; with the defaults, turning off fades from 1.0 to 0.1 over 150 ms.
        /// </summary>
        private static void OnColonTurnedOnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            Colon colonControl = (Colon)d;
            colonControl.SetMinOpacity(colonControl.MinOpacity); //animate fade
        }

        /// <summary>
        /// Defaults to 0.1, the level used while ColonTurnedOn is false.
        /// </summary>
        public static DependencyProperty MinOpacityProperty = DependencyProperty.Register("MinOpacity", typeof(double), typeof(Colon), new PropertyMetadata(0.1, OnMinOpacityChanged));
        public double MinOpacity {
            get { return (double)GetValue(MinOpacityProperty); }
            set { SetValue(MinOpacityProperty, value); }
        }

        private static void OnMinOpacityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            Colon colonControl = (Colon)d;
            // While the colon is on, the target stays 1.0, so a new value only shows once the
            // colon is turned off.
            colonControl.SetMinOpacity((double)e.NewValue);
        }
        #endregion



        #region Constructor
        public Colon() {
            InitializeComponent();
        }
        #endregion



        #region Private Methods
        /// <summary>
        /// Despite its name, this also restores full opacity when the colon is on.
        /// </summary>
        private void SetMinOpacity(double minOpacity) {
            // create an animation
            DoubleAnimation anim = new DoubleAnimation();

            if (this.ColonAnimatable) {
                // Starts from the present opacity, which may be partway through a fade, so a quick
                // toggle reverses smoothly without jumping.
                anim.From = this._lEDExtra.Opacity; //last/current value
                anim.Duration = this.ColonAnimationDuration; //duration of animation
                if (!this.ColonTurnedOn) {
                    anim.To = minOpacity; //animate to new opacity
                }
                else
                {
                    anim.To = 1.0;
                }

                // begin this animation on the targets opacity property
                this._lEDExtra.BeginAnimation(OpacityProperty, anim);
            }
            else {
                // Clears any animation first: a finished DoubleAnimation holds its end value by
                // default and would override the local Opacity set below.
                this._lEDExtra.BeginAnimation(OpacityProperty, null);
                if (!this.ColonTurnedOn) {
                    this._lEDExtra.Opacity = minOpacity; //switch opacity immediately
                }
                else
                {
                    this._lEDExtra.Opacity = 1.0;
                }
            }
        }
        #endregion
    }
}
