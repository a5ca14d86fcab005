/*
 * Draws one waveform channel as a closed outline over ten horizontal and ten vertical grid lines,
 * and reports wheel turns to its owner. Setting WaveFormDatas rebuilds WaveFormGeometry from the
 * max and min lists. Changing GridLineBrush recolours the grid lines. A wheel turn over the wave
 * raises Scrolled with the pointer's horizontal fraction and the wheel delta.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace PelteLix
{
    public partial class WaveFormSingleChannel : UserControl
    {
        #region Events
        /// <summary>
        /// Raised by Viewbox_MouseWheel; WaveForm subscribes to it to zoom and scroll.
        /// </summary>
        public event EventHandler<ScrolledEventArgs> Scrolled;
        #endregion

        #region Constructor
        private List<Line> _lines = new List<Line>();

        /// <summary>
        /// The grid lines sit in a 0..1 unit square: horizontal lines at y = 0, 0.1 … 0.9 and
        /// vertical lines at the same x values, with none at 1. The 0.001 thickness uses the same
        /// units. Each line takes whatever GridLineBrush holds at construction, and later changes
        /// reach it through _lines.
        /// </summary>
        public WaveFormSingleChannel()
        {
            InitializeComponent();
            for (int i = 0; i < 10; i++)
            {
                Line line = new Line();
                line.X1 = 0;
                line.Y1 = i / (double)10;
                line.X2 = 1;
                line.Y2 = i / (double)10;
                line.Stroke = GridLineBrush;
                line.StrokeThickness = 0.001;
                _cnvMain.Children.Add(line);
                _lines.Add(line);
            }
            for (int i = 0; i < 10; i++)
            {
                Line line = new Line();
                line.Y1 = 0;
                line.X1 = i / (double)10;
                line.Y2 = 1;
                line.X2 = i / (double)10;
                line.Stroke = GridLineBrush;
                line.StrokeThickness = 0.001;
                _cnvMain.Children.Add(line);
                _lines.Add(line);
            }
        } 
        #endregion

        #region Public Properties

        #region WaveFormDatas Dependency Property

        /// <summary>
        /// The default is a pair of empty lists, which GetWaveGeometry turns into a flat centre
        /// line. WaveFormData doesn't override Equals, so the change callback runs only when a
        /// different object is set; changing the lists in place does not redraw.
        /// </summary>
        public static DependencyProperty WaveFormDatasProperty =
            DependencyProperty.Register("WaveFormDatas", typeof(WaveFormData), typeof(WaveFormSingleChannel), new PropertyMetadata(new WaveFormData(Enumerable.Empty<double>().ToList(), Enumerable.Empty<double>().ToList()),
                    new PropertyChangedCallback(OnWaveFormDatasChanged)),
                new ValidateValueCallback(WaveFormDatasvalidateValueRequested)
                );

        public WaveFormData WaveFormDatas
        {
            get
            {
                return (WaveFormData)GetValue(WaveFormDatasProperty);
            }
            set
            {
                SetValue(WaveFormDatasProperty, value);
            }
        }

        private static void OnWaveFormDatasChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WaveFormSingleChannel obj = (WaveFormSingleChannel)d;
            WaveFormData newValue = (WaveFormData)e.NewValue;
            obj.WaveFormGeometry = obj.GetWaveGeometry(newValue.WaveValuesMax, newValue.WaveValuesMin);
        }

        private static bool WaveFormDatasvalidateValueRequested(object value)
        {
            return true;
        }
        #endregion

        #region WaveFormGeometry Dependency Property

        public static DependencyProperty WaveFormGeometryProperty =
            DependencyProperty.Register("WaveFormGeometry", typeof(Geometry), typeof(WaveFormSingleChannel), new PropertyMetadata(new LineGeometry(new Point(0, 0), new Point(0, 0)),
                    new PropertyChangedCallback(OnWaveFormGeometryChanged)),
                new ValidateValueCallback(WaveFormGeometryvalidateValueRequested)
                );

        public Geometry WaveFormGeometry
        {
            get
            {
                return (Geometry)GetValue(WaveFormGeometryProperty);
            }
            set
            {
                SetValue(WaveFormGeometryProperty, value);
            }
        }

        private static void OnWaveFormGeometryChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        private static bool WaveFormGeometryvalidateValueRequested(object value)
        {
            return true;
        }
        #endregion

        #region GridLineBrush Dependency Property

        public static DependencyProperty GridLineBrushProperty =
            DependencyProperty.Register("GridLineBrush", typeof(Brush), typeof(WaveFormSingleChannel), new PropertyMetadata(new SolidColorBrush(Colors.Red),
                    new PropertyChangedCallback(OnGridLineBrushChanged)),
                new ValidateValueCallback(GridLineBrushvalidateValueRequested)
                );

        public Brush GridLineBrush
        {
            get
            {
                return (Brush)GetValue(GridLineBrushProperty);
            }
            set
            {
                SetValue(GridLineBrushProperty, value);
            }
        }

        private static void OnGridLineBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            WaveFormSingleChannel obj = (WaveFormSingleChannel)d;
            Brush newValue = (Brush)e.NewValue;
            // Restrokes all twenty lines, both horizontal and vertical.
            foreach (var item in obj._lines)
            {
                item.Stroke = newValue; 
            }
        }

        private static bool GridLineBrushvalidateValueRequested(object value)
        {
            return true;
        }

        #endregion
        #endregion

        #region Methods
        /// <summary>
        /// Traces one closed figure from the left centre (0, 0.5) across the max values to the
        /// right centre, then back across the min values in reverse to the start. A value v maps to
        /// y = 0.5 − 0.5v, so 1 is the top, 0 the centre and −1 the bottom. Only the two segments
        /// to the centre points are stroked.
        /// </summary>
        private Geometry GetWaveGeometry(IList<double> waveValuesMax, IList<double> waveValuesMin)
        {
            var streamGeometry = new StreamGeometry { FillRule = FillRule.EvenOdd };
            using (var c = streamGeometry.Open())
            {
                c.BeginFigure(new Point(0, 0.5), true, true);
                double position = 0;
                for (int i = 0; i < waveValuesMax.Count; i++)
                {
                    c.LineTo(new Point(position, 1 - ((0.5 * (waveValuesMax[i])) + 0.5)), false, false);
                    // The step simplifies to 1/(n−1), so n points span x = 0 to 1. With n = 5 the
                    // x values are 0, 0.25, 0.5, 0.75 and 1; with n = 1 the single point sits at x
                    // = 0.
                    position += (1 + (1d / (waveValuesMax.Count - 1))) / waveValuesMax.Count;
                }
                c.LineTo(new Point(1, 0.5), true, false);
                position = 1;
                for (int i = waveValuesMin.Count - 1; i >= 0; i--)
                {
                    c.LineTo(new Point(position, 1 - ((0.5 * (waveValuesMin[i])) + 0.5)), false, false);
                    // The min pass walks back from x = 1 with the same step, taken from the max
                    // list's count.
                    position -= (1 + (1d / (waveValuesMax.Count - 1))) / waveValuesMax.Count;
                }
                c.LineTo(new Point(0, 0.5), true, false);
            }
            // Freezing makes the finished geometry read-only.
            streamGeometry.Freeze();
            return streamGeometry;
        }

        private void Viewbox_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Worked numbers: x = 150 over a 600-wide Viewbox gives 0.25. The wheel delta is
            // passed on unchanged.
            Point mousePosition = e.MouseDevice.GetPosition(_vbWave);
            double pos = mousePosition.X / _vbWave.ActualWidth;
            if (Scrolled != null)
                Scrolled(this, new ScrolledEventArgs(pos, e.Delta));
        }
        #endregion
    }
}
