/*
 * Picks which of five caller-supplied elements to show inside _grdMain, based on IsEnabled, two
 * private mouse flags and IsActive, and raises Clicked when a press that began on the control ends
 * over it. Every element and IsActive callback, every mouse handler and the IsEnabledChanged
 * handler lead into the six-argument RefreshUI, which empties the grid and adds at most one
 * element. The mouse flags are state shared between the handlers and RefreshUI. The five-argument
 * RefreshUI reads IsActive from the property, so callers other than OnIsActiveChanged need not
 * pass it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace GeneralUI
{
    /// <summary>
    /// Interaction logic for ExtendedButton.xaml
    /// </summary>
    public partial class ExtendedButton : UserControl
    {
        /// <summary>
        /// Shows one of five caller-supplied elements depending on enabled, hover, pressed and
        /// active state, and raises Clicked on release.
        /// </summary>
        public ExtendedButton()
        {
            // Builds the XAML content, including _grdMain, which every RefreshUI call clears and
            // refills; RefreshUI is not called here, so the grid keeps its XAML content until a
            // property or mouse change triggers a refresh.
            this.InitializeComponent();
        }

        #region dependencyproperty
        #region NormalElement
        public UIElement NormalElement
        {
            get { return (UIElement)GetValue(NormalElementProperty); }
            set { SetValue(NormalElementProperty, value); }
        }
        public static DependencyProperty NormalElementProperty =
            DependencyProperty.Register("NormalElement", typeof(UIElement), typeof(ExtendedButton), 
                                        new PropertyMetadata(null, new PropertyChangedCallback(OnNormalElementChanged)), new ValidateValueCallback(NormalElementvalidateValueRequested));

       

        /// <summary>
        /// Every element callback rebuilds the shown child from the current values, so elements may
        /// be assigned in any order.
        /// </summary>
        private static void OnNormalElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ExtendedButton ui = (ExtendedButton)d;
            UIElement newValue = (UIElement)e.NewValue;
            // Passes the incoming value instead of reading NormalElement back, with the other four
            // taken from the current properties; e.g. setting NormalElement while hovered rebuilds
            // the grid but still shows MouseOverElement.
            ui.RefreshUI(newValue, ui.MouseOverElement, ui.PressedElement, ui.DisabledElement, ui.ActiveElement);

        }

        /// <summary>
        /// Accepts every value, null included, so the property system never rejects an element
        /// here; the other four element validators and the IsActive validator behave the same way.
        /// </summary>
        private static bool NormalElementvalidateValueRequested(object value)
        {
            return true;
        }
        #endregion
        #region MouseOverElement 
        public UIElement MouseOverElement
        {
            get { return (UIElement)GetValue(MouseOverElementProperty); }
            set { SetValue(MouseOverElementProperty, value); }
        }
        public static DependencyProperty MouseOverElementProperty =
            DependencyProperty.Register("MouseOverElement", typeof(UIElement), typeof(ExtendedButton), 
            new PropertyMetadata(null, new PropertyChangedCallback(OnMouseOverElementChanged)), new ValidateValueCallback(MouseOverElementvalidateValueRequested));

       

        private static void OnMouseOverElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ExtendedButton ui = (ExtendedButton)d;
            UIElement newValue = (UIElement)e.NewValue;
            ui.RefreshUI(ui.NormalElement, newValue, ui.PressedElement, ui.DisabledElement, ui.ActiveElement);
        }

        private static bool MouseOverElementvalidateValueRequested(object value)
        {
            return true;
        }
        #endregion
        #region PressedElement
        public UIElement PressedElement
        {
            get { return (UIElement)GetValue(PressedElementProperty); }
            set { SetValue(PressedElementProperty, value); }
        }
        public static DependencyProperty PressedElementProperty =
            DependencyProperty.Register("PressedElement", typeof(UIElement), typeof(ExtendedButton),
                                        new PropertyMetadata(null, new PropertyChangedCallback(OnPressedElementChanged)), new ValidateValueCallback(PressedElementvalidateValueRequested));

        private static void OnPressedElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ExtendedButton ui = (ExtendedButton)d;
            UIElement newValue = (UIElement)e.NewValue;
            ui.RefreshUI(ui.NormalElement, ui.MouseOverElement, newValue , ui.DisabledElement, ui.ActiveElement);
        }

        private static bool PressedElementvalidateValueRequested(object value)
        {
            return true;
        }
        #endregion

        #region DisabledElement
        public UIElement DisabledElement
        {
            get { return (UIElement)GetValue(DisabledElementProperty); }
            set { SetValue(DisabledElementProperty, value); }
        }
        public static DependencyProperty DisabledElementProperty =
            DependencyProperty.Register("DisabledElement", typeof(UIElement), typeof(ExtendedButton),
                                        new PropertyMetadata(null, new PropertyChangedCallback(OnDisabledElementChanged)), new ValidateValueCallback(DisabledElementvalidateValueRequested));

       

        private static void OnDisabledElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ExtendedButton ui = (ExtendedButton)d;
            UIElement newValue = (UIElement)e.NewValue;
            // Replacing DisabledElement while the control is enabled changes nothing visible,
            // because RefreshUI only reaches the disabled branch when IsEnabled is false.
            ui.RefreshUI(ui.NormalElement, ui.MouseOverElement, ui.PressedElement, newValue, ui.ActiveElement);
        }

        private static bool DisabledElementvalidateValueRequested(object value)
        {
            return true;
        }
        #endregion

        #region ActiveElement
        public UIElement ActiveElement
        {
            get { return (UIElement)GetValue(ActiveElementProperty); }
            set { SetValue(ActiveElementProperty, value); }
        }
        public static DependencyProperty ActiveElementProperty =
            DependencyProperty.Register("ActiveElement", typeof(UIElement), typeof(ExtendedButton),
                                        new PropertyMetadata(null, new PropertyChangedCallback(OnActiveElementChanged)), new ValidateValueCallback(ActiveElementvalidateValueRequested));


        private static void OnActiveElementChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ExtendedButton ui = (ExtendedButton)d;
            UIElement newValue = (UIElement)e.NewValue;
            // ActiveElement is visible only when IsActive is true and the pointer is not over the
            // control, so changing it at other times has no visible effect until that state
            // arrives.
            ui.RefreshUI(ui.NormalElement, ui.MouseOverElement, ui.PressedElement, ui.DisabledElement, newValue);
        }

        private static bool ActiveElementvalidateValueRequested(object value)
        {
            return true;
        }
        #endregion

        #region IsActive
        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }
        /// <summary>
        /// Defaults to false, so an enabled, unhovered button shows NormalElement until IsActive is
        /// set to true.
        /// </summary>
        public static DependencyProperty IsActiveProperty =
            DependencyProperty.Register("IsActive", typeof(bool), typeof(ExtendedButton),
                                        new PropertyMetadata(false, new PropertyChangedCallback(OnIsActiveChanged)), new ValidateValueCallback(IsActivevalidateValueRequested));

       

        /// <summary>
        /// The new value is passed straight in, so the repaint uses the value from the change
        /// itself.
        /// </summary>
        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ExtendedButton ui = (ExtendedButton)d;
            bool newValue = (bool)e.NewValue;
            ui.RefreshUI(ui.NormalElement, ui.MouseOverElement, ui.PressedElement, ui.DisabledElement, ui.ActiveElement, newValue);
        }

        private static bool IsActivevalidateValueRequested(object value)
        {
            return true;
        }
        #endregion
        #endregion

        /// <summary>
        /// Both flags are set only by the mouse handlers below, so they start false and a press
        /// that begins outside the control never sets _isPressed.
        /// </summary>
        bool _isMouseOver;
        /// <summary>
        /// _isPressed is cleared only on mouse-up, not by MouseLeave, so a button held while the
        /// pointer leaves and re-enters shows PressedElement again once the pointer is back over
        /// it.
        /// </summary>
        bool _isPressed;
        
        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
            _isMouseOver = true;
            this.RefreshUI(this.NormalElement, this.MouseOverElement, this.PressedElement,
               this.DisabledElement, this.ActiveElement);
        }

        private void UserControl_MouseLeave(object sender, MouseEventArgs e)
        {
            _isMouseOver = false;
            this.RefreshUI(this.NormalElement, this.MouseOverElement, this.PressedElement,
                this.DisabledElement, this.ActiveElement);
        }

        /// <summary>
        /// Preview events are used so the press is seen even if a child element marks the event
        /// handled.
        /// </summary>
        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            _isPressed = true;
            this.RefreshUI(this.NormalElement, this.MouseOverElement, this.PressedElement,
                this.DisabledElement, this.ActiveElement);
        }
        /// <summary>
        /// Clicked is raised only for a press that began on the control, while the pointer is
        /// still over it; releasing outside cancels the click.
        /// </summary>
        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            // Read before the reset so the click test below uses the state from before this
            // release; RefreshUI then draws the unpressed look, typically MouseOverElement while
            // the pointer is still over the control.
            bool wasPressed = _isPressed;
            _isPressed = false;
            this.RefreshUI(this.NormalElement, this.MouseOverElement, this.PressedElement,
                this.DisabledElement, this.ActiveElement);

            // Clicked is raised after the repaint, so handlers already see the released look.
            if (_isMouseOver && wasPressed)
            {
                RaiseEvent(new RoutedEventArgs(ClickedEvent, this));
            }
        }
        private void UserControl_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Turning IsEnabled off switches straight to DisabledElement whatever the mouse flags
            // say; turning it back on restores the pressed, hover, active or normal choice from
            // the flags, which are not reset here.
            this.RefreshUI(this.NormalElement, this.MouseOverElement, this.PressedElement,
              this.DisabledElement, this.ActiveElement);
        }

        #region Clicked 
        /// <summary>
        /// Bubbles, so a parent element can handle Clicked from any ExtendedButton inside it by
        /// attaching a handler for ClickedEvent.
        /// </summary>
        public static readonly RoutedEvent ClickedEvent = EventManager.RegisterRoutedEvent("Clicked", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ExtendedButton));
        public event RoutedEventHandler Clicked
        {
            add { AddHandler(ClickedEvent, value); }
            remove { RemoveHandler(ClickedEvent, value); }
        }

        #endregion
        private void RefreshUI(UIElement normal, UIElement mouseOver, UIElement pressed,
            UIElement disable, UIElement active)
        {
            // Supplies the current IsActive property so the mouse and enable handlers need not
            // pass it; OnIsActiveChanged calls the six-argument form directly with the value from
            // the change.
            this.RefreshUI(normal, mouseOver, pressed, disable, active, this.IsActive);
        }
        /// <summary>
        /// Priority: disabled, then hovered and pressed, then hovered, then active, then normal. A
        /// null element for the chosen state leaves the grid empty instead of falling back to a
        /// lower state.
        /// </summary>
        private void RefreshUI(UIElement normal, UIElement mouseOver, UIElement pressed,
            UIElement disable, UIElement active, bool isActive)
        {
            // Cleared first because a UIElement can only belong to one parent, and only one state
            // element is shown at a time.
            _grdMain.Children.Clear();
            // Disabled wins over every other state, even while _isPressed or _isMouseOver are
            // still true.
            if (!this.IsEnabled)
            {
                if (null == disable) return;

                _grdMain.Children.Add(disable);
                return;
            }

            // Checked before hover alone so a held press over the control shows PressedElement
            // rather than MouseOverElement.
            if (_isMouseOver && _isPressed)
            {
                if (null == pressed)
                    return;

                _grdMain.Children.Add(pressed);
                return;
            }
            else if (_isMouseOver)
            {
                if (null == mouseOver)
                    return;

                _grdMain.Children.Add(mouseOver);
            }
            else if (isActive)
            {
                // Hover takes precedence over active, so an active button shows MouseOverElement
                // while hovered and goes back to ActiveElement on MouseLeave.
                if (null != active)
                    _grdMain.Children.Add(active);
            }
            else
            {
                // Reached only when the control is enabled, not hovered and not active; a press
                // without hover, e.g. after MouseLeave with the button still held, also lands
                // here, because the pressed branch needs both flags.
                if (null != normal)
                    _grdMain.Children.Add(normal);
            }
        }
    }
}
