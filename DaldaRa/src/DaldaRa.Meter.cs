/*
 * A WinForms level meter that draws a vertical bar for the audio level of a MeterOutput, with a dB
 * scale beside it. Initialize attaches an output and starts two timers. Every 20 ms the
 * destination timer reads the RMS and max peak, maps them to pixel heights through a nonlinear dB
 * curve, and hands them as targets to three FreeFallNumber values. The UI timer invalidates the
 * bar, and OnPaint reads the falling values to draw the bar, a peak line and a slow-decay marker.
 * The curve is split so the span from 0 dB down to CriticalRange fills the upper half of the bar,
 * and brushes and heights are rebuilt whenever size, margins, range or colors change.
 */
#region using

using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

#endregion

namespace DaldaRa
{
    public class Meter : UserControl
    {
        /// <summary>
        /// All three hold negative pixel offsets from the top of the bar, and their ground
        /// (-totalHeight) is the bottom. vNum follows the RMS, vSlowNum follows the RMS with a
        /// slower fall and a harder rise, and pickNum follows the max peak.
        /// </summary>
        private FreeFallNumber vNum = new FreeFallNumber(-120);
        private FreeFallNumber vSlowNum = new FreeFallNumber(-120);
        private FreeFallNumber pickNum = new FreeFallNumber(-120);
        const double pincushion = 2;
        /// <summary>
        /// Output of the curve at the critical level: half the bar height.
        /// </summary>
        const double y0 = 0.5;
        private int tickCount = 5;

        /// <summary>
        /// Added to each tick's y to place its label, so the default of -7 lifts the text 7 pixels
        /// above the tick.
        /// </summary>
        private int scaleNumberPositionOffset = -7;

        private int criticalRange = -20;
        private Color normalRangeColor = Color.Lime;
        private Color criticalRangeColor = Color.Red;
        private Color normalRangeBackColor = Color.FromArgb(121, 141, 121);
        private Color criticalRangeBackColor = Color.FromArgb(141, 121, 121);
        private bool tickOnLeft;
        private MeterOutput output;
        /// <summary>
        /// Largest magnitude of a signed sample at the output's width, set by
        /// MeterOutputParametersChanged: 2^15 = 32768 for 2-byte samples.
        /// </summary>
        private double fullRange;
        private int range = -120;
        private Color pickDelayColor = Color.FromArgb(176, 166, 3);
        private float h;
        private float totalHeight;
        private LinearGradientBrush br;
        private LinearGradientBrush br2;
        /// <summary>
        /// Label text for each whole dB from 0 to 120, indexed by the positive dB count. The
        /// right-to-left table puts the minus after the digits.
        /// </summary>
        private string[] rightToLeftMarkers;
        private string[] leftToRightMarkers;
        private Pen p;
        private Brush scaleBrush;


        private Brush pickDelayBrush;
        /// <summary>
        /// The bar area inside the margins; paints whose clip lies wholly inside it skip redrawing
        /// the scale.
        /// </summary>
        private Rectangle meterRect;
        /// <summary>
        /// The critical level as a fraction of the range, CriticalRange / Range: -20 / -120 ≈
        /// 0.167. It is the point where GetPoint switches between its two curve pieces.
        /// </summary>
        private double x0;






        /// <summary>
        /// Builds the pen, brushes and both label tables for indexes 0 to 120, then derives
        /// gradients, fall speeds and x0 from the default size. The timers stay off until
        /// Initialize.
        /// </summary>
        public Meter()
        {
            InitializeComponent();

            this.p = new Pen(this.ForeColor);
            this.scaleBrush = new SolidBrush(this.ForeColor);
            pickDelayBrush = new SolidBrush(this.pickDelayColor);

            this.rightToLeftMarkers = new string[121];
            this.leftToRightMarkers = new string[121];
            this.leftToRightMarkers[0] = this.rightToLeftMarkers[0] = "0";
            for (int i = 1; i <= 120; i++)
            {
                this.leftToRightMarkers[i] = (-i).ToString();
                this.rightToLeftMarkers[i] = i.ToString() + "-";
            }

            UpdateBrush();
            UpdateGravities();
            CalculateX0();
        }



