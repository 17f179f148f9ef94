/*
 * Returns the EnumMemberAttribute Value of an enum member. It returns an empty string when no
 * declared member matches or the member lacks the attribute.
 */
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace TerminalService.Sdk.Extensions
{
    public static class EnumExtensions
    {
        public static string GetValue<T>(this T value) where T: System.Enum
        {
            // Matches by the ToString name, so a flags combination or an undefined value finds no
            // member.
            var memInfo = typeof(T).GetTypeInfo().DeclaredMembers.SingleOrDefault(x => x.Name == value.ToString());
            var attribute = memInfo?.GetCustomAttribute<EnumMemberAttribute>(false);
            return attribute?.Value ?? string.Empty;
        }
    }
}
