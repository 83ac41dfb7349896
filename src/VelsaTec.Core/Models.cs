/*
 * Records exchanged with the print service: jobs carry a versioned list of print commands, and
 * printers are reported in inventory. AttemptId defaults to null, which AttemptContract rejects.
 */
using System.Collections.Generic;
namespace VelsaTec.Core;

public record PrinterInfo(string StableId, string Name, bool? Available = true);

public record PrintCommand(string Type, string? Text = null, string? Align = null, bool Bold = false, string? Size = null,
 string? Left = null, string? Right = null, string? Layout = null, float HeightMm = 0);

public record PrintDocument(int Version, List<PrintCommand> Commands);

public record PrintJob(long Id, string Printer, int Width, int Copies, PrintDocument Document, string? AttemptId = null);
