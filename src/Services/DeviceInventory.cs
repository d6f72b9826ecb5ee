using System.Globalization;
using System.Management;
using BrivaVio.Models;

namespace BrivaVio.Services;

/// <summary>
/// Инвентаризация устройств: все устройства из Win32_PnPEntity, в том числе без драйвера,
/// с данными драйвера из Win32_PnPSignedDriver.
/// </summary>
public static class DeviceInventory
{
    private sealed record SignedDriver(string Version, string Date, string DeviceClass, string HardwareId);

    /// <summary>
    /// Never throws, since RefreshDevicesAsync has no catch. A WMI failure is logged and the
    /// devices read so far are returned, so a machine without WMI gives an empty list.
    /// </summary>
    public static Task<List<DriverDevice>> LoadAsync() => Task.Run(() =>
    {
        var devices = new List<DriverDevice>();
        try
        {
            // The two classes are joined by DeviceID, ignoring case.
            var drivers = new Dictionary<string, SignedDriver>(StringComparer.OrdinalIgnoreCase);
            using (var searcher = new ManagementObjectSearcher(
                       "SELECT DeviceID, DriverVersion, DriverDate, DeviceClass, HardWareID FROM Win32_PnPSignedDriver"))
            {
                using var driverRows = searcher.Get();
                foreach (ManagementBaseObject obj in driverRows)
                using (obj)
                {
                    var id = Text(obj["DeviceID"]);
                    if (id.Length > 0)
                        drivers.TryAdd(id, new SignedDriver(Text(obj["DriverVersion"]),
                            FormatDate(obj["DriverDate"] as string), Text(obj["DeviceClass"]), Text(obj["HardWareID"])));
                }
            }

            using var entities = new ManagementObjectSearcher(
                "SELECT DeviceID, Name, PNPClass, Manufacturer, Status, ConfigManagerErrorCode, HardwareID FROM Win32_PnPEntity");
            using var entityRows = entities.Get();
            foreach (ManagementBaseObject obj in entityRows)
            using (obj)
            {
                var id = Text(obj["DeviceID"]);
                drivers.TryGetValue(id, out var driver);
                var name = Text(obj["Name"]);
                var cls = Text(obj["PNPClass"]);
                var hwid = Text((obj["HardwareID"] as string[])?.FirstOrDefault());
                var code = Convert.ToUInt32(obj["ConfigManagerErrorCode"] ?? 0u);
                devices.Add(new DriverDevice
                {
                    Name = name.Length > 0 ? name : id,
                    DeviceClass = cls.Length > 0 ? cls : driver?.DeviceClass ?? "",
                    DriverVersion = driver?.Version ?? "",
                    DriverDate = driver?.Date ?? "",
                    Manufacturer = Text(obj["Manufacturer"]),
                    Status = FormatStatus(Text(obj["Status"]), code),
                    HardwareId = hwid.Length > 0 ? hwid : driver?.HardwareId ?? "",
                    DeviceId = id,
                    IsProblem = code != 0,
                });
            }
        }
        catch (Exception ex)
        {
            LogHub.Write("Инвентаризация: ошибка WMI: " + ex.Message);
        }
        return devices
            .OrderBy(d => d.DeviceClass, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    });

    private static string Text(object? value) => (value as string ?? "").Trim();

    /// <summary>
    /// A WMI datetime such as "20230115000000.000000+000" gives "15.01.2023", the format
    /// WindowsUpdateService uses. Anything unreadable gives "".
    /// </summary>
    internal static string FormatDate(string? wmiDate) =>
        wmiDate is { Length: >= 8 }
        && DateTime.TryParseExact(wmiDate[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)
            ? date.ToString("dd.MM.yyyy")
            : "";

    /// <summary>
    /// A non-zero ConfigManagerErrorCode is appended to the status, e.g. "Error (код 28)".
    /// </summary>
    internal static string FormatStatus(string status, uint errorCode) =>
        errorCode == 0 ? status : $"{status} (код {errorCode})".Trim();
}