        /// <summary>
        /// Throws on null. Moves the ParametersChanged handler from any previous output to this
        /// one, so only one subscription is live, and computes fullRange from the new output at
        /// once. Both timers start only if the control is enabled.
        /// </summary>
        public void Initialize(MeterOutput output)
        {
            if (output == null)
            {
                throw new NullReferenceException("Meter Connot be initialized with a null MeterOutput.");
            }

            if (this.output != null)
            {
                this.output.ParametersChanged -= new EventHandler(output_ParametersChanged);
            }

            this.output = output;
            this.output.ParametersChanged += new EventHandler(output_ParametersChanged);
            this.MeterOutputParametersChanged();

            if (this.Enabled)
            {
                this.tmrUIUpdate.Enabled = this.tmrDestinationUpdate.Enabled = true;
            }
        }

        /// <summary>
        /// Setting Enabled to false stops both timers through OnEnabledChanged; if the control was
        /// already disabled, they were already off.
        /// </summary>
        public void UnInitialize()
        {
            if (output != null)
            {
                output.ParametersChanged -= new EventHandler(output_ParametersChanged);
            }
            this.output = null;
            this.Enabled = false;
        }

        protected override void OnForeColorChanged(EventArgs e)
        {
            base.OnForeColorChanged(e);
            // Rebuilds the tick pen and label brush from the new ForeColor, then repaints so the
            // scale uses them.
            this.p = new Pen(this.ForeColor);
            this.scaleBrush = new SolidBrush(this.ForeColor);
            this.Invalidate();
        }

        protected override void OnEnabledChanged(EventArgs e)
        {
            base.OnEnabledChanged(e);
            // The timers run only while an output is attached and the control is enabled.
            tmrUIUpdate.Enabled = tmrDestinationUpdate.Enabled = this.output != null && this.Enabled;
            this.Invalidate();
        }

        /// <summary>
        /// Draws the scale when the clip reaches outside the bar area, then draws the bar. With the
        /// UI timer off, only the unlit gradient is drawn. Otherwise the part above the RMS level
        /// uses br2 and the part below uses br, followed by the peak line and the slow marker.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            float m, y, x;
            float t;
            string[] strArray;
            StringFormat format;
            RectangleF layoutRectangle;
            float tickValue;


            m = Margin.Top;

            #region draw scale

