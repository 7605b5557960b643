// Stand-in for the JoystickControl package's on-screen joystick: a focusable round control that
// raises Moved by one pixel a press of an arrow key while it has keyboard focus (positive is
// right and down).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace JoystickControl
{
    public delegate void VirtualJoystickEventHandler(OnScreenJoystick sender, VirtualJoystickEventArgs args);

    public class VirtualJoystickEventArgs
    {
        public VirtualJoystickEventArgs(int horizontal, int vertical)
        {
            Horizontal = horizontal;
            Vertical = vertical;
        }

        public int Horizontal { get; }

        public int Vertical { get; }
    }

    public class OnScreenJoystick : Control
    {
        public OnScreenJoystick()
        {
            Focusable = true;
            MinWidth = MinHeight = 60;
        }

        public event VirtualJoystickEventHandler? Moved;

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            Focus();
            base.OnMouseDown(e);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            var (horizontal, vertical) = e.Key switch
            {
                Key.Left => (-1, 0),
                Key.Right => (1, 0),
                Key.Up => (0, -1),
                Key.Down => (0, 1),
                _ => (0, 0)
            };
            if (horizontal != 0 || vertical != 0)
            {
                Moved?.Invoke(this, new VirtualJoystickEventArgs(horizontal, vertical));
                e.Handled = true;
            }

            base.OnKeyDown(e);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var radius = System.Math.Min(ActualWidth, ActualHeight) / 2;
            drawingContext.DrawEllipse(IsKeyboardFocused ? Brushes.DodgerBlue : Brushes.Gray, null, new Point(ActualWidth / 2, ActualHeight / 2), radius, radius);
        }
    }
}
