/*
 * Message methods whose EnumMember values give the wire names create_task and update_config.
 */
using System.Runtime.Serialization;



namespace TerminalService.Sdk.Enums
{
    public enum MqMessageMethod
    {
        [EnumMember(Value = "create_task")]
        CreateTask,

        [EnumMember(Value = "update_config")]
        UpdateConfig
    }
}
