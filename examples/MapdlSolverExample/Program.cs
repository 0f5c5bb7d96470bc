// Runs MapdlSolver as a caller would and prints what it publishes.
// Arguments: <solver executable> <working folder> <job name> <end time> <output file> <modal: true|false> <tracker name>...
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Melmedex.Asm.Services.Api.Solver;
using Melmedex.SolutionMonitoring.ChartPackets;

var solver = new MapdlSolver();
solver.ProgressSent += (percent, message) => Console.WriteLine($"progress {percent}%: {message.Trim()}");
solver.TranscriptDeltaSent += delta => Console.Write(delta);
solver.ChartInitialDataSent += chart => Console.WriteLine("chart: " + string.Join(", ", chart.TrackerInstances.Select(tracker => tracker.Name)));
solver.ChartDataSent += row => Console.WriteLine("row: " + string.Join(", ", row.Data.Single().Select(pair => pair.Value)));
solver.ErrorSent += error => Console.WriteLine("error: " + error);

// Tracker ids are the names' positions after the sixth argument, counting from 0.
var packet = new InitialDataPacket
{
	PrimaryTrackerId = 1,
	ChartDataSets = new List<ChartDataSet> { new ChartDataSet { Identifier = "Convergence" } },
	TrackerInstances = args.Skip(6).Select((name, i) => new TrackerInstance { Id = i, Name = name }).ToList()
};
// Run takes the working folder last, not second as on the command line. The end time is parsed
// with the invariant culture, so a decimal point reads the same under any locale.
await solver.Run(args[0], args[2], double.Parse(args[3], CultureInfo.InvariantCulture), args[4], new List<InitialDataPacket> { packet }, bool.Parse(args[5]), args[1]);
Console.WriteLine("done");
