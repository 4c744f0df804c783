/*
 * Reads every item of one OPC group in a single synchronous device read and turns each result into
 * a ChannelDataItem on a shared channel writer. A repeating timer calls SyncReadData at the
 * configured interval, and a server-shutdown callback re-runs Initialize. SyncReadData copies each
 * item's server and client handles into one-based arrays, passes the server handles to SyncRead,
 * then hands the results to ProcessReadData. ProcessReadData builds the whole batch before a pool
 * task writes it to the channel.
 */
using Microsoft.Win32;
using Opc.Client.Config;
using Opc.Client.Models;
using OPCAutomation;
using System.Threading.Channels;
using Timer = System.Timers.Timer;

namespace Opc.Client.STA
{
    internal partial class OPCClient : IDisposable
    {

        private readonly ChannelWriter<ChannelDataItem>? _dataWriter;

        private readonly OpcConfig _config;

        #region 成员变量
        /// <summary>
        /// OPC服务器对象
        /// </summary>
        private OPCServer? _opcServer;

        /// <summary>
        /// OPC组集合对象
        /// </summary>
        private OPCGroups? _opcGroups;

        /// <summary>
        /// OPC数据采集组对象
        /// </summary>
        private OPCGroup? _opcGroup;

        #region 组属性
        /// <summary>
        /// 组名
        /// </summary>
        private const string GroupName = "DataCollector";
        #endregion

        #endregion 成员变量

        public OPCClient(ChannelWriter<ChannelDataItem> dataWriter, OpcConfig config)
        {
            _dataWriter = dataWriter;
            _config = config;
        }

        #region 初始化相关代码
        private Timer? _reloadTimer;

        /// <summary>
        /// 启动重新载入数据定时器
        /// </summary>
        private void StartReloadTimer()
        {
            try
            {
                // Stopping and disposing the previous timer before replacing it keeps a restart
                // from leaving two timers that both fire reads.
                if (_reloadTimer != null)
                {
                    _reloadTimer.Stop();
                    _reloadTimer.Dispose();
                }

                // Interval is in milliseconds; a null config falls back to 10000, so reads run
                // every 10 seconds, while Interval = 500 gives two reads per second.
                int reloadInterval = _config?.Interval ?? 10000; // 默认为10秒

                _reloadTimer = new Timer(reloadInterval);
                _reloadTimer.Elapsed += OnTimerElapsed;
                _reloadTimer.AutoReset = true;
                _reloadTimer.Start();
            }
            catch (Exception )
            {
                // ignore
            }
        }

        /// <summary>
        /// 定时器触发事件处理方法
        /// </summary>
        /// <param name="sender">触发事件的对象</param>
        /// <param name="e">事件参数</param>
        private void OnTimerElapsed(object? sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                this.SyncReadData(); // 定时执行OPC数据读取操作
              
            }
            catch (Exception )
            {
                // ignore
            }
        }

        /// <summary>
        /// OPC服务器关闭时的回调函数
        /// </summary>
        /// <param name="reason">服务器关闭的原因</param>
        private void OnServerShutDown(string reason)
        {
            // Reconnection simply re-runs Initialize; any exception it throws is swallowed, so
            // this callback never throws.
            try
            {
                // 尝试重新连接
                Initialize();
            }
            catch (Exception)
            {
                // ignore
            }
        }
        #endregion 初始化相关代码

        #region 同步读取相关方法
        /// <summary>
        /// 同步读取组内全部变量并处理结果
        /// </summary>
        public void SyncReadData()
        {
            try
            {
                // Returns without reading when the group was never created or has been
                // deactivated, so no batch is produced.
                if (_opcGroup == null || !_opcGroup.IsActive)
                {
                    return;
                }

                int numItems = _opcGroup.OPCItems.Count;
                // An empty group returns here, so the arrays below always hold at least one item.
                if (numItems <= 0) return;

                // 准备句柄数组（索引从1开始）
                Array serverHandles = Array.CreateInstance(typeof(int), numItems + 1);
                // Both arrays get numItems + 1 slots because items are addressed from index 1;
                // slot 0 stays unused, so 3 items give arrays of length 4 filled at 1..3.
                Array clientHandles = Array.CreateInstance(typeof(int), numItems + 1);

                // 先复制句柄（不在 STA 回调中）
                for (int i = 1; i <= numItems; i++)
                {
                    var item = _opcGroup.OPCItems.Item(i);
                    serverHandles.SetValue(item.ServerHandle, i);
                    clientHandles.SetValue(item.ClientHandle, i);
                }

                // 同步读取（必须在 STA 中执行）
                Array? values = null, errors = null;
                object? qualities = null, timeStamps = null;

                // OPCDevice asks the server to read from the device rather than its cache; values,
                // errors, qualities and timestamps come back indexed 1..numItems in the same order
                // as serverHandles.
                _opcGroup.SyncRead((short)OPCDataSource.OPCDevice, numItems, ref serverHandles, out values, out errors, out qualities, out timeStamps);

                ProcessReadData(numItems, clientHandles, values, qualities as Array, timeStamps as Array);
            }
            catch (Exception)
            {
                // ignore
            }
        }

        /// <summary>
        /// 处理读取到的数据
        /// </summary>
        /// <param name="numItems">项目数量</param>
        /// <param name="clientHandles">客户端句柄数组</param>
        /// <param name="itemValues">项目值数组</param>
        /// <param name="qualities">质量数组</param>
        /// <param name="timeStamps">时间戳数组</param>
        private void ProcessReadData(int numItems, Array clientHandles, Array? itemValues, Array? qualities, Array? timeStamps)
        {
            var dataItems = new List<ChannelDataItem>(numItems);

            for (int i = 1; i <= numItems; i++)
            {
                try
                {
                    var clientHandle = clientHandles.GetValue(i);
                    // If itemValues is null this throws for every index, and each item is skipped
                    // by the catch below, so nothing is written.
                    var value = itemValues.GetValue(i);

                    // 获取时间戳
                    object? timestampObj = timeStamps?.GetValue(i);

                    DateTime updateTime;
                    // A DateTime timestamp is converted with ToLocalTime; when timestamps is null
                    // or the slot holds something else, the local time of processing is used
                    // instead.
                    if (timestampObj is DateTime utcTime)
                        updateTime = utcTime.ToLocalTime();
                    else
                        updateTime = DateTime.Now;

                    // PointName carries the item's client handle as text, so handle 42 yields
                    // "42"; a null value is stored as the literal text "null".
                    var item = new ChannelDataItem
                    {
                        PointName = clientHandle?.ToString() ?? "unknown",
                        Value = value?.ToString() ?? "null",
                        UpdateTime = updateTime
                    };

                    dataItems.Add(item);
                }
                catch (Exception)
                {
                    // 继续处理其他项
                }
            }

            // The batch is written on a pool task so the reading thread returns at once; each
            // read's batch gets its own task, so ordering between batches is not enforced here.
            if (dataItems.Count > 0)
            {
                // 下沉到 Task.Run（异步发送）
                Task.Run(async () =>
                {
                    try
                    {
                        // 推送到 Channel
                        foreach (var item in dataItems)
                        {
                            // With the bounded DropOldest channel, a full queue discards its
                            // oldest entry instead of making this write wait.
                            await _dataWriter.WriteAsync(item);
                        }
                    }
                    catch (Exception)
                    {
                        // ignore
                    }
                });
            }
        }
        #endregion 同步读取相关方法
    }
}
