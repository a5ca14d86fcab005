/*
 * Simulates a number that rises toward a target under an upward push and falls back under gravity,
 * measured as a height above a ground value. SetValue chooses the push from the gap to the target.
 * Each GetCurrentNumber call advances the motion by the milliseconds since the previous call, so
 * the caller must poll it repeatedly.
 */
using System;

namespace PelteLix
{
    /// <summary>
    /// This class is used to move a number as if it were raising and falling with acceleration _g
    /// </summary>
    public class FreeFallNumber
    {
        private float _g = 0.03f;
        public float G
        {
            get { return _g; }
            set { _g = value; }
        }

        private float _fastRiseFactor = 1.0f;
        public float FastRiseFactor
        {
            get { return _fastRiseFactor; }
            set { _fastRiseFactor = value; }
        }

        /// <summary>
        /// Heights and velocity are relative to the ground position, and _f is the upward
        /// acceleration chosen by SetValue.
        /// </summary>
        private double _desiredH;
        private double _h;
        private double _f;
        private double _v0;
        private double _groundPos;
        private int _deltaT;

        private DateTime _lastUpdate;

        public double InitialNumber
        {
            get { return _groundPos; }
            set { _groundPos = value; }
        }

        public FreeFallNumber(double initialNumber)
        {
            _lastUpdate = DateTime.Now;
            _v0 = 0;
            _groundPos = initialNumber;
            _h = 0;
        }

        public double GetCurrentNumber()
        {
            // Elapsed time is counted in whole milliseconds, so G is per square millisecond. The
            // first call measures from construction.
            _deltaT = (int)DateTime.Now.Subtract(_lastUpdate).TotalMilliseconds;

            _h = _h + 0.5*(_f - _g)*_deltaT * _deltaT + _v0 * _deltaT;
            
            if(_h < 0)
            {
                _h = 0;
                _v0 = 0;
            }

            // The velocity grows by the net acceleration over the step, and stays 0 on the ground.
            if (_h > 0)
                _v0 += (_f - _g) * _deltaT;

            if (_f > 0)
            {
                if (_h > _desiredH)
                {
                    _h = _desiredH;
                    _v0 = 0;
                }
            }
            else
            {
                if (_h < _desiredH)
                {
                    _h = _desiredH;
                    _v0 = 0;
                }
            }
            

            _lastUpdate = DateTime.Now;
            return _h + _groundPos;
        }

        public void SetValue(double value)
        {
            value = value - _groundPos;

            // With G at 0.03 and a factor of 1, a gap of 10 gives _f of 0.15 and a net
            // acceleration of 0.12. Starting from rest, 10 ms then rises by 6, and the rise is
            // capped at the target. A lower target sets _f to 0, so the number falls freely and
            // stops at the target.
            if (value > _h)
                _f = _g * (value - _h) * _fastRiseFactor / 2.0;
            else
                _f = 0;

            _desiredH = value;
        }

    }
}
