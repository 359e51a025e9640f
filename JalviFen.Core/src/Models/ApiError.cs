namespace JalviFen.Core.Models;

/// <summary>A non-success response from the backend. <paramref name="Code"/> is the
/// backend's `error_code` (e.g. `trial.not_eligible`); <paramref name="Message"/> falls
/// back to the HTTP status text when the body carried none.</summary>
public sealed record ApiError(string Code, string Message);