            // Timer ticks invalidate only meterRect, so those paints fall inside it and skip both
            // the Clear and the scale. Resizes and property changes invalidate the whole control,
            // so the scale is redrawn.
            if (!this.meterRect.Contains(e.ClipRectangle))
            {
                g.Clear(this.BackColor);

                // Ticks are spaced evenly in pixels, not in dB: a tickCount of 5 on a 200-pixel
                // bar places one every 40 pixels.
                t = totalHeight / tickCount;

                format = new StringFormat();
                // The label alignment flips with the reading direction and the tick side, so the
                // text always sits against its tick.
                if (this.RightToLeft == RightToLeft.Yes)
                {
                    format.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
                    strArray = this.rightToLeftMarkers;
                    if (!this.tickOnLeft)
                    {
                        format.Alignment = StringAlignment.Far;
                    }
                }
                else
                {
                    strArray = this.leftToRightMarkers;
                    if (this.tickOnLeft)
                    {
                        format.Alignment = StringAlignment.Far;
                    }
                }

                if (tickOnLeft)
                {

                    x = Margin.Left - 3;

                    layoutRectangle = new RectangleF(0f, 0f, (float)(this.Margin.Left - 8), (float)this.Font.Height);
                    // Each pixel step is turned back into dB by the inverse curve and rounded to a
                    // whole dB so a label can be looked up. The y is then recomputed from that
                    // rounded dB so the tick sits exactly at the labelled level. For example, with
                    // range -120 and x0 ≈ 0.167, a step of 0.5 gives inverse 0.167, tickValue 20
                    // and the label "-20".
                    for (float i = 0; i <= this.totalHeight; i += t)
                    {
                        // Range is held between -120 and -10, so tickValue stays within the 0 to
                        // 120 label tables.
                        tickValue = (float)Math.Round((double)(-this.range * this.GetInversePoint(i / this.totalHeight)), 0, MidpointRounding.ToEven);
                        y = (this.totalHeight * this.GetPoint((-tickValue / ((float)this.range))) + m);
                        layoutRectangle.Y = y + this.scaleNumberPositionOffset;
                        g.DrawLine(this.p, x - 3, y, x, y);
                        g.DrawString(strArray[(int)tickValue], this.Font, this.scaleBrush, layoutRectangle, format);
                    }

                }
                else
                {

                    x = Width - Margin.Right + 3;

                    // Labels start 5 pixels right of the tick line and can use the full right
                    // margin as their width.
                    layoutRectangle = new RectangleF(x + 5, 0, (float)this.Margin.Right, (float)this.Font.Height);
                    for (float i = 0; i <= this.totalHeight; i += t)
                    {
                        tickValue = (float)Math.Round((double)(-this.range * this.GetInversePoint(i / totalHeight)), 0, MidpointRounding.ToEven);
                        y = totalHeight * this.GetPoint(-tickValue / range) + m;
                        layoutRectangle.Y = y + this.scaleNumberPositionOffset;
                        g.DrawLine(this.p, x, y, x + 3, y);
                        g.DrawString(strArray[(int)tickValue], this.Font, this.scaleBrush, layoutRectangle, format);
                    }
                }
            }
            #endregion

            // With the UI timer off, meaning no output or a disabled control, the bar shows only
            // its unlit gradient.
            if (!this.tmrUIUpdate.Enabled)
            {
                g.FillRectangle(br2, this.meterRect);
                return;
            }

            // h is the pixel distance from the top of the bar down to the RMS level. The dim
            // colors fill the space above it and the bright gradient fills the space below.
            h = (float)(-vNum.GetCurrentNumber());
            g.FillRectangle(this.br2, (float)(Margin.Left), (float)(Margin.Top), (float)(Width - Margin.Horizontal), h);
            g.FillRectangle(this.br, (float)(Margin.Left), (float)(Margin.Top + h), (float)(Width - Margin.Horizontal), this.totalHeight - h);


            h = (float)(-pickNum.GetCurrentNumber());
            // The peak line is drawn one pixel above its level.
            g.DrawLine(System.Drawing.Pens.Black, (float)(Margin.Left), h + Margin.Top - 1, meterRect.Right - 1, h + (float)(Margin.Top - 1));

            h = (float)(-vSlowNum.GetCurrentNumber());
            // The slow marker is a 5-pixel band whose lower edge is at its level, and it is
            // clamped so it never starts above y 0.
            g.FillRectangle(this.pickDelayBrush, (float)(Margin.Left), Math.Max(0, h + (float)(Margin.Top - 5)), (float)(Width - Margin.Horizontal), 5);
        }

        #region UI Invalidation

