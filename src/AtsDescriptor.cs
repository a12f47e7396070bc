namespace JobWatcher;

/// <summary>An applicant tracking system board: its kind, company token, and for hosted boards the host and site.</summary>
public sealed record AtsDescriptor(string Type, string Token, string Host = "", string Site = "", string Url = "");
