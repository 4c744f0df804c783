/*
 * Builds an STAThreadChannel from the configuration and starts its STA reader thread before
 * returning it, so callers can read from DataReader straight away.
 */
using Opc.Client.Config;
using Opc.Client.STA;

namespace Opc.Client
{
    /// <summary>
    /// STA 工厂类
    /// </summary>
    public static class STAFactory
    {
        /// <summary>
        /// 创建 STA 通道实例
        /// </summary>
        /// <param name="config">OPC 配置</param>
        /// <returns>STA 通道实例</returns>
        public static STAThreadChannel Create(OpcConfig config)
        {
            var channel = new STAThreadChannel(config);
            channel.Start(); // 创建完立即启动
            return channel;
        }
    }
}
