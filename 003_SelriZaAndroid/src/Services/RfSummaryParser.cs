/*
 * Reads text made of bracketed header lines, each followed by key=value lines. The text is split
 * into blocks by header; an RF-TEST block fills the summary-level fields and each RF-CELL block
 * becomes one cell entry. Blocks with any other header are ignored. Null is returned for blank
 * input, for text with no headers, and for text with no recognized header. The cleaned full text
 * is kept as RawText.
 */
using SelriZa.Android.Models;

namespace SelriZa.Android.Services;

public class RfSummaryParser
{
    /// <summary>
    /// Sadece daha önce üretilmiş *-rf-summary.txt içeriğini okur.
    /// Analiz üretmez, sadece formatlı veriyi parse eder.
    /// </summary>
    public RfTestSummary? Parse(string? summaryContent)
    {
        if (string.IsNullOrWhiteSpace(summaryContent))
        {
            return null;
        }

        // Removing carriage returns makes "\r\n" input split on '\n' exactly like "\n" input.
        var content = summaryContent.Replace("\r", string.Empty);
        var blocks = SplitBlocks(content);

        if (blocks.Count == 0)
        {
            return null;
        }

        var summary = new RfTestSummary
        {
            RawText = content.Trim()
        };

        // Set only by a recognized header, so input with only unknown blocks returns null.
        bool hasAnyValue = false;

        foreach (var block in blocks)
        {
            if (block.Header.Equals("RF-TEST", StringComparison.OrdinalIgnoreCase))
            {
                hasAnyValue = true;
                // Several RF-TEST blocks all write into one summary, and a later value for a key
                // overwrites an earlier one.
                ParseRfTestBlock(block.Lines, summary);
                continue;
            }

            if (block.Header.Equals("RF-CELL", StringComparison.OrdinalIgnoreCase))
            {
                hasAnyValue = true;
                summary.Cells.Add(ParseRfCellBlock(block.Lines));
            }
        }

        return hasAnyValue ? summary : null;
    }

    private static List<RfBlock> SplitBlocks(string content)
    {
        var blocks = new List<RfBlock>();
        // Empty lines are dropped here. Whitespace-only lines survive, are trimmed to "" and are
        // later skipped by ParseKeyValue.
        var lines = content.Split('\n', StringSplitOptions.RemoveEmptyEntries);
        RfBlock? current = null;

        foreach (var rawLine in lines)
        {
            var line = rawLine.Trim();

            // Length > 2 keeps "[]" from counting as a header; it is treated as an ordinary line
            // of the current block instead.
            if (line.StartsWith('[') && line.EndsWith(']') && line.Length > 2)
            {
                // The header is the text between the brackets, e.g. "[RF-CELL]" gives "RF-CELL".
                current = new RfBlock
                {
                    Header = line[1..^1]
                };
                blocks.Add(current);
                continue;
            }

            // Lines before the first header have no block yet and are discarded.
            current?.Lines.Add(line);
        }

        return blocks;
    }

    private static void ParseRfTestBlock(List<string> lines, RfTestSummary summary)
    {
        foreach (var line in lines)
        {
            var (key, value) = ParseKeyValue(line);

            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            // Keys match case-insensitively, unknown keys are ignored, and for repeated keys the
            // last value wins.
            switch (key.ToUpperInvariant())
            {
                case "SIM": summary.SimState = value; break;
                case "OPERATOR": summary.OperatorName = value; break;
                case "NETWORKOPERATOR": summary.NetworkOperator = value; break;
                case "MCC": summary.Mcc = value; break;
                case "MNC": summary.Mnc = value; break;
                case "ROAMING": summary.Roaming = value; break;
                case "VOICENETWORKTYPE": summary.VoiceNetworkType = value; break;
                case "DATANETWORKTYPE": summary.DataNetworkType = value; break;
                case "BASEBAND": summary.BasebandVersion = value; break;
                case "IMEIAVAILABLE": summary.ImeiAvailable = value; break;
                case "RADIOAVAILABLE": summary.RadioAvailable = value; break;
                case "SERVICESTATE": summary.ServiceState = value; break;
                case "CELLCOUNT": summary.CellCount = value; break;
            }
        }
    }

