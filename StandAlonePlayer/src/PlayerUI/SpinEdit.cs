/*
 * Spin-button control holding a float Value between MinValue and MaxValue. The up and down button
 * handlers move it by StepValue, clamp it to the bound on that side, store it and raise the
 * bubbling ValueChanging routed event with the new value. Listeners, such as a parent control,
 * read NewValue from SpinValueRoutedEventArgs rather than querying Value.
 */
using System.Windows;
using System.Windows.Controls;

namespace PlayerUI
{
    public enum NumType
    {
        Integer,
        Float
    }

    public delegate void SpinValueRoutedEventHandler(object sender,SpinValueRoutedEventArgs e);
    /// <summary>
    /// Routed event data carrying the value the spin edit has just been set to.
    /// </summary>
    public class SpinValueRoutedEventArgs : RoutedEventArgs
    {
        public float NewValue { get; private set; }

        public SpinValueRoutedEventArgs(RoutedEvent routedEvent, object source, float newValue):base(routedEvent,source)
        {
            NewValue = newValue;
        }
    }
    /// <summary>
    /// Interaction logic for SpinEdit.xaml
    /// </summary>
    public partial class SpinEdit : UserControl
    {
        #region RoutedEvent

        /// <summary>
        /// The CLR event wrapper stores handlers in the routed-event system, so handlers on
        /// ancestor elements also receive the event as it bubbles up.
        /// </summary>
        public event SpinValueRoutedEventHandler ValueChanging
        {
            add { AddHandler(ValueChangingEvent, value); }
            remove { RemoveHandler(ValueChangingEvent, value); }
        }

        public static readonly RoutedEvent ValueChangingEvent =
            EventManager.RegisterRoutedEvent("ValueChanging", RoutingStrategy.Bubble, typeof(SpinValueRoutedEventHandler), typeof(SpinEdit));

        #endregion


        #region DependencyProperties

        /// <summary>
        /// The defaults give a range of -0.5 to 0.5, a step of 0.1 and a start value of 0. The
        /// bounds are applied only by the button handlers, not when Value is set directly.
        /// </summary>
        public static DependencyProperty MaxValueProperty = DependencyProperty.Register("MaxValue", typeof(float),
                                                                                        typeof(SpinEdit),
                                                                                        new PropertyMetadata(0.5f));

        public static DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(float),
                                                                                     typeof(SpinEdit),
                                                                                     new PropertyMetadata(0f));

        public static DependencyProperty MinValueProperty = DependencyProperty.Register("MinValue", typeof(float),
                                                                                        typeof(SpinEdit),
                                                                                        new PropertyMetadata(-0.5f));

        public static DependencyProperty StepValueProperty = DependencyProperty.Register("StepValue", typeof(float),
                                                                                         typeof(SpinEdit),
                                                                                         new PropertyMetadata(0.1f));


        /// <summary>
        /// Registered without metadata, so its default is the enum's default member, Integer.
        /// </summary>
        public static DependencyProperty NumericTypeProperty = DependencyProperty.Register("NumericType", typeof(NumType),
                                                                                         typeof(SpinEdit),
                                                                                         null);




        public float MaxValue
        {
            get { return (float)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public float Value
        {
            get
            {
                return (float)GetValue(ValueProperty);
            }
            set { SetValue(ValueProperty, value); }
        }

        public float MinValue
        {
            get { return (float)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public float StepValue
        {
            get { return (float)GetValue(StepValueProperty); }
            set { SetValue(StepValueProperty, value); }
        }


        public NumType NumericType
        {
            get { return (NumType)GetValue(NumericTypeProperty); }
            set { SetValue(NumericTypeProperty, value); }
        }
        #endregion
        public SpinEdit()
        {
            InitializeComponent();
        }





        /// <summary>
        /// Example: Value 0.45, StepValue 0.1 and MaxValue 0.5 give 0.55, which is clamped to 0.5.
        /// The event is still raised when the value was already at the maximum and did not change.
        /// </summary>
        private void _btnUp_Click(object sender, RoutedEventArgs e)
        {
            float val = Value;
            val += StepValue;
            if (val > MaxValue)
            {
                val = MaxValue;
            }

            Value = val;
            RaiseEvent(new SpinValueRoutedEventArgs(ValueChangingEvent, this, val));
        }

        /// <summary>
        /// Mirrors the up handler: it subtracts StepValue and clamps at MinValue, so -0.45 with a
        /// step of 0.1 becomes -0.5.
        /// </summary>
        private void _btnDown_Click(object sender, RoutedEventArgs e)
        {
            float val = Value;
            val -= StepValue;
            if (val < MinValue)
            {
                val = MinValue;
            }
            Value = val;
            RaiseEvent(new SpinValueRoutedEventArgs(ValueChangingEvent, this, val));

        }
    }
}
