/*
 * Argument guards that return the checked value for inline use: null throws ArgumentNullException,
 * and empty or whitespace text throws ArgumentException.
 */
using System;

namespace Clients.General.HttpClient.Extensions
{
    public class ObjectExtension
    {
        public static T NotNull<T>(T value, string name) {
            if (value is null) {
                throw new ArgumentNullException(name);
            }
            return value;
        }
        public static string NotEmptyString(object value, string name) {
            // Non-string values are judged by their ToString text, so 0 passes as "0".
            var castValue = value as string ?? value?.ToString();
            NotNull(castValue, name);

            if (!string.IsNullOrWhiteSpace(castValue)) {
                return castValue;
            }

            throw new ArgumentException("Parameter cannot be an empty string", name);
        }
    }
}
