/*
 * Plain data holders for CAN operation outcomes: a base result with a success flag, message and
 * exception, and a send result that adds a sent-frame count and channel index; setters store
 * values without checks.
 */
using System;

namespace CanLink.Models
{
    /// <summary>
    /// CAN操作结果基类
    /// 用于表示CAN总线操作的成功或失败状态，以及相关的错误信息
    /// </summary>
    public class CanOperateResultModel
    {
        /// <summary>
        /// Defaults to false, so a newly created result reads as a failure until the flag is set to
        /// true.
        /// </summary>
        private bool _operateResult;
        private string _operateMessage;
        /// <summary>
        /// Stays null unless an exception is assigned; any value, including null, is stored as
        /// given.
        /// </summary>
        private Exception _operateException;

        /// <summary>
        /// 操作是否成功
        /// true表示操作成功，false表示操作失败
        /// </summary>
        public bool OperateResult
        {
            get { return _operateResult; }
            set { _operateResult = value; }
        }

        /// <summary>
        /// 操作结果描述信息
        /// 可包含成功提示信息，或失败时的详细错误描述
        /// </summary>
        public string OperateMessage
        {
            get { return _operateMessage; }
            set { _operateMessage = value; }
        }

        /// <summary>
        /// 操作过程中捕获的异常对象
        /// </summary>
        public Exception OperateException
        {
            get { return _operateException; }
            set { _operateException = value; }
        }
    }

    /// <summary>
    /// CAN发送结果模型
    /// 继承自CanOperateResultModel，用于表示CAN帧发送操作的完整结果
    /// </summary>
    public class CanSendResultModel : CanOperateResultModel
    {
        /// <summary>
        /// Starts at 0 and is not range-checked, so any int value is kept.
        /// </summary>
        private int _sendSuccessCount;
        /// <summary>
        /// Defaults to 0, so an unset index cannot be told apart from channel 0.
        /// </summary>
        private int _sendChannelIndex;

        /// <summary>
        /// 实际成功发送的CAN帧条数
        /// </summary>
        public int SendSuccessCount
        {
            get { return _sendSuccessCount; }
            set { _sendSuccessCount = value; }
        }

        /// <summary>
        /// 发送帧使用的CAN通道索引
        /// </summary>
        public int SendChannelIndex
        {
            get { return _sendChannelIndex; }
            set { _sendChannelIndex = value; }
        }
    }
}
