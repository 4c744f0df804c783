/*
 * One read result: client handle, value text and local time.
 */
namespace Opc.Client.Models
{
    public class ChannelDataItem
    {
        public string PointName { get; set; }
        public string Value { get; set; }
        public DateTime UpdateTime { get; set; }
    }
}
