/*
 * Describes one hardware-fault knowledge entry: a category, the rule ids it matches, and lists of
 * symptoms, causes, technician checks, retest advice, risk notes and phrases to avoid, plus a
 * customer-facing explanation, with every list starting empty.
 */
using System.Collections.Generic;

namespace SelriZa.Android.Models;

public sealed class HardwareFaultKnowledgeItem
{
    public string KnowledgeId { get; set; } = string.Empty;

    public HardwareTestCategory Category { get; set; } = HardwareTestCategory.Unknown;

    public List<string> MatchRuleIds { get; set; } = [];

    public List<string> Symptoms { get; set; } = [];

    public List<string> PossibleCauses { get; set; } = [];

    public List<string> TechnicianChecks { get; set; } = [];

    public string CustomerFriendlyExplanation { get; set; } = string.Empty;

    public List<string> RetestAdvice { get; set; } = [];

    public List<string> RiskNotes { get; set; } = [];

    public List<string> DoNotSay { get; set; } = [];
}
