/*
 * Owns the bounded data channel and a background STA thread that creates an OPCClient, calls
 * Initialize, then keeps the client alive until disposal. Consumers read from DataReader; Dispose
 * clears the running flag, waits for the thread, then completes the writer. A client that fails to
 * start completes the writer with its error.
 */
using Microsoft.Win32;
using Opc.Client.Config;
using Opc.Client.Models;
using System.Threading.Channels;
using System.Timers;

namespace Opc.Client.STA
{
    /// <summary>
    /// STA线程通道类，用于在STA线程中管理和读取数据
    /// </summary>
    public class STAThreadChannel : IDisposable
    {
        private Thread? _staThread;
        private bool _isRunning = false;

        /// <summary>
        /// Capacity 10000 with DropOldest: the 10001st unread item evicts the oldest, so writers
        /// never wait.
        /// </summary>
        private readonly Channel<ChannelDataItem> _channel = Channel.CreateBounded<ChannelDataItem>(new BoundedChannelOptions(10000)
        {
            SingleWriter = true,
            SingleReader = false,
            FullMode = BoundedChannelFullMode.DropOldest
        });

        public ChannelReader<ChannelDataItem> DataReader => _channel.Reader;
        public ChannelWriter<ChannelDataItem> DataWriter => _channel.Writer;

        private OpcConfig _config;

        public STAThreadChannel(OpcConfig config)
        {
            _config = config;
        }

        internal void Start()
        {
            // A second Start call returns here, so only one STA thread is created.
            if (_isRunning) 
                return;
            _isRunning = true;

            _staThread = new Thread(RunSTAThread)
            {
                IsBackground = true,
                Name = "OPC-STA-Thread"
            };
            _staThread.SetApartmentState(ApartmentState.STA);
            _staThread.Start();
        }

        public void Dispose()
        {
            _isRunning = false;
            if (_staThread != null && _staThread.IsAlive)
            {
                // The loop checks the flag every 1000 ms, so the thread normally exits well inside
                // the 5000 ms wait.
                _staThread.Join(5000);
            }
            // Completing the writer lets DataReader consumers finish once the remaining items are
            // drained.
            _channel.Writer.TryComplete();
        }

        private void RunSTAThread()
        {
            try
            {
                using var client= new OPCClient(_channel.Writer,  _config);

                client.Initialize();

                while (_isRunning)
                {
                    Thread.Sleep(1000);
                }
                
            }
            catch (Exception e)
            {
                // A failed start ends the thread: readers see the error instead of waiting.
                _isRunning = false;
                _channel.Writer.TryComplete(e);
            }
        }
    }
}
