/*
 * Connects a terminal to its backend through ITerminalClient, then listens on a RabbitMQ queue for
 * task and configuration messages and routes them to subscribers through Rx subjects.
 * Configuration arrives from the connect response or from the bus in _updateConfiguration. Because
 * that is a BehaviorSubject, late subscribers also get the latest configuration, and its data
 * fields are re-emitted as key/value pairs. Tasks flow as JSON text through _taskEvents to
 * per-method handlers. _handledTasks stops a task id from being handled twice, and expired tasks
 * are reported as failed. Task handlers must be subscribed before ConnectWithMqAsync to receive
 * the in-process tasks it replays.
 */
using LazyCache;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Extensions;
using TerminalService.Sdk.Helpers;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;
using TerminalService.Sdk.RabbitMQ;
using TerminalService.Sdk.RabbitMQ.Models;

namespace TerminalService.Sdk.Services
{
    public class TerminalService : ITerminalService
    {
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;
        private readonly RabbitMqFabric _rabbitMqFabric;
        private readonly IFileSystemService _fileSystemService;
        private readonly IDeviceService _deviceService;
        private readonly ITerminalClient _terminalClient;
        private readonly ITerminalServiceConfiguration _configuration;

        #region Reactive

        /// <summary>
        /// A plain Subject: task JSON reaches only handlers subscribed at that moment, and nothing
        /// is replayed later.
        /// </summary>
        private readonly ISubject<string> _taskEvents;
        /// <summary>
        /// Starts with null, and each new subscriber immediately receives the latest value, so a
        /// subscription made after connecting still gets the current configuration.
        /// </summary>
        private readonly ISubject<JToken> _updateConfiguration;
        /// <summary>
        /// Carries the properties of a configuration's "data" object as name/value pairs.
        /// </summary>
        private readonly ISubject<List<KeyValuePair<string, object>>> _updateConfigurationValue;
        /// <summary>
        /// Ids of tasks already given to a handler; this class adds ids and never removes them.
        /// </summary>
        private readonly List<System.Guid> _handledTasks;

        #endregion Reactive

        /// <summary>
        /// Set by ConnectWithMqAsync and null until then.
        /// </summary>
        private IPubSub _messageBusClient;

        /// <summary>
        /// CTOR Services
        /// </summary>
        /// <param name="appCache"></param>
        /// <param name="logger"></param>
        /// <param name="configuration"></param>
        /// <param name="fileSystemService"></param>
        /// <param name="deviceService"></param>
        /// <param name="terminalClient"></param>
        /// <param name="rabbitMqFabric"></param>
        public TerminalService(IAppCache appCache, ILogger logger, ITerminalServiceConfiguration configuration,
            IFileSystemService fileSystemService, IDeviceService deviceService,
            ITerminalClient terminalClient, RabbitMqFabric rabbitMqFabric)
        {
            _appCache = appCache;
            _logger = logger;
            _configuration = configuration;
            _fileSystemService = fileSystemService;
            _deviceService = deviceService;
            _terminalClient = terminalClient;
            _rabbitMqFabric = rabbitMqFabric;

            _taskEvents = new Subject<string>();
            _updateConfiguration = new BehaviorSubject<JToken>(null);
            _updateConfigurationValue = new Subject<List<KeyValuePair<string, object>>>();

            _handledTasks = new List<System.Guid>();

            // This subscription also sees the initial null, so the log line is written once at
            // construction. The properties of a configuration's data reach the value subscribers
            // as key/value pairs.
            _updateConfiguration.Subscribe(x =>
            {
                _logger.Information($"[Debug] Была получена актуальная конфигурация и передана всем подписчикам.");
                // For a configuration {"key":"k","data":{"a":1}} subscribers receive [("a", 1)]; a
                // "data" that is not a JSON object emits nothing.
                if (x?["data"] is JObject data)
                    _updateConfigurationValue.OnNext(data.Properties()
                        .Select(property => new KeyValuePair<string, object>(property.Name, property.Value.ToObject<object>())).ToList());
            });
        }

        #region Public Methods

        public ITerminalClient Client => _terminalClient;

