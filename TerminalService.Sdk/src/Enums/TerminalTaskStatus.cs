/*
 * Task states; TerminalClient sends the member name itself as the status field.
 */
namespace TerminalService.Sdk.Enums
{
    public enum TerminalTaskStatus
    {
        InProcess,
        Success,
        Failed,
        Created
    }
}
