namespace Opc.Client.Config
{
    /// <summary>
    /// OPC 客户端配置
    /// </summary>
    public class OpcConfig
    {
        /// <summary>
        /// OPCServer 主机地址
        /// </summary>
        public string OPCServer { get; set; } = "127.0.0.1";

        /// <summary>
        /// OPC 连接节点，如 Kepware.KEPServerEnterprise.V5
        /// </summary>
        public string OPCNode { get; set; } = "Kepware.KEPServerEnterprise.V5";

        /// <summary>
        /// 备用 OPC 服务器节点，如 "RSLinx Remote OPC Server"
        /// </summary>
        public string OPCNode2 { get; set; } = "RSLinx Remote OPC Server";

        /// <summary>
        /// 数据采集间隔（毫秒）
        /// </summary>
        public int Interval { get; set; } = 10000;
    }
}