        public async Task TaskCompleteAsync<TResult>(System.Guid taskId, TerminalTaskStatus terminalTaskStatus,
            TResult result,
            string filePath = null, CancellationToken cancellationToken = default) where TResult : class
            => await _terminalClient.TryUpdateTaskAsync(taskId, terminalTaskStatus, result, filePath, cancellationToken);

        /// <summary>
        /// Инициализация терминала с подключением
        /// </summary>
        /// <returns></returns>
        public async Task<ConnectDTO> ConnectAsync(CancellationToken cancellationToken = default)
        {
            // The attributes are gathered before the connect call is made, since they are its
            // input.
            var connectData = await _terminalClient
                .ConnectAsync(await GetAttributesAsync(), cancellationToken);

            // Set terminal info
            TerminalInfoHelper.SetTerminalInfo(_appCache, connectData, _logger);

            //Set new configuration
            if (!string.IsNullOrWhiteSpace(connectData?.Config?.Key))
                _updateConfiguration.OnNext(JToken.FromObject(connectData.Config));

            return connectData;
        }

        /// <summary>
        /// Инициализация терминала с подпиской на RabbitMq
        /// </summary>
        /// <returns></returns>
        public async Task ConnectWithMqAsync(CancellationToken cancellationToken = default)
        {
            var connectData = await ConnectAsync(cancellationToken);

            // The queue name is the device guid and component key joined by a hyphen.
            var queueName = $"{_configuration.DeviceGuid}-{_configuration.ComponentKey}";

            // Broker settings come from the connect response rather than from the module's
            // registration, and message encryption is turned off.
            _messageBusClient = _rabbitMqFabric.GetClient(conf =>
            {
                conf.Host = connectData.RabbitMqConfig.Host;
                conf.Port = connectData.RabbitMqConfig.Port;
                conf.UserName = connectData.RabbitMqConfig.User;
                conf.Password = connectData.RabbitMqConfig.Password;
                conf.VHost = connectData.RabbitMqConfig.Vhost;
                conf.UseCryptoMessage = false;
            });

            // No routing key is set, so PubSubRabbitMQ binds the queue to exchange "String" (the
            // name of typeof(string)) with the queue name as key; auto-delete lets the broker
            // remove the queue when its last consumer goes.
            _messageBusClient.Subscribe<string>(sub =>
            {
                sub.Queue = queueName;
                sub.Exclusive = false;
                sub.AutoDelete = true;
            }, MqMessageHandle);

            //Сообщает в шину, что терминал подключился
            this.SubscribeTaskCreated<object>("ping", async task =>
            {
                // Ping tasks are answered with Success and no payload is read.
                await _terminalClient.TryUpdateTaskAsync(
                    task.Id,
                    TerminalTaskStatus.Success,
                    cancellationToken);
            });

            // Runs after the ping subscription so in-process ping tasks are answered; handlers
            // subscribed later miss these replayed tasks.
            RunInProcessTasks(connectData);
        }

        public void SubscribeUpdateConfiguration<TConfig>(Action<TConfig> update)
            where TConfig : class
        {
            _updateConfiguration.Subscribe(conf =>
            {
                try
                {
                    // The initial null value and a missing or blank "data" both return without
                    // calling update.
                    var result = conf?["data"]?.ToString();
                    if (string.IsNullOrWhiteSpace(result))
                        return;

                    // A deserialization failure is caught below and logged at Information level,
                    // and update is not called.
                    var deserializedResult = JsonConvert.DeserializeObject<TConfig>(result);

                    update(deserializedResult);
                }
                catch (System.Exception e)
                {
                    _logger?.Information(e,
                        "[{Service}] Get new configuration is failed: {ExMessage}",
                        "TerminalService", e.Message);
                }
            });
        }

