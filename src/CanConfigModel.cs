/*
 * Holds settings for reading CAN data over two channels: a global read switch and a polling
 * interval, plus, for each channel, whether it is opened, its baud rate text and whether its data
 * is parsed. Every value is a plain property with a default, and only the interval setter changes
 * what it is given.
 */
using System;
using System.Linq;

namespace CanLink
{
    public class CanConfigModel
    {
        /// <summary>
        /// 是否读取Can数据
        /// </summary>
        private bool _isReadCanData = true;
        public bool IsReadCanData { get => _isReadCanData; set => _isReadCanData = value; }

        /// <summary>
        /// Can读取信息间隔
        /// </summary>
        private int readCanDataInterval = 100;
        public int ReadCanDataInterval { get => readCanDataInterval;
            // Values below 300 are raised to 300 (50 becomes 300, 500 stays 500), yet the field
            // starts at 100, so the getter returns 100 until this setter runs.
            set => readCanDataInterval = Math.Max(300, value);
        }

        /// <summary>
        /// 是否打开第一路CAN
        /// </summary>
        private bool _isOpenCanFirst = true;
        public bool IsOpenCanFirst { get => _isOpenCanFirst; set => _isOpenCanFirst = value; }

        /// <summary>
        /// 第一路Can波特率
        /// </summary>
        string canFirstBaudrate = "250K";
        /// <summary>
        /// The baud rate text is stored as given, with no format check.
        /// </summary>
        public string CanFirstBaudrate { get => canFirstBaudrate; set => canFirstBaudrate = value; }

        /// <summary>
        /// 第一路CAN是否解析数据
        /// </summary>
        private bool _isReadCanDataFirst = true;
        public bool IsReadCanDataFirst { get => _isReadCanDataFirst; set => _isReadCanDataFirst = value; }

        /// <summary>
        /// 是否打开第二路CAN
        /// </summary>
        private bool _isOpenCanSecond= true;
        public bool IsOpenCanSecond { get => _isOpenCanSecond; set => _isOpenCanSecond = value; }

        /// <summary>
        /// 第二路Can波特率
        /// </summary>
        string canSecondBaudrate = "250K";
        public string CanSecondBaudrate { get => canSecondBaudrate; set => canSecondBaudrate = value; }

        /// <summary>
        /// 第二路CAN是否解析数据
        /// </summary>
        private bool _isReadCanDataSecond = true;
        public bool IsReadCanDataSecond { get => _isReadCanDataSecond; set => _isReadCanDataSecond = value; }

    }
}
