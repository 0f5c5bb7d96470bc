using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Melmedex.SolutionMonitoring.ChartPackets;
using Xunit;

namespace Melmedex.Asm.Services.Api.Solver.Tests
{
	/// <summary>
	/// Runs MapdlSolver with the stand-in solver stubs/mapdl on a deck of its own.
	/// </summary>
	public class MapdlSolverTests
	{
		private static string WorkingFolder(string deck)
		{
			string folder = Directory.CreateTempSubdirectory().FullName;
			File.WriteAllText(Path.Combine(folder, "remote.dat"), "\n!MELMEDEX PARAMETERS -b -i solve.inp -o solve.out -j file\n");
			File.WriteAllText(Path.Combine(folder, "solve.inp"), deck);
			return folder;
		}

		private static Task Run(MapdlSolver solver, string deck, params string[] trackers)
		{
			var packet = new InitialDataPacket
			{
				PrimaryTrackerId = 7,
				ChartDataSets = new List<ChartDataSet> { new ChartDataSet { Identifier = "Convergence" } },
				TrackerInstances = trackers.Select((name, i) => new TrackerInstance { Id = i, Name = name }).ToList()
			};
			return solver.Run(Path.Combine(AppContext.BaseDirectory, "mapdl"), "file", 1.0, "solve.out", new List<InitialDataPacket> { packet }, false, WorkingFolder(deck));
		}

		[Fact]
		public async Task RunPublishesTheOverallProgressAndStageMessage()
		{
			var solver = new MapdlSolver();
			var progress = new List<string>();
			solver.ProgressSent += (percent, message) => progress.Add(percent + message);

			await Run(solver, "STAT 10 50 0.5\nSTAT 10 50 0.5\nSTAT 10 50 0.5\n");

			Assert.Contains("32\nSolving the mathematical model...50%", progress);
		}

		[Fact]
		public async Task RunPublishesTheWholeTranscript()
		{
			var solver = new MapdlSolver();
			var transcript = new List<string>();
			solver.TranscriptDeltaSent += transcript.Add;
			string deck = "STAT 10 0 0.0\nSTAT 10 10 0.1\nSTAT 10 20 0.2\n";

			await Run(solver, deck);

			Assert.Equal(deck, string.Concat(transcript));
		}

		[Fact]
		public async Task RunPublishesTheChartAndEveryRowUpToTheSolversExit()
		{
			var solver = new MapdlSolver();
			var charts = new List<InitialDataPacket>();
			var rows = new List<DataPacket>();
			solver.ChartInitialDataSent += charts.Add;
			solver.ChartDataSent += rows.Add;
			string[] trackers = { "Solution progression", "Target", "Force convergence", "Force criterion" };

			await Run(solver, "COLUMN Time\nCOLUMN F   CRIT\nCOLUMN F    L2 \nROW 0.5 2 1\nSTAT 10 50 0.5\nSTAT 10 50 0.5\nROW 1.0 4 1", trackers);

			Assert.Equal(trackers, charts.Single().TrackerInstances.Select(tracker => tracker.Name));
			Assert.Equal(new[] { new double?[] { 0.5, 1, 0.5, 2 }, new double?[] { 1.0, 1, 0.25, 4 } }, rows.Select(row => row.Data.Single().Select(pair => pair.Value).ToArray()));
		}

		[Fact]
		public async Task RunPublishesAnErrorWhenTheSolverFails()
		{
			var solver = new MapdlSolver();
			var errors = new List<string>();
			solver.ErrorSent += errors.Add;

			await Run(solver, "EXIT 3\n");

			Assert.Equal(new[] { "Mapdl solving has failed." }, errors);
		}

		[Fact]
		public async Task RunWithoutAnExecutableThrowsFileNotFoundAndStopsItsReaders()
		{
			var solver = new MapdlSolver();
			var progress = new List<string>();
			solver.ProgressSent += (percent, message) => progress.Add(message);
			string folder = WorkingFolder("EXIT 0\n");

			await Assert.ThrowsAsync<FileNotFoundException>(() => solver.Run("", "file", 1.0, "solve.out", new List<InitialDataPacket>(), false, folder));
			File.WriteAllText(Path.Combine(folder, "ds_file.stat"), "10 50 0.5\n");
			await Task.Delay(600);

			Assert.Empty(progress);
		}
	}
}
