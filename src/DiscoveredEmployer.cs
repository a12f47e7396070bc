/*
 * Two immutable records with value equality: a discovered employer with its score and tags, and
 * which applicant-tracking system an employer uses.
 */
using System.Text.Json;

namespace JobWatcher;

public sealed record DiscoveredEmployer(
    string Name,
    string WebsiteUrl,
    string Source,
    string Evidence,
    int BaseScore,
    string Tags = "");

public sealed record EmployerAtsHint(
    string EmployerName,
    string AtsType,
    string AtsToken,
    string Host = "",
    string Site = "");
