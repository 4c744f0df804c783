/*
 * The connection half of OPCClient: Initialize connects to the configured OPC server (falling back
 * to the second node), subscribes to its shutdown, adds the active data-collection group with every
 * leaf item the server lists, and starts the read timer. Dispose stops the timer and disconnects.
 */
using OPCAutomation;

namespace Opc.Client.STA
{
    internal partial class OPCClient
    {
        /// <summary>
        /// 连接OPC服务器并建立采集组；再次调用时先释放原有连接
        /// </summary>
        public void Initialize()
        {
            Disconnect();

            var server = new OPCServer();
            try
            {
                server.Connect(_config.OPCNode, _config.OPCServer);
            }
            catch (Exception)
            {
                // 主节点不可用时连接备用节点
                server.Connect(_config.OPCNode2, _config.OPCServer);
            }
            server.ServerShutDown += OnServerShutDown;
            _opcServer = server;

            _opcGroups = server.OPCGroups;
            var group = _opcGroups.Add(GroupName);
            group.IsActive = true;

            // Client handles run 1..n in the order the browser lists the leaves.
            var browser = server.CreateBrowser();
            browser.ShowLeafs(true);
            var clientHandle = 0;
            foreach (object leaf in browser)
            {
                group.OPCItems.AddItem(browser.GetItemID(leaf.ToString()), ++clientHandle);
            }
            _opcGroup = group;

            StartReloadTimer();
        }

        public void Dispose()
        {
            _reloadTimer?.Stop();
            _reloadTimer?.Dispose();
            _reloadTimer = null;
            Disconnect();
        }

        private void Disconnect()
        {
            var server = _opcServer;
            _opcGroup = null;
            _opcGroups = null;
            _opcServer = null;
            if (server == null) return;
            try
            {
                server.ServerShutDown -= OnServerShutDown;
                server.Disconnect();
            }
            catch (Exception)
            {
                // ignore
            }
        }
    }
}
