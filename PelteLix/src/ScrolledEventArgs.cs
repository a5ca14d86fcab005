/*
 * Carries one wheel turn as the pointer's horizontal fraction across the control and the wheel
 * delta. Both values are set only in the constructor, since the setters are private.
 */
using System;

namespace PelteLix
{
    public class ScrolledEventArgs : EventArgs
    {
        #region Public Properties

        /// <summary>
        /// 滚动轮的位置
        /// </summary>
        public double Position { get; private set; }

        /// <summary>
        /// 滚轮值
        /// </summary>
        public int Delta { get; private set; }
        #endregion
        #region Constructor

        /// <summary>
        /// 创建事件实例
        /// </summary>
        /// <param name="position">滚动轮的位置</param>
        /// <param name="delta">滚轮值</param>
        public ScrolledEventArgs(double position, int delta)
        {
            Position = position;
            Delta = delta;
        } 
        #endregion
    }
}
