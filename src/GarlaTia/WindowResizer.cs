using System;
using System.Windows;
using System.Windows.Input;

namespace GarlaTia
{
    /// <summary>
    /// Lets a window without a system border be resized by dragging elements laid along its edges
    /// and corners. UxHandler is told while a resize runs, so the click that ends it does nothing
    /// else.
    /// </summary>
    public class WindowResizer
    {
        private Window window;
        private UxHandler uxHandler;
        private Point lastPosition;

        public WindowResizer(Window window, UxHandler uxHandler)
        {
            this.window = window;
            this.uxHandler = uxHandler;
        }

        public void addResizerRight(UIElement element) { AddResizer(element, false, true, false, false); }
        public void addResizerLeft(UIElement element) { AddResizer(element, true, false, false, false); }
        public void addResizerUp(UIElement element) { AddResizer(element, false, false, true, false); }
        public void addResizerDown(UIElement element) { AddResizer(element, false, false, false, true); }
        public void addResizerLeftUp(UIElement element) { AddResizer(element, true, false, true, false); }
        public void addResizerRightUp(UIElement element) { AddResizer(element, false, true, true, false); }
        public void addResizerLeftDown(UIElement element) { AddResizer(element, true, false, false, true); }
        public void addResizerRightDown(UIElement element) { AddResizer(element, false, true, false, true); }

        private void AddResizer(UIElement element, bool left, bool right, bool up, bool down)
        {
            element.MouseLeftButtonDown += delegate(object sender, MouseButtonEventArgs e)
            {
                // The capture keeps the moves coming once the mouse leaves the thin element.
                element.CaptureMouse();
                lastPosition = e.GetPosition(window);
                uxHandler.ResizingInProgress = true;
                e.Handled = true;
            };
            element.MouseMove += delegate(object sender, MouseEventArgs e)
            {
                if (element.IsMouseCaptured)
                    Resize(e.GetPosition(window), left, right, up, down);
            };
            element.MouseLeftButtonUp += delegate(object sender, MouseButtonEventArgs e)
            {
                element.ReleaseMouseCapture();
                uxHandler.ResizingInProgress = false;
                e.Handled = true;
            };
        }

        /// <summary>
        /// Positions are relative to the window. Moving a left or top edge moves the window too, so
        /// the mouse comes back to the same spot in it; a right or bottom edge follows the mouse.
        /// </summary>
        private void Resize(Point position, bool left, bool right, bool up, bool down)
        {
            // Width and Height are unset until the first resize, when only the actual size is known.
            double width = double.IsNaN(window.Width) ? window.ActualWidth : window.Width;
            double height = double.IsNaN(window.Height) ? window.ActualHeight : window.Height;
            double dx = position.X - lastPosition.X;
            double dy = position.Y - lastPosition.Y;

            if (right)
            {
                window.Width = Fit(width + dx, window.MinWidth, window.MaxWidth);
                lastPosition.X = position.X;
            }
            if (left)
            {
                double newWidth = Fit(width - dx, window.MinWidth, window.MaxWidth);
                window.Left += width - newWidth;
                window.Width = newWidth;
            }
            if (down)
            {
                window.Height = Fit(height + dy, window.MinHeight, window.MaxHeight);
                lastPosition.Y = position.Y;
            }
            if (up)
            {
                double newHeight = Fit(height - dy, window.MinHeight, window.MaxHeight);
                window.Top += height - newHeight;
                window.Height = newHeight;
            }
        }

        private static double Fit(double value, double minimum, double maximum)
        {
            return Math.Max(minimum, Math.Min(maximum, value));
        }
    }
}