        public void SubscribeUpdateConfiguration<TConfig>(Func<TConfig> getConfiguration, Action<TConfig> update)
            where TConfig : class
        {
            _updateConfiguration.Subscribe(conf =>
            {
                try
                {
                    var result = conf?["data"]?.ToString();
                    if (string.IsNullOrWhiteSpace(result))
                        return;

                    var deserializedResult = JsonConvert.DeserializeObject<TConfig>(result);

                    var currentConfiguration = getConfiguration();
                    if (currentConfiguration == null)
                        return;

                    // After spaces are removed, "{ }" compares equal to "{}", so an empty data
                    // object takes this branch, blocks until the current configuration is sent
                    // back, and then still calls update below.
                    if (result.Replace(" ", string.Empty) == "{}")
                    {
                        //Что бы корректно обработать удаление конфигурации устройства, отсылаем текущую
                        UpdateConfigAsync(currentConfiguration).Wait();
                    }

                    // Update receives the result of ApplyDiffValue on the current configuration,
                    // not the deserialized object itself.
                    update(currentConfiguration.ApplyDiffValue(deserializedResult));
                }
                catch (System.Exception e)
                {
                    _logger?.Information(e,
                        "[{Service}] Get new configuration is failed: {ExMessage}",
                        "TerminalService", e.Message);
                }
            });
        }

        public void SubscribeUpdateConfigurationValue<TConfig>(Func<TConfig> getConfiguration,
            Action<TConfig> newConfigurationCallback) where TConfig : class
        {
            try
            {
                // The try only covers subscribing; an exception thrown by the callbacks travels
                // back through OnNext to whoever pushed the configuration.
                _updateConfigurationValue.Subscribe(confValue =>
                {
                    var currentConfiguration = getConfiguration();
                    if (currentConfiguration == null)
                        return;

                    newConfigurationCallback(currentConfiguration.ApplyDiffValue(confValue));
                });
            }
            catch (System.Exception e)
            {
                _logger?.Information(e, "[{Service}] Update configuration plugin is failed: {ExMessage}",
                    "TerminalService", e.Message);
            }
        }

        public async Task UpdateConfigAsync<TConfig>(TConfig config, CancellationToken cancellationToken = default)
            where TConfig : class
            => await _terminalClient.UpdateConfigAsync(config, cancellationToken);

        public void SubscribeTaskCreated<TPayload>(string methodName, Action<TerminalTask<TPayload>> handler)
            where TPayload : class
        {
            //Only input hook messages and process it
            _taskEvents.AsObservable()
                .Where(text => !_handledTasks.Contains(JsonConvert.DeserializeObject<TerminalTask>(text).Id) &&
                               JsonConvert.DeserializeObject<TerminalTask>(text).Method == methodName)
                .Subscribe(text =>
                {
                    var taskId = JsonConvert.DeserializeObject<TerminalTask>(text).Id;
                    // The id is recorded before handling, so a task that fails or expires is not
                    // run again if it arrives a second time, for example both as a replayed
                    // in-process task and from the queue.
                    _handledTasks.Add(taskId);

                    try
                    {
                        var task = JsonConvert.DeserializeObject<TerminalTask<TPayload>>(text);
                       
                        // Expiry is CreatedAt plus RelativeExpiration seconds: created 12:00:00
                        // with 30 seconds expires 12:00:30, so processing at 12:00:31 reports
                        // Failed and skips the handler.
                        var expirationDate = task.CreatedAt.AddSeconds(task.RelativeExpiration);
                        var dateNow = System.DateTimeOffset.UtcNow;
                        if (expirationDate < dateNow)
                        {
                            TaskCompleteAsync(taskId, TerminalTaskStatus.Failed,
                                new { Message = $"Task received by handler expired. Expiration time: {expirationDate}, processing time: {dateNow}." }, null).Wait();
                            return;
                        }
                        
                        _logger.Information("[TerminalService] Task received. Expiration time: {expirationDate}, processing time: {dateNow}. Data: {@Task}", expirationDate, dateNow, task);
                        
                        // The handler runs synchronously; for an async lambda passed as an Action,
                        // the catch below only sees exceptions raised before its first await.
                        handler(task);
                    }
                    catch (System.Exception e)
                    {
                        _logger.Error(e, "[TerminalService] {ErrorMessage}", e.Message);

                        // The exception object itself is sent as the task result, and the call
                        // blocks until the update finishes.
                        TaskCompleteAsync(taskId, TerminalTaskStatus.Failed, e, null).Wait();
                    }
                });
        }

