/*
 * Builds a display snapshot from the last poll: it copies FN and OFD fields, derives block reasons
 * from the snapshot and the last error, and then uses those reasons to set the blocked and
 * no-print flags.
 */
using EvvoDex.Models;
using EvvoDex.Utils;
using System;

namespace EvvoDex.Services;

/// <summary>
/// Снимок здоровья ККТ из последнего опроса (<see cref="KktSnapshot"/>).
/// </summary>
public sealed class KktHealthService
{
    public KktHealthSnapshot ReadHealth(
        KktSnapshot snap,
        int lastErrorCode = 0,
        string? lastErrorText = null)
    {
        var blocks = KktBlockReasons.Analyze(snap, lastErrorCode, lastErrorText);

        // ShiftExpired comes from the shift text containing "Превышено", not from a flag, and
        // empty or whitespace text gives false.
        return new KktHealthSnapshot
        {
            FnDaysLeft = snap.FnDaysLeft,
            FnNeedReplacement = snap.FnNeedReplacement,
            FnResourceExhausted = snap.FnResourceExhausted,
            OfdHasUnsent = snap.OfdHasUnsent,
            OfdUnsentDocumentsCount = snap.OfdUnsentDocumentsCount,
            ShiftExpired = !string.IsNullOrWhiteSpace(snap.Shift24hText)
                           && snap.Shift24hText.Contains("Превышено"),
            BlockReasons = blocks,
            IsBlocked = KktBlockReasons.IsBlocked(snap, blocks),
            IsNoPrint = KktBlockReasons.IsNoPrint(snap, blocks)
        };
    }
}
