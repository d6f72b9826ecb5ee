/*
 * Carries the outcome of a scan: a success flag, a summary, report lines, an optional report path
 * and optional update items.
 */
using System.Collections.Generic;

namespace BrivaVio.Services;

public sealed record OemScanResult(
    bool Ok,
    string Summary,
    IReadOnlyList<string> Lines,
    string? ReportPath = null,
    IReadOnlyList<OemUpdateItem>? Updates = null);
