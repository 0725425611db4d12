using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Shapes;

namespace PriteTro.TimeTracker.Controls
{
    public class PeriodGauge : AbsoluteLayout
    {

        public int Thickness { get; set; } = 1;
        public IEnumerable<ColorLine> LinesSource
        {
            get => (IEnumerable<ColorLine>)GetValue(LinesSourceProperty);
            set => SetValue(LinesSourceProperty, value);
        }
        public static readonly BindableProperty LinesSourceProperty =
            BindableProperty.Create(nameof(LinesSource), typeof(IEnumerable<ColorLine>), typeof(PeriodGauge));
        public double VerticalOffset { get; set; }
        public double HorizontalOffset { get; set; }

        public IEnumerable<KeyValuePair<double, SolidColorBrush>> Zones { get; set; } = new List<KeyValuePair<double, SolidColorBrush>>()
        {
            new KeyValuePair<double, SolidColorBrush>(0, Brush.Goldenrod),
            new KeyValuePair<double, SolidColorBrush>(37.5d, Brush.LightGreen),
            new KeyValuePair<double, SolidColorBrush>(75, Brush.Goldenrod)
        };
        private volatile bool drying_paint = false;
        private volatile bool drawing = false;
        private double drawHeight;
        private double drawWidth;
        private int thickness;

        private List<KeyValuePair<double, SolidColorBrush>> zoneskipping;
        SolidColorBrush zoneColor;

        protected override void OnSizeAllocated(double width, double height)
        {
            base.OnSizeAllocated(width, height);
            if (!drying_paint) Device.BeginInvokeOnMainThread(() => Draw(width, height));
            else if (!drawing)
            {
                drying_paint = false;
            }
        }

        private void Draw(double Width, double Height)
        {
            if (drying_paint) return;
            drying_paint = drawing = true;

            Children.Clear();
            var data = LinesSource;
            if (data != null)
            {
                int total = data.Count() - 1;
                int taken = 0;
                zoneskipping = Zones.ToList();
                zoneColor = Brush.LightGray;
                drawHeight = Height - VerticalOffset * 2;
                drawWidth = Width - HorizontalOffset * 2;
                thickness = Thickness;


                foreach (var item in data)
                {
                    DrawLine(item, taken == 0, taken == total);
                    taken++;
                }

            }

#if DEBUG
            //====DEBUG ZONES DRAWING============
            foreach (var item in Zones)
            {
                if (item.Key > 0)
                    Children.Add(new Line
                    {
                        Stroke = Brush.Black,
                        StrokeLineCap = PenLineCap.Flat,
                        StrokeThickness = 1,
                        X1 = item.Key / 100 * drawWidth + HorizontalOffset,
                        X2 = item.Key / 100 * drawWidth + HorizontalOffset,
                        Y1 = 0,
                        Y2 = Height
                    });
            }
            //======END DEBUG ZONES DRAWING==========
#endif

            zoneskipping = null;
            drawing = false;
        }

        private void DrawLine(ColorLine line, bool first = false, bool last = false, bool zonechecking = true)
        {
            if (zonechecking && zoneskipping != null && zoneskipping.Count > 0)
            {

                KeyValuePair<double, SolidColorBrush> zone = zoneskipping.First();
                if (line.X1 >= zone.Key)
                {
                    zoneColor = zone.Value;
                    zoneskipping.RemoveAt(0);
                    DrawLine(line, first, last);
                    return;
                }
                else if (line.X2 >= zone.Key)
                {
                    DrawLine(new ColorLine(line.X1, line.Y1, zone.Key, line.Y2), first, false, false);

                    zoneColor = zone.Value;
                    zoneskipping.RemoveAt(0);
                    DrawLine(new ColorLine(zone.Key, line.Y1, line.X2, line.Y2), false, last);
                    return;
                }
            }
            var cap = PenLineCap.Flat;

            var x1 = line.X1 * drawWidth / 100 + HorizontalOffset;
            var x2 = line.X2 * drawWidth / 100 + HorizontalOffset;
            var y1 = line.Y1 * drawHeight / 100 + VerticalOffset;
            var y2 = line.Y2 * drawHeight / 100 + VerticalOffset;

            var pLine = new Line
            {
                X1 = x1,
                X2 = x2,
                Y1 = y1,
                Y2 = y2,
                Stroke = zoneColor,
                StrokeLineCap = cap,
                StrokeThickness = thickness,
            };

            Children.Add(pLine);
        }

        public class ColorLine
        {
            public double X1;
            public double X2;
            public double Y1;
            public double Y2;

            public ColorLine() : this(0, 0, 0) { }
            public ColorLine(double x1, double x2) : this(x1, 0, x2, 0) { }
            public ColorLine(double x1, double x2, double y) : this(x1, y, x2, y) { }
            public ColorLine(double x1, double y1, double x2, double y2)
            {
                X1 = x1; X2 = x2; Y1 = y1; Y2 = y2;
            }
        }
    }
}
