/*
 * Tests the SDK's object extensions. ApplyDiffValue copies matching values onto an object, either
 * from another object or from name–value pairs. ToDictionary and ToKeyValuePairs flatten device
 * data to Win32 keys, and GetValue turns enum members into text.
 */
using System.Collections.Generic;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Extensions;
using TerminalService.Sdk.Models.Devices;
using Xunit;

namespace Tests.Terminal
{
    public class RulesTests
    {
        [Fact]
        public void ApplyDiffValueCopiesSameNamedSameTypedProperties()
        {
            var current = new Settings { Name = "old", Volume = 1 };
            // The name match ignores case, so "name" sets Name. A long Volume does not match the
            // int property and is skipped, and Other is ignored. The same instance comes back.
            var result = current.ApplyDiffValue(new { name = "new", Volume = 5L, Other = 3 });
            Assert.Same(current, result);
            Assert.Equal("new", current.Name);
            Assert.Equal(1, current.Volume);

            Assert.Equal("new", new Settings().ApplyDiffValue(new { Name = "new" }).Name);
            // A null from an int? source is copied onto an int? target.
            var limited = new Limited { Max = 5, Name = "old" }.ApplyDiffValue(new { Max = (int?)null, Name = "new" });
            Assert.Null(limited.Max);
            Assert.Equal("new", limited.Name);
        }

        private class Limited
        {
            public int? Max { get; set; }
            public string Name { get; set; }
        }

        [Fact]
        public void ApplyDiffValueConvertsPairsByWin32ValueOrPropertyName()
        {
            // "caption" matches the property's Win32 name regardless of case. The pair named after
            // the property itself leaves the value at "Linux".
            var system = new OperatingSystemData().ApplyDiffValue(new List<KeyValuePair<string, object>>
            {
                new("caption", "Linux"), new("OperatingSystem", "ignored")
            });
            Assert.Equal("Linux", system.OperatingSystem);

            // Values are converted to the property type. "x" cannot become an int and is skipped,
            // "7" becomes 7, and the long 12 becomes "12".
            var settings = new Settings().ApplyDiffValue(new List<KeyValuePair<string, object>>
            {
                new("Volume", "x"), new("volume", "7"), new("NAME", 12L)
            });
            Assert.Equal(7, settings.Volume);
            Assert.Equal("12", settings.Name);
        }

        [Fact]
        public void DeviceInformationFlattensToWin32Keys()
        {
            var information = new DeviceInformation
            {
                OperatingSystem = new OperatingSystemData { OperatingSystem = "Linux" },
                Processor = new Processor { Name = "cpu" }
            };
            var expected = new Dictionary<string, string>
            {
                { "Win32.Processor.Name", "cpu" }, { "Win32.OperatingSystem.Caption", "Linux" }
            };
            // Only properties that are set appear, keyed "Win32.<part>.<Win32 name>". Both methods
            // give the same pairs.
            Assert.Equal(expected, information.ToDictionary());
            Assert.Equal(expected, information.ToKeyValuePairs());
        }

        [Fact]
        public void EnumValueIsItsEnumMemberText()
        {
            Assert.Equal("create_task", MqMessageMethod.CreateTask.GetValue());
            Assert.Equal("update_config", MqMessageMethod.UpdateConfig.GetValue());
            // Success yields an empty string rather than its member name.
            Assert.Equal(string.Empty, TerminalTaskStatus.Success.GetValue());
        }
    }
}
