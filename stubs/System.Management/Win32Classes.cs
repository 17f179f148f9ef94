// Stand-in for WMI: the instances of the Win32 classes that DeviceService reads, taken from this
// machine through .NET, /proc, /sys and /etc/os-release. A property that can't be read is absent.
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace System.Management
{
    internal static class Win32Classes
    {
        public static List<Dictionary<string, object>> Instances(string className)
        {
            switch (className.ToLowerInvariant())
            {
                case "win32_process":
                    // Only Name and ProcessId are given. Real Win32_Process has many more
                    // properties, and its Name includes the ".exe" extension that ProcessName
                    // lacks.
                    return Process.GetProcesses()
                        .Select(process => Properties(("Name", process.ProcessName), ("ProcessId", process.Id)))
                        .ToList();
                case "win32_processor":
                    // Always one instance, while WMI gives one Win32_Processor per processor.
                    return One(Processor());
                case "win32_bios":
                    return One(Properties(("SMBIOSBIOSVersion", Dmi("bios_version")), ("Manufacturer", Dmi("bios_vendor")),
                        ("Name", Dmi("bios_version")), ("SerialNumber", Dmi("product_serial")), ("Version", Dmi("bios_date"))));
                case "win32_computersystem":
                    // Linux names a missing domain "(none)".
                    var domain = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                    return One(Properties(("Domain", domain == "(none)" ? null : domain),
                        ("Manufacturer", Dmi("sys_vendor")), ("Model", Dmi("product_name")), ("Name", Environment.MachineName),
                        ("PrimaryOwnerName", Environment.UserName),
                        ("TotalPhysicalMemory", KeyValues("/proc/meminfo", ':').TryGetValue("MemTotal", out var total)
                            ? (object)(ulong.Parse(total.Split(' ')[0]) * 1024)
                            : null)));
                case "win32_operatingsystem":
                    var release = KeyValues("/etc/os-release", '=');
                    return One(Properties(("Caption", release.TryGetValue("PRETTY_NAME", out var name) ? name : null),
                        ("BuildNumber", release.TryGetValue("VERSION_ID", out var build) ? build : null),
                        ("Version", Read("/proc/sys/kernel/osrelease")), ("RegisteredUser", Environment.UserName),
                        ("SerialNumber", Read("/etc/machine-id"))));
                case "win32_diskdrive":
                    // Only the first suitable disk is listed, while WMI gives one Win32_DiskDrive
                    // per physical disk. Its DeviceID is a /dev path instead of WMI's
                    // physical-drive form.
                    return One(Disk());
                case "win32_systemenclosure":
                    return One(Properties(("Manufacturer", Dmi("chassis_vendor")), ("SerialNumber", Dmi("chassis_serial")),
                        ("SMBIOSAssetTag", Dmi("chassis_asset_tag"))));
                default:
                    throw new ManagementException($"Invalid class: {className}");
            }
        }

        private static List<Dictionary<string, object>> One(Dictionary<string, object> properties) =>
            new List<Dictionary<string, object>> { properties };

        private static Dictionary<string, object> Properties(params (string Name, object Value)[] properties) =>
            properties.Where(property => property.Value != null && property.Value as string != string.Empty)
                .ToDictionary(property => property.Name, property => property.Value);

        private static string Read(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path).Trim() : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string Dmi(string name) => Read(Path.Combine("/sys/class/dmi/id", name));

        /// <summary>
        /// "key: value" or key=value lines, the first of each key kept and quotes dropped.
        /// </summary>
        private static Dictionary<string, string> KeyValues(string path, char separator)
        {
            var values = new Dictionary<string, string>();
            foreach (var line in (Read(path) ?? string.Empty).Split('\n'))
            {
                var parts = line.Split(new[] { separator }, 2);
                if (parts.Length == 2 && !values.ContainsKey(parts[0].Trim()))
                    values[parts[0].Trim()] = parts[1].Trim().Trim('"');
            }
            return values;
        }

        private static Dictionary<string, object> Processor()
        {
            var cpu = KeyValues("/proc/cpuinfo", ':');
            string Value(string key) => cpu.TryGetValue(key, out var value) ? value : null;
            var maxKhz = Read("/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq");
            return Properties(("Caption", $"{RuntimeInformation.OSArchitecture} {Value("cpu family") ?? Value("CPU architecture")}".Trim()),
                ("DeviceID", $"CPU{Value("processor")}"),
                ("Manufacturer", Value("vendor_id") ?? Value("CPU implementer")),
                ("MaxClockSpeed", maxKhz != null ? (object)(uint.Parse(maxKhz) / 1000) : Value("cpu MHz")),
                ("Name", Value("model name") ?? Value("Hardware")));
        }

        /// <summary>
        /// The first block device that is not a loop, RAM or zram device and has a size.
        /// </summary>
        private static Dictionary<string, object> Disk()
        {
            var disk = Directory.Exists("/sys/block")
                ? Directory.GetDirectories("/sys/block").Select(Path.GetFileName).OrderBy(name => name)
                    .FirstOrDefault(name => !name.StartsWith("loop") && !name.StartsWith("ram") && !name.StartsWith("zram")
                                            && Read($"/sys/block/{name}/size") is string size && size != "0")
                : null;
            if (disk == null)
                return Properties();
            var model = Read($"/sys/block/{disk}/device/model");
            return Properties(("DeviceID", $"/dev/{disk}"), ("Model", model), ("Caption", model ?? disk),
                ("Size", ulong.Parse(Read($"/sys/block/{disk}/size")) * 512),
                ("Partitions", Directory.GetDirectories($"/sys/block/{disk}", disk + "*").Length),
                ("SerialNumber", Read($"/sys/block/{disk}/serial") ?? Read($"/sys/block/{disk}/device/serial")));
        }
    }
}
