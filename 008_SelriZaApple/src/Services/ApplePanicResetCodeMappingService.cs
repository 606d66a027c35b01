/*
 * Turns decoder results into component guesses by looking up each trimmed HexCode exactly in the
 * mapping table, dropping null items, blank codes and codes with no entry. Results keep input
 * order, and only the first result for each hex code, compared case-insensitively, is kept.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SelriZa.Apple.Models;

namespace SelriZa.Apple.Services;

public class ApplePanicResetCodeMappingService
{
    public List<ApplePanicResetCodeMappingResult> Map(List<ApplePanicResetCodeDecodeResult> decodeResults)
    {
        if (decodeResults == null || decodeResults.Count == 0)
        {
            return new List<ApplePanicResetCodeMappingResult>();
        }

        return decodeResults
            .Where(x => !string.IsNullOrWhiteSpace(x?.HexCode))
            .Select(x =>
            {
                // Unknown codes become null here and are filtered out right after the projection.
                if (!ApplePanicResetCodeMapping.Definitions.TryGetValue(x.HexCode.Trim(), out var definition))
                {
                    return null;
                }

                return new ApplePanicResetCodeMappingResult
                {
                    HexCode = x.HexCode.Trim(),
                    Component = definition.Component,
                    Note = definition.Note,
                    Confidence = definition.Confidence
                };
            })
            .Where(x => x != null)
            .GroupBy(x => x.HexCode, StringComparer.OrdinalIgnoreCase)
            .Select(x => x.First())
            .ToList();
    }
}
