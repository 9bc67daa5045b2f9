// Stand-in for the FontAwesome.WPF library, which no registry here serves, with only what the
// diagnostic logs window uses: the ImageAwesome element showing the Spinner icon, turned round
// while Spin is true. The spinner is drawn as a ring of dots that fade towards its tail.
using System;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;

[assembly: XmlnsDefinition("http://schemas.fontawesome.io/icons/", "FontAwesome.WPF")]

namespace FontAwesome.WPF
{
    public enum FontAwesomeIcon
    {
        None,
        /// <summary>
        /// The library's enum has one member per FontAwesome icon; this stub has only these two.
        /// </summary>
        Spinner
    }

    public class ImageAwesome : FrameworkElement
    {
        private const int DotCount = 8;
        private const double DefaultSize = 16;

        public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
            nameof(Icon), typeof(FontAwesomeIcon), typeof(ImageAwesome),
            new FrameworkPropertyMetadata(FontAwesomeIcon.None, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty SpinProperty = DependencyProperty.Register(
            nameof(Spin), typeof(bool), typeof(ImageAwesome),
            new PropertyMetadata(false, (element, _) => ((ImageAwesome)element).UpdateSpin()));

        private readonly RotateTransform rotation = new RotateTransform();

        public ImageAwesome()
        {
            RenderTransform = rotation;
            RenderTransformOrigin = new Point(0.5, 0.5);
        }

        public FontAwesomeIcon Icon
        {
            get => (FontAwesomeIcon)GetValue(IconProperty);
            set => SetValue(IconProperty, value);
        }

        public bool Spin
        {
            get => (bool)GetValue(SpinProperty);
            set => SetValue(SpinProperty, value);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var side = Math.Min(Math.Min(availableSize.Width, availableSize.Height), DefaultSize);
            return new Size(side, side);
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            if (Icon != FontAwesomeIcon.Spinner)
            {
                return;
            }

            var radius = Math.Min(ActualWidth, ActualHeight) / 2;
            var center = new Point(ActualWidth / 2, ActualHeight / 2);
            var dotRadius = radius / 5;
            for (var i = 0; i < DotCount; i++)
            {
                var angle = 2 * Math.PI * i / DotCount;
                var dot = new Point(center.X + (radius - dotRadius) * Math.Sin(angle), center.Y - (radius - dotRadius) * Math.Cos(angle));
                drawingContext.PushOpacity(1.0 - (double)i / DotCount);
                // Always DimGray here, while the library's ImageAwesome paints with its Foreground
                // property.
                drawingContext.DrawEllipse(Brushes.DimGray, null, dot, dotRadius, dotRadius);
                drawingContext.Pop();
            }
        }

        private void UpdateSpin()
        {
            // One turn per second, fixed; the library sets the speed through a SpinDuration
            // property, which this stub lacks.
            var turn = Spin
                ? new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever }
                : null;
            rotation.BeginAnimation(RotateTransform.AngleProperty, turn);
        }
    }
}
