/*
 * Draws a ring-shaped knob and lets the mouse set its value. Each property setter stores its field
 * and calls InvalidateVisual, so OnRender redraws from those fields at the control's current size.
 * A left-button press captures the mouse, and from then until release every move goes through
 * setValueFromPoint. That method turns the pointer's angle around the centre into Value, and
 * setting Value triggers the next redraw.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CustomLibrary
{
    /// <summary>
    /// A round knob that draws itself: a ring of BarThickness in PathFill, an arc from twelve
    /// o'clock clockwise that shows Value from 0 to 100, and the Image in the middle with the
    /// Label under it. Pressing the left button and dragging turns Value to the pointer's angle.
    /// </summary>
    public class CircularSLider : FrameworkElement
    {
        /// <summary>
        /// Value is not clamped, and OnRender treats anything from 100 up as a full ring and
        /// anything from 0 down as no arc.
        /// </summary>
        public float Value
        {
            get
            {
                return _value;
            }
            set
            {
                _value = value;
                InvalidateVisual();
            }
        }

        public string Label
        {
            get
            {
                return _label;
            }
            set
            {
                _label = value;
                InvalidateVisual();
            }
        }

        public ImageSource Image
        {
            get
            {
                return _image;
            }
            set
            {
                _image = value;
                InvalidateVisual();
            }
        }

        public Brush PathFill
        {
            get
            {
                return _pathFill;
            }
            set
            {
                _pathFill = value;
                InvalidateVisual();
            }
        }

        public double BarThickness
        {
            get
            {
                return _barThickness;
            }
            set
            {
                _barThickness = value;
                InvalidateVisual();
            }
        }

        float _value = 0;
        string _label;
        ImageSource _image;
        Brush _pathFill = Brushes.Black;
        double _barThickness = 5;
        Brush accent = new SolidColorBrush(Color.FromArgb(255, 0, 122, 204));

        protected override void OnRender(DrawingContext dc)
        {
            // The transparent face makes every point of the knob take the mouse.
            dc.DrawRectangle(Brushes.Transparent, null, new Rect(0, 0, ActualWidth, ActualHeight));

            Point center = new Point(ActualWidth / 2, ActualHeight / 2);
            // The pen's width is taken off so the stroke, which is centred on the circle, stays
            // inside the control; for 100×80 with thickness 5 the radius is 37.5 and the outer
            // edge reaches 40.
            double radius = (Math.Min(ActualWidth, ActualHeight) - BarThickness) / 2;
            // This happens when BarThickness is at least the smaller side, and then nothing is
            // drawn after the transparent face.
            if (radius <= 0)
                return;

            dc.DrawEllipse(null, new Pen(PathFill, BarThickness), center, radius, radius);

            Pen arcPen = new Pen(accent, BarThickness);
            // A full turn is drawn as an ellipse because an arc that ends where it starts draws
            // nothing.
            if (Value >= 100)
            {
                dc.DrawEllipse(null, arcPen, center, radius, radius);
            }
            else if (Value > 0)
            {
                // Each unit is 3.6 degrees; Value 25 gives π/2, so the end point is (cx + r, cy),
                // at three o'clock. The y term is subtracted because screen y grows downward.
                double angle = Value * 3.6 * Math.PI / 180;
                Point end = new Point(center.X + radius * Math.Sin(angle), center.Y - radius * Math.Cos(angle));
                StreamGeometry arc = new StreamGeometry();
                using (StreamGeometryContext context = arc.Open())
                {
                    // The arc starts at twelve o'clock and is an unfilled, open figure.
                    context.BeginFigure(new Point(center.X, center.Y - radius), false, false);
                    // Past half a turn the arc must take the long way round; for Value 75 the
                    // large-arc flag sends it 270 degrees clockwise instead of 90.
                    context.ArcTo(end, new Size(radius, radius), 0, Value > 50, SweepDirection.Clockwise, true, false);
                }
                dc.DrawGeometry(null, arcPen, arc);
            }

            if (Image != null)
                dc.DrawImage(Image, new Rect(center.X - radius / 2, center.Y - radius / 2, radius, radius));

            if (Label != null)
            {
                FormattedText text = new FormattedText(Label, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), 12, Brushes.Black, VisualTreeHelper.GetDpi(this).PixelsPerDip);
                // The text's top sits where the image's bottom edge is, and it is centred
                // horizontally.
                dc.DrawText(text, new Point(center.X - text.Width / 2, center.Y + radius / 2));
            }
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // With the mouse captured, drags that leave the knob still reach OnMouseMove until the
            // button is released.
            CaptureMouse();
            setValueFromPoint(e.GetPosition(this));
            e.Handled = true;
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // Without this check, moving over the knob with no button held would change Value.
            if (IsMouseCaptured)
                setValueFromPoint(e.GetPosition(this));
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            ReleaseMouseCapture();
        }

        /// <summary>
        /// Twelve o'clock is 0, and the value grows clockwise to 100 on a full turn.
        /// </summary>
        void setValueFromPoint(Point p)
        {
            // The arguments are swapped from the usual order, so the angle is measured clockwise
            // from straight up. A point to the right gives 90, and a point to the left gives -90,
            // which becomes 270.
            double degrees = Math.Atan2(p.X - ActualWidth / 2, ActualHeight / 2 - p.Y) * 180 / Math.PI;
            if (degrees < 0)
                degrees += 360;
            // The value is rounded to a whole step: 270 degrees gives 75, and 359 degrees rounds
            // up to 100.
            Value = (float)Math.Round(degrees / 3.6);
        }
    }
}