        public async Task UpdateAttributesAsync(List<KeyValuePair<string, string>> attributes,
            CancellationToken cancellationToken = default)
            => await _terminalClient.UpdateAttributesAsync(attributes, cancellationToken);

        #endregion Public Methods

        #region PRIVATE METHODS

        /// <summary>
        /// Получение аттрибутов для инициализации
        /// </summary>
        private async Task<List<KeyValuePair<string, string>>> GetAttributesAsync()
        {
            // Whatever was collected before an exception is still returned, because the catch only
            // logs.
            var attributes = new List<KeyValuePair<string, string>>();
            try
            {
                if (_configuration == null)
                {
                    _logger.Information("Отсутствует конфигурация сервиса терминалов.");
                    return attributes;
                }

                if (_configuration.UseDefaultAttributes)
                {
                    // When default attributes are used, the list is replaced by the device
                    // information before the MAC address is added; the device guid and then the
                    // configured attributes follow, each through TryAdd.
                    attributes = _deviceService.GetAllDeviceInformation().ToKeyValuePairs();
                    attributes.TryAdd("Device.MacAddress", _deviceService.TryGetMacAddress());
                }

                attributes.TryAdd("Device.DeviceGuid", _configuration.DeviceGuid.ToString());

                var attrsInConfiguration = _configuration.Attributes;
                if (attrsInConfiguration == null)
                {
                    _logger.Information("Список атрибутов из конфигурации пуст.");
                    return attributes;
                }

                foreach (var attributeInConfigure in attrsInConfiguration)
                    attributes.TryAdd(attributeInConfigure.Key, attributeInConfigure.Value.ToString());
            }
            catch (System.Exception e)
            {
                _logger.Error(e, e.Message);
            }

            return attributes;
        }

        private void RunInProcessTasks(ConnectDTO connectDTO)
        {
            // Only tasks still InProcess in the connect response are replayed.
            bool Predicate(TerminalTask item) => item?.Status == TerminalTaskStatus.InProcess;

            // A null response or task list replays nothing.
            foreach (var task in connectDTO?.Tasks?.Where(Predicate) ?? Enumerable.Empty<TerminalTask>())
                _taskEvents.OnNext(JsonConvert.SerializeObject(task));
        }

        #endregion PRIVATE METHODS

        #region MQ

        private void MqMessageHandle(RabbitMQ.Models.IMessage<string> message)
        {
            try
            {
                // The body is expected to be a JSON object with "method" and "data" fields; parse
                // errors land in the catch below and the message is dropped.
                var bodyObj = JObject.Parse(message.Body);

                var method = (string)bodyObj["method"];
                if (method == MqMessageMethod.CreateTask.GetValue())
                {
                    var task = JsonConvert.DeserializeObject<TerminalTask>(bodyObj["data"].ToString());
                    // If the data deserializes to null, the expiry is null, the lifted comparison
                    // below is false, and the data is still forwarded.
                    var expirationDate = task?.CreatedAt.AddSeconds(task.RelativeExpiration);
                    var dateNow = System.DateTimeOffset.Now;
                    if (expirationDate < dateNow)
                    {
                        TaskCompleteAsync(task.Id, TerminalTaskStatus.Failed, new
                        {
                            Message =
                                $"Task received by handler expired. Expiration time: {expirationDate}, processing time: {dateNow}."
                        }).ConfigureAwait(false).GetAwaiter().GetResult();
                        return;
                    }

                    // The data is re-serialized to text so SubscribeTaskCreated can filter it by
                    // id and method.
                    _taskEvents.OnNext(JsonConvert.SerializeObject(bodyObj["data"]));
                }
                else if (method == MqMessageMethod.UpdateConfig.GetValue())
                {
                    // The pushed token becomes the latest configuration; subscribers read its own
                    // "data" field, the same shape as the Config in the connect response.
                    _updateConfiguration.OnNext(bodyObj["data"]);
                }
            }
            catch (System.Exception e)
            {
                // Errors are only logged, and since the consumer auto-acknowledges, the message is
                // not redelivered.
                _logger?.Error(e, "[{Service}] {ExceptionMessage}", "TerminalService",
                    e.Message);
            }
        }

        #endregion MQ
    }
}
