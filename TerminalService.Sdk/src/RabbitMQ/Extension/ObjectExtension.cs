/*
 * Serializes any object to JSON with Newtonsoft and returns its UTF-8 bytes, the form that GetData
 * reads back.
 */
using System.Text;
using Newtonsoft.Json;

namespace TerminalService.Sdk.RabbitMQ.Extension
{
    public static class ObjectExtension
    {
        public static byte[] ToBytes(this object value)
        {
            return Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(value));
        }
    }
}
