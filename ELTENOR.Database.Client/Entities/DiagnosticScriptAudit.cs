/*
 * Record of one diagnostic command run, with its UTC time, optional reference, success flag and
 * captured output.
 */
using System;

namespace ELTENOR.Database.Client.Entities;

public class DiagnosticScriptAudit {
    public int Id { get; set; }
    public DateTime RunAtUtc { get; set; }
    public string? Command { get; set; }
    public string? Reference { get; set; }
    public bool Success { get; set; }
    public string? Output { get; set; }
}
