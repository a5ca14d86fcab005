/*
 * A value that chases targets with simple physics. It rises toward a higher target under a push
 * proportional to the distance at SetValue time, and falls under constant gravity. SetValue sets
 * the target and the push. GetCurrentNumber advances the motion by the real milliseconds since the
 * previous call and clamps at the target and the ground. Heights are kept relative to the ground,
 * InitialNumber.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics.CodeAnalysis;
using System.Drawing.Drawing2D;

namespace DaldaRa
{
    public class FreeFallNumber
    {
        private float g = 0.03f;
        private float fastRiseFactor = 1f;


        private double desiredH;


        /// <summary>
        /// h is the height above ground, f the upward push and V0 the velocity per millisecond.
        /// </summary>
        private double h;
        private double f;
        private double V0;
        private double groundPos;



        private int deltaT;
        private DateTime lastUpdate;




        public FreeFallNumber(double initialNumber)
        {
            this.lastUpdate = DateTime.Now;
            this.V0 = 0;
            this.groundPos = initialNumber;
            this.h = 0;
        }





        public double GetCurrentNumber()
        {

            this.deltaT = (int)DateTime.Now.Subtract(this.lastUpdate).TotalMilliseconds;

            // A constant-acceleration step. For example, with g 0.03, no push and no velocity, 10
            // ms lowers h by 1.5.
            h += (0.5 * (f - g) * this.deltaT * this.deltaT) + this.V0 * this.deltaT;

            if (h < 0)
            {
                h = 0;
                this.V0 = 0;
            }


            // The velocity grows by the net acceleration over the step, and stays 0 on the ground.
            if (h > 0)
                V0 += (f - g) * this.deltaT;


            // Motion stops at the target from whichever side it was heading.
            if (f > 0)
            {
                if (h > desiredH)
                {
                    h = desiredH;
                    V0 = 0;
                }
            }
            else
            {
                if (h < desiredH)
                {
                    h = desiredH;
                    V0 = 0;
                }
            }

            this.lastUpdate = DateTime.Now;
            return h + this.groundPos;
        }



        /// <summary>
        /// For example, with g 0.03, FastRiseFactor 3 and a distance of 100, f = 4.5; a lower
        /// target gets no push.
        /// </summary>
        public void SetValue(double value)
        {
            value -= this.groundPos;
            if (value > h)
            {
                f = ((value - h) * g * this.fastRiseFactor) / 2;
            }
            else
            {
                f = 0;
            }
            this.desiredH = value;
        }



        public float FastRiseFactor
        {
            get { return this.fastRiseFactor; }
            set { this.fastRiseFactor = value; }
        }

        public float G
        {
            get { return this.g; }
            set { this.g = value; }
        }

        public double InitialNumber
        {
            get { return this.groundPos; }
            set { this.groundPos = value; }
        }
    }
}
