/*
 * Implements the device-independent half of a CAN service: connection state, channel lookups, one
 * background read loop per channel, and guarded send, consumer, cache and baud-rate operations,
 * with the hardware calls left to abstract members. OpenConnectAsync empties the channel bag,
 * calls the derived OpenConnect, marks the service connected, starts a read loop for each
 * processor then in the bag, and opens the waiter of those whose ChannelInfo has IsReadCanData
 * set. Each loop parks on its channel's Waiter until it is set, then keeps pulling messages
 * through ReadChannelDataSync and hands each one to the processor. StartReadCanDataAsync and
 * StopReadCanDataAsync only flip that waiter, while CloseConnectAsync and Dispose stop the loops
 * before calling CloseConnect. Most public operations catch their own exceptions and report
 * failures as result objects.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CanLink.Core.Interfaces;
using CanLink.Core.Models;

namespace CanLink.Services
{
    /// <summary>
    /// Can服务基类，提供Can设备操作的基础实现（线程安全）
    /// </summary>
    public abstract class BaseService : ICanService
    {
        #region 字段
        /// <summary>
        /// 用于线程同步的对象
        /// </summary>
        protected readonly object _lockObject = new();

        /// <summary>
        /// Discards every message, so the debug calls throughout the class have no visible effect.
        /// </summary>
        protected static readonly Action<string> _debugLog = _ => { };

        /// <summary>
        /// Set true only after the derived OpenConnect returns in OpenConnectAsync; cleared by
        /// CloseConnectAsync, Dispose and a failed open. The guards and ShouldContinueReading read
        /// it, so clearing it also ends the read loops on their next pass.
        /// </summary>
        protected bool _isConnected;

        /// <summary>
        /// Once set it is never cleared; CheckChannelStatus, the send check and the open and close
        /// calls then fail, and a second Dispose returns early.
        /// </summary>
        protected bool _isDisposed;

        /// <summary>
        /// This class only cancels it and never creates one, so the loops get
        /// CancellationToken.None unless a source is assigned before they start; each loop captures
        /// the token once.
        /// </summary>
        protected CancellationTokenSource _readingTokenSource;

        /// <summary>
        /// Searched linearly by ChannelInfo.ChannelIndex and replaced with an empty bag on each
        /// open, so if the derived OpenConnect adds no processors, every channel lookup fails with
        /// "not open". If two processors share an index, lookups return whichever the bag
        /// enumerates first, and ConcurrentBag does not define that order.
        /// </summary>
        protected ConcurrentBag<IChannelProcessor> _channelList;
        #endregion

        #region 属性
        /// <summary>
        /// Neither read nor written by the code here; being protected, derived classes can use it.
        /// </summary>
        protected uint _deviceIndex;

        /// <summary>
        /// Reports only _isConnected, not whether any channel is open or reading.
        /// </summary>
        public bool IsCanConnect => _isConnected;
        #endregion

        #region 构造函数 / 析构函数
        protected BaseService()
        {
        }
        #endregion

        #region 初始化方法
        /// <summary>
        /// 初始化通道参数（由派生类实现具体通道初始化）
        /// </summary>
        /// <param name="channelInfo"></param>
        protected abstract void InitCanChannel(ChannelInfo channelInfo);

        /// <summary>
        /// 打开Can通道连接（由派生类实现）
        /// </summary>
        /// <param name="deviceIndex">设备索引</param>
        /// <param name="channelArray">通道信息数组，支持多通道一次性打开</param>
        protected abstract void OpenConnect(uint deviceIndex, params ChannelInfo[] channelArray);

        /// <summary>
        /// 关闭Can通道连接（由派生类实现）
        /// </summary>
        protected abstract void CloseConnect();

        /// <summary>
        /// 获取波特率字符串列表（由派生类实现）
        /// </summary>
        /// <returns>波特率字符串列表</returns>
        public abstract List<string> GetBaudRateStringList();
        #endregion
        #region 发送方法
        /// <summary>
        /// 获取Can设备序列号（由派生类实现）
        /// </summary>
        /// <returns>设备序列号信息</returns>
        protected abstract Task<string> GetDeviceSerialNumber();

        /// <summary>
        /// 发送Can消息（公共方法）
        /// </summary>
        /// <param name="request">发送请求</param>
        /// <returns>发送结果</returns>
        public async Task<CanSendResponse> SendCanMsgAsync(CanSendRequest request)
        {
            // 验证通道
            var validationResult = ValidateChannelForSending(request);
            // A failed validation is returned unchanged. SendMsg then runs synchronously on the
            // caller's thread, and any exception it throws surfaces through the returned task
            // rather than as a result object.
            if (!validationResult.IsSuccess)
                return validationResult;

            // 调用具体实现
            return SendMsg(request);
        }

        /// <summary>
        /// 验证通道是否可以发送
        /// </summary>
        /// <param name="request">发送请求</param>
        /// <returns>验证结果</returns>
        protected virtual CanSendResponse ValidateChannelForSending(CanSendRequest request)
        {
            // A null request has no channel to report, so the error carries channel index 0.
            if (request == null || request.CanMessage == null)
            {
                return CanSendResponse.Error(request?.ChannelIndex ?? 0, 
                    new ArgumentException("请求消息不能为空"), "请求消息不能为空");
            }

            // Disposal is checked before the connection, so a disposed service reports disposal
            // even though Dispose also clears _isConnected.
            if (_isDisposed)
            {
                return CanSendResponse.Error(request.ChannelIndex, 
                    new ObjectDisposedException(GetType().Name), "对象已被释放");
            }

            if (!_isConnected)
            {
                return CanSendResponse.Error(request.ChannelIndex, 
                    new InvalidOperationException("CAN设备未连接"), "CAN设备未连接");
            }

            // 验证通道是否打开
            if (_channelList == null || !_channelList.Any(c => c.ChannelInfo.ChannelIndex == request.ChannelIndex))
            {
                // An index missing from the bag means OpenConnect created no processor for that
                // channel.
                return CanSendResponse.Error(request.ChannelIndex,
                    new ArgumentException($"通道 {request.ChannelIndex} 未打开"), $"通道 {request.ChannelIndex} 未打开");
            }

            // Success here only means validation passed; SendCanMsgAsync goes on to SendMsg.
            return CanSendResponse.Success(request.ChannelIndex);
        }

        /// <summary>
        /// 发送单条CAN消息（由派生类实现）
        /// </summary>
        /// <param name="request">发送请求</param>
        /// <returns>发送结果</returns>
        protected abstract CanSendResponse SendMsg(CanSendRequest request);
        #endregion

        #region 读取方法
        /// <summary>
        /// 启动CAN数据读取
        /// </summary>
        /// <param name="channelIndex">指定通道索引</param>
        public async Task<CanOperateResult> StartReadCanDataAsync(uint channelIndex)
        {
            // The work is only lookups and a waiter flag, so the task completes once the waiter is
            // set, not once any data arrives.
            return await Task.Run(() =>
            {
                try
                {
                    // Throws for a disposed service, a lost connection or an unknown channel; the
                    // catch below turns the exception into an error result carrying its message.
                    CheckChannelStatus(channelIndex);

                    var matchChannel = _channelList.FirstOrDefault(x => x.ChannelInfo.ChannelIndex == channelIndex);
                    if (matchChannel != null)
                    {
                        // Setting the waiter releases the channel's loop from WaitForTrueAsync,
                        // which may also clear the channel cache if IsAutoClearCache is set.
                        matchChannel.Waiter.SetTrue();
                        return CanOperateResult.Success();
                    }
                    // CheckChannelStatus has already found a processor with this index, so this
                    // branch is reached only if the bag changes between the two searches.
                    return CanOperateResult.Error(new InvalidOperationException("通道处理器未初始化"), "通道处理器未就绪");
                }
                catch (Exception ex)
                {
                    return CanOperateResult.Error(ex, ex.Message);
                }
            });
        }

        /// <summary>
        /// 停止CAN数据读取
        /// </summary>
        /// <param name="channelIndex">指定通道索引</param>
        public async Task<CanOperateResult> StopReadCanDataAsync(uint channelIndex)
        {
            // 使用Task.Run避免在UI线程中同步等待
            return await Task.Run(() =>
            {
                try
                {
                    CheckChannelStatus(channelIndex);

                    var matchChannel = _channelList.FirstOrDefault(x => x.ChannelInfo.ChannelIndex == channelIndex);
                    if (matchChannel != null)
                    {
                        // Clearing the waiter does not interrupt a read in progress; the loop sees
                        // IsTrue false on its next pass and parks there.
                        matchChannel.Waiter.SetFalse();
                        return CanOperateResult.Success();
                    }
                    return CanOperateResult.Error(new InvalidOperationException("通道处理器未初始化"), "通道处理器未就绪");
                }
                catch (Exception ex)
                {
                    return CanOperateResult.Error(ex, ex.Message);
                }
            });
        }

        /// <summary>
        /// 启动通道处理器（仅数据读取）
        /// </summary>
        private void StartReadThreads()
        {
            try
            {
                // One task per processor present in the bag at this moment; processors added later
                // get no loop.
                var readTasks = new List<Task>();

                // 为每个通道启动数据读取线程
                foreach (var channelProcessor in _channelList)
                {
                    // 启动数据读取
                    readTasks.Add(CreateReadTask(channelProcessor));
                }

                // 在后台汇总所有读取任务（不等待完成）
                _ = Task.Run(() => Task.WhenAll(readTasks));

                _debugLog("通道处理器已启动，数据读取由ChannelProcessor自动处理");
            }
            catch (Exception)
            {
                // Rethrown so that OpenConnectAsync's catch closes the device and reports the
                // failure.
                throw;
            }
        }

        /// <summary>
        /// 创建数据读取任务
        /// </summary>
        /// <param name="channel">通道</param>
        /// <returns>读取任务</returns>
        private Task CreateReadTask(IChannelProcessor channel)
        {
            // Both exit conditions are tested only at the top of each pass, so a pass already
            // under way finishes its read and delivery before the loop ends.
            return Task.Run(async () =>
            {
                // Captured once, so replacing _readingTokenSource later does not reach a running
                // loop.
                var cancellationToken = _readingTokenSource?.Token ?? CancellationToken.None;
                while (ShouldContinueReading() && !cancellationToken.IsCancellationRequested)
                {
                    //开启读取
                    if (!channel.Waiter.IsTrue)
                    {
                        // This await sits outside the try below, so any exception from it ends the
                        // loop. The cache is cleared only on this resume path, so a channel whose
                        // waiter was already set is never cleared here.
                        await channel.Waiter.WaitForTrueAsync(cancellationToken);
                        //恢复读取时是否清空缓存
                        if (channel.ChannelInfo.IsAutoClearCache)
                        {
                            // The returned result is ignored; ClearChannelCaches turns its own
                            // failures into an error result, so a failed clear does not stop the
                            // loop.
                            ClearChannelCaches(channel.ChannelInfo.ChannelIndex);
                        }
                    }

                    try
                    {
                        // 从设备读取一次数据（无数据时为null）
                        var canMessage = ReadChannelDataSync(channel.ChannelInfo.ChannelIndex, cancellationToken);
                        // Null means no frame was available. The loop retries at once with no
                        // delay, so its pace depends entirely on ReadChannelDataSync.
                        if (canMessage != null)
                        {
                            // Awaited, so the next read waits until the processor has handled this
                            // message; a slow processor slows reading on this channel.
                            await channel.ReceiveMessageAsync(canMessage);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // A failed read is logged and the loop goes on, so the channel keeps
                        // delivering while the service stays connected.
                        _debugLog($"读取通道{channel.ChannelInfo.ChannelIndex}数据异常: {ex.Message}");
                    }
                }
            });
        }

        /// <summary>
        /// 检查是否应该继续读取数据
        /// </summary>
        /// <returns>是否应该继续</returns>
        protected bool ShouldContinueReading()
        {
            // Both flags are read without _lockObject, and the loops pick up a change on their
            // next pass.
            return _isConnected && !_isDisposed;
        }

        /// <summary>
        /// 从指定通道读取Can数据（包含完整输入验证）
        /// </summary>
        /// <param name="channelIndex">通道索引</param>
        /// <param name="cancellationToken">取消令牌</param>
        /// <returns>读取的消息，无数据时返回null</returns>
        /// <exception cref="ObjectDisposedException">对象已被释放</exception>
        /// <exception cref="InvalidOperationException">未连接设备或通道未打开</exception>
        /// <exception cref="ArgumentException">通道索引无效</exception>
        protected abstract CanMessageModel ReadChannelDataSync(uint channelIndex, CancellationToken cancellationToken = default);

        /// <summary>
        /// 添加数据消费者
        /// </summary>
        /// <param name="consumer">数据消费者</param>
        /// <param name="channelIndex">通道索引</param>
        /// <returns>添加结果</returns>
        public CanOperateResult AddDataConsumer(ICanDataConsumer consumer, uint channelIndex)
        {
            try
            {
                CheckChannelStatus(channelIndex);

                var matchChannel = _channelList.FirstOrDefault(x => x.ChannelInfo.ChannelIndex == channelIndex);
                if (matchChannel != null)
                {
                    // Registration is left to the processor. The channel must already be open,
                    // because CheckChannelStatus above throws otherwise.
                    matchChannel.AddConsumer(consumer);
                }
                else
                {
                    return CanOperateResult.Error(new InvalidOperationException("通道处理器未初始化"));
                }
                
                return CanOperateResult.Success();
            }
            catch (Exception ex)
            {
                // The message gets a fixed prefix followed by the exception text, whereas
                // RemoveDataConsumer passes only the exception.
                return CanOperateResult.Error(ex, "添加消费者异常: "+ex.Message);
            }
        }

        /// <summary>
        /// 移除数据消费者
        /// </summary>
        /// <param name="consumer">数据消费者</param>
        /// <param name="channelIndex">通道索引</param>
        /// <returns>移除结果</returns>
        public CanOperateResult RemoveDataConsumer(ICanDataConsumer consumer, uint channelIndex)
        {
            try
            {
                CheckChannelStatus(channelIndex);

                var matchChannel = _channelList.FirstOrDefault(x => x.ChannelInfo.ChannelIndex == channelIndex);
                if (matchChannel != null)
                {
                    matchChannel.RemoveConsumer(consumer);
                }
                else
                {
                    return CanOperateResult.Error(new InvalidOperationException("通道处理器未初始化"));
                }

                return CanOperateResult.Success();
            }
            catch (Exception ex)
            {
                return CanOperateResult.Error(ex);
            }
        }

        /// <summary>
        /// 清空通道缓存
        /// </summary>
        /// <param name="channelIndex">指定通道索引</param>
        /// <returns>操作结果</returns>
        public CanOperateResult ClearChannelCaches(uint channelIndex)
        {
            try
            {
                CheckChannelStatus(channelIndex);

                // Reached only after the status checks pass; an exception from the derived buffer
                // clear is logged and returned as an error result.
                ClearSingleChannelBuffer(channelIndex);

                return CanOperateResult.Success();
            }
            catch (Exception ex)
            {
                _debugLog("清空通道缓存失败: " + ex.Message);
                return CanOperateResult.Error(ex, "清空通道缓存失败");
            }
        }

        /// <summary>
        /// Called from ClearChannelCaches after the status checks, including when a read loop
        /// resumes on a channel set to clear automatically.
        /// </summary>
        protected abstract void ClearSingleChannelBuffer(uint channelIndex);

        /// <summary>
        /// 停止所有读取线程
        /// </summary>
        protected void StopReadThreads()
        {
            // 停止通道处理器的读取
            if (_channelList != null && _channelList.Count > 0)
            {
                foreach (var channelProcessor in _channelList)
                {
                    // OpenConnectAsync reads this flag to decide which waiters to open. No waiter
                    // is cleared here, so the loops end through the token or the connection flags.
                    channelProcessor.ChannelInfo.IsReadCanData = false;
                }
            }

            // 取消读取令牌
            _readingTokenSource?.Cancel();

            _debugLog("通道读取已停止，ChannelProcessor将自动清理资源");
        }
        #endregion

        #region 释放资源
        public virtual void Dispose()
        {
            // Guards against a repeated call, including the one the finalizer would make.
            if (_isDisposed) return;

            // Set before anything else, so the read loops see ShouldContinueReading false and
            // later calls from other threads are refused.
            _isDisposed = true;

            // Reading is stopped before CloseConnect, the same order CloseConnectAsync uses.
            try
            {
                // 停止通道处理器的线程
                StopReadThreads();

                // 关闭Can设备
                if (_isConnected)
                {
                    try
                    {
                        CloseConnect();
                    }
                    catch (Exception ex)
                    {
                        _debugLog($"关闭{GetType().Name}设备异常: {ex.Message}");
                    }
                    finally
                    {
                        // Cleared even when CloseConnect throws, so the service never reports
                        // itself connected after Dispose.
                        _isConnected = false;
                    }
                }
            }
            catch (Exception ex)
            {
                _debugLog($"释放{GetType().Name}资源异常: {ex.Message}");
            }

            // After an explicit Dispose the finalizer has nothing left to do.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// If Dispose was never called, the finalizer thread runs it, including CloseConnect when
        /// still connected.
        /// </summary>
        ~BaseService()
        {
            Dispose();
        }
        #endregion

        #region 波特率更新
        /// <summary>
        /// 更新波特率（重新初始化通道）
        /// </summary>
        /// <param name="channelIndex">通道索引</param>
        /// <param name="baudRate">新波特率</param>
        /// <returns>更新结果</returns>
        public async Task<CanOperateResult> ResetBaudRate(uint channelIndex, string baudRate = "250K")
        {
            try
            {
                // The existence of the channel bag is the only connection test used here;
                // _isConnected and _isDisposed are not checked.
                if (_channelList == null || _channelList.Count == 0)
                {
                    throw new InvalidOperationException("请先连接设备后再更新波特率");
                }

                var matchChannel = _channelList.FirstOrDefault(x => x.ChannelInfo.ChannelIndex == channelIndex);
                if (matchChannel != null)
                {
                    // String equality is ordinal and case-sensitive, so "250k" against "250K"
                    // still reinitializes the channel. A null stored rate throws here, and the
                    // catch reports it.
                    if (matchChannel.ChannelInfo.BaudRate.Equals(baudRate))
                    {
                        return CanOperateResult.Success();
                    }
                    // The new rate is stored before InitCanChannel runs, so if that call throws,
                    // the stored rate stays changed and an error result is returned.
                    matchChannel.ChannelInfo.BaudRate = baudRate;
                    InitCanChannel(matchChannel.ChannelInfo);
                }
                else
                {
                    return CanOperateResult.Error(new InvalidOperationException("通道处理器未初始化"));
                }

                return CanOperateResult.Success();
            }
            catch (Exception ex)
            {
                return CanOperateResult.Error(ex,$"重设波特率功能未实现{ex.Message}");
            }
        }
        #endregion

        #region 连接与断开
        /// <summary>
        /// 打开Can通道连接（通用逻辑，包含线程管理）
        /// </summary>
        /// <param name="deviceIndex">设备索引</param>
        /// <param name="channelArray">通道信息数组，支持多通道一次性打开</param>
        /// <returns>连接结果</returns>
        public async Task<CanOperateResult> OpenConnectAsync(uint deviceIndex, params ChannelInfo[] channelArray)
        {
            if (_isDisposed)
                return CanOperateResult.Error(new ObjectDisposedException(GetType().Name), "对象已被释放");

            if (channelArray == null || channelArray.Length == 0)
                return CanOperateResult.Error(new ArgumentException("配置参数不允许为空"), "参数错误");

            // An open service returns success without reopening, so the channelArray of a second
            // call is ignored until CloseConnectAsync runs.
            if (_isConnected)
                return CanOperateResult.Success();

            return await Task.Run(() =>
            {
                try
                {
                    // A fresh bag for each attempt, so processors from an earlier connection are
                    // dropped and the derived OpenConnect has to populate this one.
                    _channelList = [];

                    // 调用派生类的具体连接实现（传递数组）
                    OpenConnect(deviceIndex, channelArray);

                    // Set before StartReadThreads, because each loop tests ShouldContinueReading
                    // on entry and would exit at once if this were still false.
                    _isConnected = true;

                    // 启动各通道处理器的读取线程
                    StartReadThreads();

                    foreach (var channelProcessor in _channelList)
                    {
                        // The loops already exist and are parked; only channels configured to read
                        // have their waiter opened, and the others wait for StartReadCanDataAsync.
                        if (channelProcessor.ChannelInfo.IsReadCanData)
                        {
                            channelProcessor.Waiter.SetTrue();
                        }
                    }

                    return CanOperateResult.Success();
                }
                catch (Exception ex)
                {
                    // 确保异常时重置所有状态
                    try { CloseConnect(); } catch { }
                    // Any loops already started see this flag false on their next pass and end.
                    // Errors from the CloseConnect call above are ignored.
                    _isConnected = false;
                    return CanOperateResult.Error(ex,"Can设备连接打开失败");
                }
            });
        }

        /// <summary>
        /// 关闭Can设备连接（通用逻辑）
        /// </summary>
        /// <returns>关闭结果</returns>
        public async Task<CanOperateResult> CloseConnectAsync()
        {
            if (_isDisposed)
                return CanOperateResult.Error(new ObjectDisposedException(GetType().Name), "对象已被释放");
            // With no connection there is nothing to close, and CloseConnect is not called.
            if (!_isConnected)
                return CanOperateResult.Success();

            return await Task.Run(() =>
            {
                try
                {
                    //关闭前先停止读取，再关闭设备，以免阻塞读取线程
                    StopReadThreads();

                    // 调用派生类的具体关闭实现
                    CloseConnect();

                    // The flag is cleared only after CloseConnect returns; the catch below clears
                    // it too, so even a failed close leaves the service disconnected.
                    _isConnected = false;

                    return CanOperateResult.Success();
                }
                catch (Exception ex)
                {
                    _isConnected = false;
                    return CanOperateResult.Error(ex,"Can设备连接关闭失败");
                }
            });
        }
        #endregion

        #region 辅助方法
        /// <summary>
        /// 检查通道状态（抽取重复的检查逻辑）
        /// </summary>
        /// <param name="channelIndex">通道索引</param>
        private void CheckChannelStatus(uint channelIndex)
        {
            // Checks run in this order, each with its own exception type: disposed gives
            // ObjectDisposedException, disconnected gives InvalidOperationException, and an
            // unknown channel gives ArgumentException. Callers turn the exception into a result
            // carrying its message.
            if (_isDisposed)
            {
                throw new ObjectDisposedException(GetType().Name, "对象已被释放");
            }
            if (!_isConnected)
            {
                throw new InvalidOperationException($"CAN设备未连接");
            }
            if (_channelList == null || !_channelList.Any(c => c.ChannelInfo.ChannelIndex == channelIndex))
            {
                throw new ArgumentException($"通道 {channelIndex} 未打开");
            }
        }

        /// <summary>
        /// 获取设备序列号
        /// </summary>
        /// <returns>设备序列号信息</returns>
        public async Task<CanOperateResult<string>> GetDeviceSerialNumberAsync()
        {
            try
            {
                // No channel is needed here, only a live, undisposed connection.
                if (_isDisposed)
                {
                    throw new ObjectDisposedException(GetType().Name, "对象已被释放");
                }

                if (!_isConnected)
                {
                    throw new InvalidOperationException("CAN设备未连接");
                }

                // Exceptions from the derived call are caught below and wrapped with a fixed
                // message.
                var data = await GetDeviceSerialNumber();
                return new CanOperateResult<string>(data);
            }
            catch (Exception ex)
            {
                return new CanOperateResult<string>(ex, "获取CAN设备序列号失败");
            }
        }
        #endregion
    }
}
