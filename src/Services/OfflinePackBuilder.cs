/*
 * Data types for offline driver packs: a driver package's identifying fields, the scope of drivers
 * to include, options pairing that scope with a zip flag, and progress reports.
 */
namespace BrivaVio.Services
{
    public sealed record DriverPackage(
        string PublishedName,
        string OriginalName,
        string Provider,
        string ClassName,
        string Version);

    public enum OfflinePackScope { NetSys, WithGpu, All }

    public sealed record OfflinePackOptions(OfflinePackScope Scope = OfflinePackScope.All, bool Zip = false);

    /// <summary>
    /// Прогресс формирования пакета: текущий элемент из общего числа.
    /// </summary>
    public sealed record PackProgress(int Current, int Total, string Name, string Phase);
}