        /// <summary>
        /// Heights, gradients and the bar rectangle all depend on the size, so each is rebuilt
        /// before repainting.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            this.UpdateBrush();
            this.UpdateMeterRectangle();
            this.Invalidate();
        }

        protected override void OnMarginChanged(EventArgs e)
        {
            this.UpdateBrush();
            this.UpdateMeterRectangle();
            this.Invalidate();
        }

        protected override void OnRightToLeftChanged(EventArgs e)
        {
            base.OnRightToLeftChanged(e);
            this.Invalidate();
        }

        /// <summary>
        /// The background is painted only for a transparent BackColor; otherwise the Clear in
        /// OnPaint covers it.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            if (this.BackColor == Color.Transparent)
            {
                base.OnPaintBackground(e);
            }
        }

        #endregion

        private void tmrDestinationUpdate_Tick(object sender, EventArgs e)
        {
            // Converts the output's RMS and max peak to pixel positions and sets them, negated, as
            // targets of the falling values. The RMS feeds both the bar and the slow marker.
            // GetMaxPeak resets on each read, so each peak covers only the samples since the
            // previous tick.
            float v = -GetPointPixelBySampleValue(this.output.GetRmsValue());
            vNum.SetValue(v);
            vSlowNum.SetValue(v);
            v = -GetPointPixelBySampleValue(output.GetMaxPeak());
            pickNum.SetValue(v);
        }


        private void tmrUIUpdate_Tick(object sender, EventArgs e)
        {
            // Repaints only the bar. The Windows Forms timer cannot tick faster than the system
            // timer resolution, so the 1 ms interval runs as fast as that allows.
            this.Invalidate(this.meterRect, false);
        }

        private void Meter_Load(object sender, EventArgs e)
        {
            UpdateBrush();
        }

        private void output_ParametersChanged(object sender, EventArgs e)
        {
            MeterOutputParametersChanged();
        }

        /// <summary>
        /// Maps a sample magnitude to a pixel offset from the top. It computes dBFS =
        /// 20·log10(value / fullRange), divides by range to get a fraction from 0 to 1, passes that
        /// through GetPoint, and scales by the height, capped at the bottom. For example, with
        /// 16-bit samples, range -120 and height 200, the value 3277 gives -20 dB, a fraction of
        /// 0.167, a point of 0.5 and 100 pixels. Negative input maps to the bottom. Zero gives
        /// -infinity dB, which the formula carries to +infinity and Math.Min caps at the bottom.
        /// </summary>
        private float GetPointPixelBySampleValue(float sampleValue)
        {
            if (sampleValue < 0)
            {
                return totalHeight;
            }

            return Math.Min((float)(GetPoint((float)(20 * Math.Log10(sampleValue / fullRange) / range)) * totalHeight), totalHeight);
        }


        private void CalculateX0()
        {
            // This must run after range or criticalRange changes and before UpdateBrush, which
            // places the gradient step through GetPoint.
            x0 = (float)criticalRange / (float)range;
        }

        #region Point Calculations



        /// <summary>
        /// A square-root curve in two pieces that meet at (x0, 0.5). Linear values from 0 to x0 map
        /// onto 0 to 0.5, and values from x0 to 1 map onto 0.5 to 1. Each piece is steepest next to
        /// the split, so levels near the critical point get the most pixels. For example, with x0 =
        /// 0.167, linear 0.5 gives 0.5·sqrt(0.333 / 0.833) + 0.5 ≈ 0.816.
        /// </summary>
        private float GetPoint(float linear)
        {
            double exponent = 0.5;
            if (linear >= x0)
            {
                return (float)(y0 * Math.Pow(linear - x0, exponent) / Math.Pow(1.0 - x0, exponent) + y0);
            }

            return (float)(-y0 * Math.Pow(x0 - linear, exponent) / Math.Pow(x0, exponent) + y0);
        }

        /// <summary>
        /// The exact inverse of GetPoint: it squares the scaled distance from 0.5 instead of taking
        /// its root. For example, 0.816 gives (0.316 / 0.5)^2·0.833 + 0.167 ≈ 0.5.
        /// </summary>
        private float GetInversePoint(float nonLinear)
        {
            if (nonLinear >= y0)
            {
                return (float)(Math.Pow((nonLinear - y0) / y0, 2) * (1 - x0) + x0);
            }

            return (float)(x0 - Math.Pow((y0 - nonLinear) / y0, 2) * x0);
        }
        #endregion

        /// <summary>
        /// Full-scale magnitude for signed samples: 2 bytes gives 2^15 = 32768. It needs an
        /// attached output, so it runs only from Initialize and the output's ParametersChanged
        /// event.
        /// </summary>
        private void MeterOutputParametersChanged()
        {
            fullRange = Math.Pow(2, (output.BytesPerSample * 8) - 1);
        }

        /// <summary>
        /// Rebuilds everything that depends on height: the bar height, the ground of the three
        /// falling values, their gravities and both gradients. The blend factors jump from 0 to 1
        /// at the same position x, so the critical colors run from the top down to the critical
        /// point and the normal colors run below it, with no fade between them.
        /// </summary>
        private void UpdateBrush()
        {
            if (br != null)
            {
                br.Dispose();
                br2.Dispose();
            }

            this.totalHeight = (this.Height - this.Margin.Vertical);
            // The ground is the bar's bottom, in the same negative-pixel units that the
            // destination timer feeds in.
            pickNum.InitialNumber = vSlowNum.InitialNumber = vNum.InitialNumber = -totalHeight;
            UpdateGravities();
            br = new LinearGradientBrush(new Rectangle(Margin.Left, Margin.Top, Width - Margin.Horizontal, (int)totalHeight), this.criticalRangeColor, this.normalRangeColor, LinearGradientMode.Vertical);
            br2 = new LinearGradientBrush(new Rectangle(this.Margin.Left, Margin.Top, Width - Margin.Horizontal, (int)totalHeight), this.criticalRangeBackColor, this.normalRangeBackColor, LinearGradientMode.Vertical);

            Blend blend = new Blend(4);
            blend.Factors = new float[] { 0, 0, 1, 1 };
            float x = GetPoint(((float)this.criticalRange) / this.range);
            blend.Positions = new float[] { 0, x, x, 1 };
            br.Blend = blend;
            br2.Blend = blend;
            br2.GammaCorrection = true;
        }

        private void UpdateMeterRectangle()
        {
            this.meterRect = new Rectangle(this.Margin.Left, this.Margin.Top, this.Width - this.Margin.Horizontal, this.Height - this.Margin.Vertical);
        }

        /// <summary>
        /// Gravity scales with bar height, so a fall crosses the bar in the same time at any size.
        /// At 463 pixels g is 0.03 per ms², about 176 ms for a full fall; at 236 pixels g is about
        /// 0.0153. The peak line falls at a third of that rate and the slow marker at a sixth,
        /// while rise factors of 3 and 20 make them climb harder.
        /// </summary>
        private void UpdateGravities()
        {
            float g = (this.totalHeight * 0.03f) / 463;
            vNum.G = g;

            pickNum.G = g / 3;
            pickNum.FastRiseFactor = 3;
            vSlowNum.G = g / 6;
            vSlowNum.FastRiseFactor = 20;
        }


        [Browsable(false)]
        public MeterOutput MeterOutput { get { return this.output; } }


        [DefaultValue(false)]
        public bool TickOnLeft
        {
            get { return this.tickOnLeft; }
            set
            {
                if (value == this.tickOnLeft)
                {
                    return;
                }
                this.tickOnLeft = value;
                this.Invalidate();
            }
        }

        [DefaultValue(5)]
        public int TickCount
        {
            get { return this.tickCount; }
            set
            {
                if (this.tickCount == value)
                {
                    return;
                }
                this.tickCount = value;
                this.Invalidate();
            }
        }

        [DefaultValue(-7)]
        public int ScaleNumberPositionOffset
        {
            get { return this.scaleNumberPositionOffset; }
            set
            {
                if (value == this.scaleNumberPositionOffset)
                {
                    return;
                }
                this.scaleNumberPositionOffset = value;
                this.Invalidate();
            }
        }

        /// <summary>
        /// The bottom of the scale in dB, from -120 to -10. A change moves the curve split x0,
        /// rebuilds the gradients and repaints.
        /// </summary>
        [DefaultValue(-120)]
        public int Range
        {
            get { return this.range; }
            set
            {
                if (range == value)
                {
                    return;
                }
                if (value > -10)
                {
                    throw new ArgumentException("Range cannot be larger than -10;");
                }
                // The scale has labels down to 120 dB below full scale.
                if (value < -120)
                {
                    throw new ArgumentException("Range cannot be smaller than -120;");
                }
                this.range = value;
                CalculateX0();
                this.UpdateBrush();
                this.Invalidate();
            }
        }

        [DefaultValue(-20)]
        public int CriticalRange
        {
            get { return this.criticalRange; }
            set
            {
                if (criticalRange == value)
                {
                    return;
                }
                if (value > -5)
                {
                    throw new ArgumentException("Redrange cannot be larger than -5");
                }
                this.criticalRange = value;
                CalculateX0();
                this.UpdateBrush();
                this.Invalidate();
            }
        }

        [DefaultValue(0.008f)]
        public float Acceleration
        {
            // Affects only the RMS bar. UpdateGravities overwrites it on the next resize, margin
            // change or range change.
            get { return this.vNum.G; }
            set
            {
                this.vNum.G = value;
            }
        }

        [DefaultValue(typeof(Color), "Lime")]
        public Color NormalRangeColor
        {
            get
            {
                return this.normalRangeColor;
            }
            set
            {
                if (value.Equals(this.normalRangeColor))
                {
                    return;
                }

                this.normalRangeColor = value;
                this.UpdateBrush();
            }
        }

        [DefaultValue(typeof(Color), "Red")]
        public Color CriticalRangeColor
        {
            get { return this.criticalRangeColor; }
            set
            {
                if (value.Equals(this.criticalRangeColor))
                {
                    return;
                }

                this.criticalRangeColor = value;
                this.UpdateBrush();
            }
        }

        [DefaultValue(typeof(Color), "141,121,121")]
        public Color CriticalRangeBackColor
        {
            get { return this.criticalRangeBackColor; }
            set
            {
                if (value.Equals(this.criticalRangeBackColor))
                {
                    return;
                }

                this.criticalRangeBackColor = value;
                this.UpdateBrush();
                this.Invalidate();
            }
        }

        [DefaultValue(typeof(Color), "121,141,121")]
        public Color NormalRangeBackColor
        {
            get { return this.normalRangeBackColor; }
            set
            {
                if (value.Equals(this.normalRangeBackColor))
                {
                    return;
                }

                this.normalRangeBackColor = value;
                this.UpdateBrush();
                this.Invalidate();
            }
        }

        [DefaultValue(typeof(Color), "176,166,0")]
        public Color PickDelayColor
        {
            get { return this.pickDelayColor; }
            set
            {
                if (this.pickDelayColor == value)
                {
                    return;
                }

                this.pickDelayColor = value;

                if (pickDelayBrush != null)
                {
                    pickDelayBrush.Dispose();
                }
                pickDelayBrush = new SolidBrush(value);

                this.Invalidate();
            }
        }

        #region Windows Forms Component
        /// <summary>
        /// Both timers were created inside components, so disposing it stops them.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The UI timer ticks as fast as allowed and levels are read every 20 ms. Double buffering
        /// keeps the frequent bar repaints from drawing half-finished frames.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.tmrUIUpdate = new System.Windows.Forms.Timer(this.components);
            this.tmrDestinationUpdate = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // tmrUIUpdate
            // 
            this.tmrUIUpdate.Interval = 1;
            this.tmrUIUpdate.Tick += new System.EventHandler(this.tmrUIUpdate_Tick);
            // 
            // tmrDestinationUpdate
            // 
            this.tmrDestinationUpdate.Interval = 20;
            this.tmrDestinationUpdate.Tick += new System.EventHandler(this.tmrDestinationUpdate_Tick);
            // 
            // Meter
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.DoubleBuffered = true;
            this.Name = "Meter";
            this.Size = new System.Drawing.Size(71, 236);
            this.Load += new System.EventHandler(this.Meter_Load);
            this.ResumeLayout(false);

        }

        private Timer tmrUIUpdate;
        private IContainer components;
        private Timer tmrDestinationUpdate;
        #endregion
    }
}
