/*
 * Fades the _lEDExtra element between full opacity and a dimmed level. SetMinOpacity runs whenever
 * DotTurnedOn or MinOpacity changes and picks its target: 1.0 when the dot is on, MinOpacity when
 * it is off. If DotAnimatable is true, it animates toward that target over DotAnimationDuration;
 * otherwise it sets the opacity immediately.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace PelteLix {
    public partial class Dot : UserControl {
        #region Properties
        /// <summary>
        /// No callback is registered, so a change here only applies to the next fade started by
        /// DotTurnedOn or MinOpacity.
        /// </summary>
        public static DependencyProperty DotAnimatableProperty = DependencyProperty.Register("DotAnimatable", typeof(bool), typeof(Dot), new PropertyMetadata(true));
        public bool DotAnimatable {
            get { return (bool)GetValue(DotAnimatableProperty); }
            set { SetValue(DotAnimatableProperty, value); }
        }

        /// <summary>
        /// 150 ms by default; the value is captured when each animation is created.
        /// </summary>
        public static DependencyProperty DotAnimationDurationProperty = DependencyProperty.Register("DotAnimationDuration", typeof(System.TimeSpan), typeof(Dot), new PropertyMetadata(new System.TimeSpan(0, 0, 0, 0, 150)));
        public System.TimeSpan DotAnimationDuration {
            get { return (System.TimeSpan)GetValue(DotAnimationDurationProperty); }
            set { SetValue(DotAnimationDurationProperty, value); }
        }

        public static DependencyProperty DotTurnedOnProperty = DependencyProperty.Register("DotTurnedOn", typeof(bool), typeof(Dot), new PropertyMetadata(true, OnDotTurnedOnChanged));
        public bool DotTurnedOn {
            get { return (bool)GetValue(DotTurnedOnProperty); }
            set { SetValue(DotTurnedOnProperty, value); }
        }
        
        private static void OnDotTurnedOnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            Dot dotControl = (Dot)d;
            // Reuses the stored MinOpacity as the dim target; turning the dot on ignores it and
            // heads for 1.0.
            dotControl.SetMinOpacity(dotControl.MinOpacity); //animate fade
        }

        /// <summary>
        /// Defaults to 0.1 and is the opacity the dot settles at when DotTurnedOn is false.
        /// </summary>
        public static DependencyProperty MinOpacityProperty = DependencyProperty.Register("MinOpacity", typeof(double), typeof(Dot), new PropertyMetadata(0.1, OnMinOpacityChanged));
        public double MinOpacity {
            get { return (double)GetValue(MinOpacityProperty); }
            set { SetValue(MinOpacityProperty, value); }
        }

        private static void OnMinOpacityChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            Dot dotControl = (Dot)d;
            // Turning the dot off to 0.3, for example, fades it from its current value to 0.3;
            // when it is on, the target remains 1.0.
            dotControl.SetMinOpacity((double)e.NewValue);
        }
        #endregion



        #region Constructor
        public Dot() {
            InitializeComponent();
        }
        #endregion



        #region Private Methods
        /// <summary>
        /// Despite its name, this also restores full opacity when the dot is on.
        /// </summary>
        private void SetMinOpacity(double minOpacity) {
            // create an animation
            DoubleAnimation anim = new DoubleAnimation();

            if (this.DotAnimatable) {
                // Taking From from the live opacity lets a fade interrupted midway continue from
                // where it stopped.
                anim.From = this._lEDExtra.Opacity; //last/current value
                anim.Duration = this.DotAnimationDuration; //duration of animation
                if (!this.DotTurnedOn) {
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
                // Passing null removes the held animation value, without which the direct Opacity
                // assignment below would have no visible effect.
                this._lEDExtra.BeginAnimation(OpacityProperty, null);
                if (!this.DotTurnedOn) {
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
