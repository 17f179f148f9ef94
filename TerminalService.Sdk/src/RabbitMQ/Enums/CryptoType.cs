/*
 * Message encryption types; Aes is the only member.
 */
namespace TerminalService.Sdk.RabbitMQ.Enums
{
    public enum CryptoType
    {
        Aes
    }
}
