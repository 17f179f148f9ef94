namespace TerminalService.Sdk.Models
{
    /// <summary>
    /// Конфигурация очереди сообщений
    /// </summary>
    public class MessageQueueConfiguration
    {
        /// <summary>
        /// Сервер
        /// </summary>
        public string Server { set; get; }

        /// <summary>
        /// Порт подключения
        /// </summary>
        public int? Port { set; get; }

        /// <summary>
        /// Пользователь
        /// </summary>
        public string User { set; get; }

        /// <summary>
        /// Пароль
        /// </summary>
        public string Password { set; get; }
        
        /// <summary>
        /// Виртуальный хост
        /// </summary>
        public string VHost { set; get; }
    }
}
