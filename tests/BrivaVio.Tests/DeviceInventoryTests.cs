/*
 * Checks that device inventory returns an empty list and logs a WMI error when WMI is unavailable,
 * and how WMI timestamps and status codes become display text.
 */
using BrivaVio.Services;
using Xunit;

namespace BrivaVio.Tests;

public class DeviceInventoryTests
{
    [Fact]
    public async Task LoadWithoutWmiReturnsEmptyListAndLogs()
    {
        // LogHub is shared, so only the lines added after this count are searched.
        var before = LogHub.Lines.Count;

        var devices = await DeviceInventory.LoadAsync();

        Assert.Empty(devices);
        Assert.Contains(LogHub.Lines.Skip(before), l => l.Contains("Инвентаризация: ошибка WMI"));
    }

    [Fact]
    public void MapsWmiDateAndProblemStatus()
    {
        Assert.Equal("15.01.2023", DeviceInventory.FormatDate("20230115000000.000000+000"));
        Assert.Equal("", DeviceInventory.FormatDate("2023"));
        Assert.Equal("", DeviceInventory.FormatDate(null));
        Assert.Equal("OK", DeviceInventory.FormatStatus("OK", 0));
        Assert.Equal("Error (код 28)", DeviceInventory.FormatStatus("Error", 28));
    }
}
