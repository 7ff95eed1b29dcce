using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using CustomLibrary;

namespace light_controller.CustomControls
{
    /// <summary>
    /// One switch cell of a channel row. Every change is pushed straight into the owning editor's
    /// data bytes so the data always matches the buttons.
    /// </summary>
    public class LightSwitch : Border
    {
        LightChannelEditor lce;

        public bool IsChecked
        {
            get
            {
                return _isChecked;
            }
            set
            {
                _isChecked = value;
                if (_isChecked)
                    Background = new SolidColorBrush(Color.FromArgb(255, 0, 122, 204));
                else
                    Background = new SolidColorBrush(Color.FromArgb(255, 16, 16, 16));
            }
        }

        bool _isChecked = false;
        public LightSwitch(LightChannelEditor lce)
        {
            this.lce = lce;
            CornerRadius = new CornerRadius(4);
            Margin = new Thickness(1);
            MouseEnter += LightSwitch_MouseEnter;
            MouseDown += LightSwitch_MouseDown;
        }

        private void LightSwitch_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A right press turns the switch off, as a right drag does; a left press toggles it.
            if (e.ChangedButton == MouseButton.Right)
                IsChecked = false;
            else
                IsChecked = !IsChecked;
            lce.updateDataFromButtons();
        }

        /// <summary>
        /// Dragging across switches paints them: holding the right button, or the left button with
        /// left Ctrl, turns them off, and holding the left button alone turns them on. Each switch is
        /// painted as the pointer enters it, so moving within the pressed switch keeps its toggle.
        /// </summary>
        private void LightSwitch_MouseEnter(object sender, MouseEventArgs e)
        {
            if (e.RightButton == MouseButtonState.Pressed)
            {
                IsChecked = false;
                lce.updateDataFromButtons();
            }else if(e.LeftButton == MouseButtonState.Pressed)
            {
                if (Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    IsChecked = false;
                    lce.updateDataFromButtons();
                }
                else
                {
                    IsChecked = true;
                    lce.updateDataFromButtons();
                }
            }
        }
    }
}
