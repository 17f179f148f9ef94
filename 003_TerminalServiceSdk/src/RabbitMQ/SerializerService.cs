using System;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Text;
using MessageBusClient;
using Newtonsoft.Json;
using Serilog;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Models;
using TerminalService.Sdk.RabbitMQ.Models;

namespace TerminalService.Sdk.RabbitMQ
{
    internal class SerializerService : ISerializerService
    {
        private readonly ILogger _logger;
        private readonly MessageBusClient.IConfigurationService _configuration;

        public SerializerService(ILogger logger, MessageBusClient.IConfigurationService configuration)
        {
            _logger = logger;
            _configuration = configuration;
        }
        
        public T Deserialize<T>(byte[] data)
        {
            return GetData<T>(data);
        }

        public byte[] Serialize<T>(T data)
        {
            var json = JsonConvert.SerializeObject(data);
            return Encoding.UTF8.GetBytes(json);
        }

        public T GetData<T>(byte[] data)
        {
            try
            {
                if (data == null || data.Length == 0)
                    throw new SerializationException("Не возможно преобразовать данные");
                
                var json = Encoding.UTF8.GetString(data);

                if (typeof(T) == typeof(string))
                {
                    return (T)Convert.ChangeType(json, typeof(string));
                }
                
                var result = JsonConvert.DeserializeObject<T>(json);
                return result;
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
                throw;
            }
        }
    }
}