    private static RfCellSummary ParseRfCellBlock(List<string> lines)
    {
        // RawBlock keeps the block's trimmed lines, joined with the platform newline.
        var cell = new RfCellSummary
        {
            RawBlock = string.Join(Environment.NewLine, lines)
        };

        foreach (var line in lines)
        {
            var (key, value) = ParseKeyValue(line);

            if (string.IsNullOrWhiteSpace(key))
            {
                continue;
            }

            switch (key.ToUpperInvariant())
            {
                case "RAT": cell.Rat = value; break;
                case "REGISTERED":
                    // bool.TryParse accepts only true/false, in any letter case. Anything else,
                    // such as "1", leaves Registered at its default.
                    if (bool.TryParse(value, out var registered))
                    {
                        cell.Registered = registered;
                    }
                    break;
                case "BAND": cell.Band = value; break;
                case "EARFCN":
                case "UARFCN":
                case "NRARFCN":
                // All ARFCN variants share one field, and the last one read wins.
                case "ARFCN": cell.Arfcn = value; break;
                case "FREQUENCY_MHZ":
                case "ESTIMATED_DL_MHZ": cell.FrequencyMhz = value; break;
                case "DL_RANGE_MHZ": cell.DlRangeMhz = value; break;
                case "UL_RANGE_MHZ": cell.UlRangeMhz = value; break;
                case "PCI":
                case "PSC":
                case "CPID":
                    // Unlike most fields, the first non-blank value among PCI, PSC and CPID is
                    // kept, and later ones are ignored.
                    if (string.IsNullOrWhiteSpace(cell.Pci))
                        cell.Pci = value;
                    break;
                case "TAC":
                case "LAC":
                    // Likewise, the first non-blank TAC or LAC wins.
                    if (string.IsNullOrWhiteSpace(cell.Tac))
                        cell.Tac = value;
                    break;
                case "CID":
                case "NCI":
                case "CI":
                    // Likewise, the first non-blank CID, NCI or CI wins.
                    if (string.IsNullOrWhiteSpace(cell.CellId))
                        cell.CellId = value;
                    break;
                case "RSRP":
                // The LTE and SS_ (NR) names feed the same field, so the advisor checks them with
                // one set of thresholds.
                case "SS_RSRP": cell.Rsrp = value; break;
                case "RSRQ":
                case "SS_RSRQ": cell.Rsrq = value; break;
                case "SINR":
                case "SS_SINR": cell.Sinr = value; break;
                case "RSSI": cell.Rssi = value; break;
                case "LEVEL": cell.SignalLevel = value; break;
            }
        }

        return cell;
    }

    private static (string Key, string Value) ParseKeyValue(string line)
    {
        if (string.IsNullOrWhiteSpace(line))
        {
            return (string.Empty, string.Empty);
        }

        var index = line.IndexOf('=');
        // Rejects lines with no '=' and lines starting with '=', which would have an empty key.
        if (index <= 0)
        {
            return (string.Empty, string.Empty);
        }

        var key = line[..index].Trim();
        // The split is at the first '=', so a value may itself contain '='. A trailing '=' gives
        // an empty value. Example: "RSRP=-98 dBm" gives ("RSRP", "-98 dBm").
        var value = index < line.Length - 1
            ? line[(index + 1)..].Trim()
            : string.Empty;

        return (key, value);
    }

    /// <summary>
    /// Header text plus the lines that follow it, up to the next header.
    /// </summary>
    private sealed class RfBlock
    {
        public string Header { get; set; } = string.Empty;
        public List<string> Lines { get; } = [];
    }
}
