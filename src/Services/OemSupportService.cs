/*
 * Identifies the machine's hardware vendor and locates that vendor's update tool. Detect reads
 * manufacturer, model, serial, board and GPU through WMI, turns the manufacturer and board text
 * into an OemVendor, and builds an OemInfo with a display name, support URL and tool. Query
 * returns the first non-blank value of a property, or an empty string when WMI fails, so missing
 * data becomes empty text instead of an exception. FindTool checks fixed install paths and, for
 * some vendors, the current user's packaged-app registry entries. The class keeps no mutable
 * state; the only shared data is the read-only placeholder list.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;

namespace BrivaVio.Services;

public sealed record OemInfo(
    OemVendor Vendor,
    string VendorDisplay,
    string Model,
    string Serial,
    string Board,
    string Gpu,
    string SupportUrl,
    OemToolInfo? InstalledTool);

public static class OemSupportService
{
    /// <summary>
    /// Firmware filler values rejected as serials. Every entry except "0" is matched as a
    /// substring, so any serial containing "none" is skipped; "0" means the value is made only of
    /// zeros.
    /// </summary>
    private static readonly string[] Placeholders =
        new[] { "to be filled", "default string", "no asset", "system serial", "none", "0" };

    public static OemInfo Detect()
    {
        var manufacturer = Query("Win32_ComputerSystem", "Manufacturer");
        var model = Query("Win32_ComputerSystem", "Model");
        // The BIOS serial is tried before the product identifying number, and the first value that
        // is not a placeholder wins. For example, a BIOS "Default String" falls through to the
        // product number.
        var serial = FirstNonPlaceholder(
            Query("Win32_BIOS", "SerialNumber"),
            Query("Win32_ComputerSystemProduct", "IdentifyingNumber"));
        var boardVendor = Query("Win32_BaseBoard", "Manufacturer");
        var boardProduct = Query("Win32_BaseBoard", "Product");
        var gpu = FindGpu();

        // Both strings are searched, so a machine with a generic system manufacturer but a
        // recognised board vendor still maps to that vendor.
        var vendor = MapVendor(manufacturer, boardVendor);
        var display = VendorDisplayName(vendor, manufacturer);
        // Blank parts are dropped, so the result is a single name or an empty string rather than
        // stray spaces.
        var board = string.Join(" ", new[] { boardVendor, boardProduct }
            .Where(s => !string.IsNullOrWhiteSpace(s))).Trim();

        var tool = FindTool(vendor);
        // Model and serial are passed to BuildSupportUrl uncleaned; that method cleans the serial
        // itself.
        return new OemInfo(vendor, display, Clean(model), Clean(serial), board, gpu,
            BuildSupportUrl(vendor, model, serial), tool);
    }

    /// <summary>
    /// Returns the first tool found for the vendor, or null. The 64-bit Program Files path is tried
    /// before the x86 one. Some vendors try one tool before falling back to another, and one vendor
    /// falls back to a packaged-app lookup. Other and Unknown give null.
    /// </summary>
    public static OemToolInfo? FindTool(OemVendor vendor)
    {
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        return vendor switch
        {
            OemVendor.Dell => Probe(OemTool.DellCommandUpdate, "Dell Command | Update",
                Path.Combine(programFiles, "Dell", "CommandUpdate", "dcu-cli.exe")),
            OemVendor.Hp => Probe(OemTool.Hpia, "HP Image Assistant",
                Path.Combine(programFiles, "HP", "HP Image Assistant", "HPImageAssistant.exe"),
                Path.Combine(programFilesX86, "HP", "HP Image Assistant", "HPImageAssistant.exe")),
            OemVendor.Lenovo => Probe(OemTool.LenovoThinInstaller, "Lenovo ThinInstaller",
                       Path.Combine(programFiles, "ThinInstaller", "ThinInstaller.exe"))
                ?? Probe(OemTool.LenovoSystemUpdate, "Lenovo System Update",
                       Path.Combine(programFiles, "Lenovo", "System Update", "tvsu.exe"),
                       Path.Combine(programFilesX86, "Lenovo", "System Update", "tvsu.exe")),
            OemVendor.Asus => Probe(OemTool.AsusMyAsus, "MyASUS",
                       Path.Combine(programFiles, "ASUS", "MyASUS", "MyASUS.exe"),
                       Path.Combine(programFilesX86, "ASUS", "MyASUS", "MyASUS.exe"))
                   ?? ProbeAppx(OemTool.AsusMyAsus, "MyASUS", "B9ECED6F.MyASUS"),
            OemVendor.Msi => ProbeMsiCenter(),
            OemVendor.Acer => Probe(OemTool.AcerCareCenter, "Acer Care Center",
                       Path.Combine(programFiles, "Acer", "CareCenter", "CareCenter.exe"),
                       Path.Combine(programFiles, "Acer", "Acer Care Center", "CareCenter.exe")),
            _ => null,
        };
    }

    /// <summary>
    /// The paths are checked in order. The first one that exists gives a tool with no packaged
    /// launch target and the packaged flag off. An exception on one path only skips that path.
    /// </summary>
    private static OemToolInfo? Probe(OemTool kind, string displayName, params string[] paths)
    {
        foreach (var path in paths)
        {
            try
            {
                if (File.Exists(path))
                    return new OemToolInfo(kind, displayName, path, null, false);
            }
            catch
            {
                // ignore unreadable directories
            }
        }
        return null;
    }

    /// <summary>
    /// The checks run in order and the first match wins. A blank board vendor still adds a trailing
    /// space, so manufacturer "HP" gives "hp " and matches the "hp " test. Unknown is returned only
    /// when both inputs are blank; any other unmatched text gives Other.
    /// </summary>
    private static OemVendor MapVendor(string manufacturer, string boardVendor)
    {
        var hay = (manufacturer + " " + boardVendor).ToLowerInvariant();
        if (hay.Contains("dell")) return OemVendor.Dell;
        if (hay.Contains("hewlett") || hay.Contains("hp inc") || hay.Contains("hp ") || hay.StartsWith("hp"))
            return OemVendor.Hp;
        if (hay.Contains("lenovo")) return OemVendor.Lenovo;
        if (hay.Contains("asus")) return OemVendor.Asus;
        if (hay.Contains("micro-star") || hay.Contains("msi")) return OemVendor.Msi;
        if (hay.Contains("acer")) return OemVendor.Acer;
        return string.IsNullOrWhiteSpace(manufacturer) && string.IsNullOrWhiteSpace(boardVendor)
            ? OemVendor.Unknown
            : OemVendor.Other;
    }

    /// <summary>
    /// Other shows the raw manufacturer text, or a fixed fallback when that is blank. Unknown gets
    /// its own fixed text.
    /// </summary>
    private static string VendorDisplayName(OemVendor vendor, string raw) => vendor switch
    {
        OemVendor.Dell => "Dell",
        OemVendor.Hp => "HP",
        OemVendor.Lenovo => "Lenovo",
        OemVendor.Asus => "ASUS",
        OemVendor.Msi => "MSI",
        OemVendor.Acer => "Acer",
        OemVendor.Other => string.IsNullOrWhiteSpace(raw) ? "Другой производитель" : raw,
        _ => "не определён",
    };

    /// <summary>
    /// The serial is cleaned and URL-escaped, but only the Dell case uses it, linking straight to
    /// the service-tag page when the serial is non-empty. Other builds a web search for the model
    /// plus " drivers". An empty string means no link.
    /// </summary>
    private static string BuildSupportUrl(OemVendor vendor, string model, string serial)
    {
        var encodedSerial = Uri.EscapeDataString(Clean(serial));
        return vendor switch
        {
            OemVendor.Dell => string.IsNullOrWhiteSpace(encodedSerial)
                ? "https://www.dell.com/support/home/en-us"
                : $"https://www.dell.com/support/home/en-us/product-support/servicetag/{encodedSerial}/overview",
            OemVendor.Hp => "https://support.hp.com/us-en/drivers",
            OemVendor.Lenovo => "https://pcsupport.lenovo.com/us/en/",
            OemVendor.Asus => "https://www.asus.com/support/download-center/",
            OemVendor.Msi => "https://www.msi.com/support/download",
            OemVendor.Acer => "https://www.acer.com/us-en/support/product-support",
            OemVendor.Other => string.IsNullOrWhiteSpace(model)
                ? ""
                : "https://duckduckgo.com/?q=" + Uri.EscapeDataString(model + " drivers"),
            _ => "",
        };
    }

    /// <summary>
    /// Returns the first adapter name that is non-blank and is not a basic display, remote or
    /// mirror driver. It returns an empty string when no name qualifies or WMI fails. Each
    /// management object is disposed after it is checked.
    /// </summary>
    private static string FindGpu()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController");
            using var results = searcher.Get();
            foreach (ManagementBaseObject obj in results)
            using (obj)
            {
                var name = Clean(obj["Name"] as string);
                if (name.Length == 0) continue;
                if (name.Contains("basic display", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Contains("remote", StringComparison.OrdinalIgnoreCase)) continue;
                if (name.Contains("mirror", StringComparison.OrdinalIgnoreCase)) continue;
                return name;
            }
        }
        catch
        {
            // WMI unavailable
        }
        return "";
    }

    /// <summary>
    /// Worked cases: "0000" trims to nothing with Trim('0'), so it is skipped. "10" trims to "1"
    /// and contains no other placeholder, so it is accepted. Blank values are skipped, and an empty
    /// string means none qualified.
    /// </summary>
    private static string FirstNonPlaceholder(params string[] values)
    {
        foreach (var raw in values)
        {
            var cleaned = Clean(raw);
            if (cleaned.Length == 0) continue;
            var lower = cleaned.ToLowerInvariant();
            if (Placeholders.Any(p => p == "0" ? lower.Trim('0').Length == 0 : lower.Contains(p))) continue;
            return cleaned;
        }
        return "";
    }

    /// <summary>
    /// Null becomes empty. Whitespace is trimmed before NUL characters, so "abc\0" becomes "abc",
    /// but "abc \0" keeps its inner space.
    /// </summary>
    private static string Clean(string value) => (value ?? "").Trim().Trim('\0');

    /// <summary>
    /// Looks for both the x86 executable and a packaged-app entry, and succeeds if either exists.
    /// The path stays empty when the executable is missing, and the packaged flag is on whenever a
    /// launch target was found.
    /// </summary>
    private static OemToolInfo? ProbeMsiCenter()
    {
        var exe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            "MSI", "MSI Center", "MSI.CentralServer.exe");
        var hasExe = File.Exists(exe);
        var target = FindAppxLaunchTarget("9426MICRO-STARINTERNATION.MSICenter");
        if (!hasExe && target is null) return null;
        return new OemToolInfo(OemTool.MsiCenter, "MSI Center", hasExe ? exe : "", target, target is not null);
    }

    private static string? FindAppxLaunchTarget(string familyPrefix)
    {
        try
        {
            var packagesPath = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages";
            using var packages = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(packagesPath);
            if (packages is null) return null;
            foreach (var sub in packages.GetSubKeyNames())
            {
                if (!sub.StartsWith(familyPrefix, StringComparison.OrdinalIgnoreCase)) continue;
                using var pkg = packages.OpenSubKey(sub + @"\ActivatableClasses\Package");
                if (pkg?.GetValue("AppUserModelId") is string aumid && !string.IsNullOrWhiteSpace(aumid))
                    return @"shell:AppsFolder\" + aumid;
                var parts = sub.Split('_');
                if (parts.Length >= 2)
                    return @"shell:AppsFolder\" + parts[0] + "_" + parts[^1] + "!App";
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// A packaged-only tool has an empty executable path, and its packaged flag is always on.
    /// </summary>
    private static OemToolInfo? ProbeAppx(OemTool kind, string displayName, string familyPrefix)
    {
        var target = FindAppxLaunchTarget(familyPrefix);
        return target is null ? null : new OemToolInfo(kind, displayName, "", target, true);
    }

    /// <summary>
    /// The WQL text is built directly from the arguments. The property is read as a string, so a
    /// non-string value counts as blank. The first instance with a non-blank value wins.
    /// </summary>
    private static string Query(string wmiClass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            using var results = searcher.Get();
            foreach (ManagementBaseObject obj in results)
            using (obj)
            {
                var value = Clean(obj[property] as string);
                if (value.Length > 0) return value;
            }
        }
        catch
        {
            // ignore — WMI may be unavailable
        }
        return "";
    }
}
