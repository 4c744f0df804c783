/*
 * Plays an OPC device with three items on the OPC server stand-in, collects from it for a few
 * intervals and prints what DataReader yields. Run under Mono (see the README).
 */
using Opc.Client;
using Opc.Client.Config;
using OPCAutomation;

var device = OPCDevice.Register("Example.OPC.Server");
device.SetValue("Line1.Temperature", 21.5);
device.SetValue("Line1.Pressure", 1.02);
device.SetValue("Line1.Running", true);

var config = new OpcConfig { OPCServer = "localhost", OPCNode = "Example.OPC.Server", Interval = 500 };
using (var channel = STAFactory.Create(config))
{
    var until = DateTime.Now.AddSeconds(2.2);
    while (DateTime.Now < until)
    {
        device.SetValue("Line1.Temperature", Math.Round(20 + new Random().NextDouble() * 5, 2));
        Thread.Sleep(100);
        while (channel.DataReader.TryRead(out var item))
            Console.WriteLine($"{item.UpdateTime:HH:mm:ss.fff}  point {item.PointName} = {item.Value}");
    }
}
Console.WriteLine("disposed");
