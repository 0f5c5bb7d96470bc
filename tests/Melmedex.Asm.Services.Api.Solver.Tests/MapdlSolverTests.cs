/*
 * Runs MapdlSolver.Run end to end against the mapdl executable in the test output folder. Each
 * test gets a fresh temporary working folder holding a remote.dat parameter line and a solve.inp
 * deck. Tests subscribe to the solver's events before calling Run, collect what is published, and
 * assert on progress, transcript, chart rows and errors once Run completes. Some tests also write
 * or rewrite file.gst themselves, to check that Run copes with a convergence file that is
 * incomplete when read.
 */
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
		/// <summary>
		/// A new temporary folder per call keeps the tests from sharing files. remote.dat names
		/// solve.inp as input, solve.out as output and file as the job, the same output and job
		/// names that Run passes below.
		/// </summary>
		private static string WorkingFolder(string deck)
		{
			string folder = Directory.CreateTempSubdirectory().FullName;
			File.WriteAllText(Path.Combine(folder, "remote.dat"), "\n!MELMEDEX PARAMETERS -b -i solve.inp -o solve.out -j file\n");
			File.WriteAllText(Path.Combine(folder, "solve.inp"), deck);
			return folder;
		}

		/// <summary>
		/// Tracker ids follow the order of the given names, starting at 0. The solve is non-modal
		/// with end time 1.0, and an empty name list gives a chart with no trackers.
		/// </summary>
		private static Task Run(MapdlSolver solver, string folder, params string[] trackers)
		{
			var packet = new InitialDataPacket
			{
				PrimaryTrackerId = 7,
				ChartDataSets = new List<ChartDataSet> { new ChartDataSet { Identifier = "Convergence" } },
				TrackerInstances = trackers.Select((name, i) => new TrackerInstance { Id = i, Name = name }).ToList()
			};
			return solver.Run(Path.Combine(AppContext.BaseDirectory, "mapdl"), "file", 1.0, "solve.out", new List<InitialDataPacket> { packet }, false, folder);
		}

		[Fact]
		public async Task RunPublishesTheOverallProgressAndStageMessage()
		{
			var solver = new MapdlSolver();
			var progress = new List<string>();
			solver.ProgressSent += (percent, message) => progress.Add(percent + message);

			// Three identical progress lines at time 0.5, half the end time of 1.0.
			await Run(solver, WorkingFolder("STAT 10 50 0.5\nSTAT 10 50 0.5\nSTAT 10 50 0.5\n"));

			// The handler joins percent and message with no separator, so this expects overall 32
			// followed by a stage message that starts with a newline.
			Assert.Contains("32\nSolving the mathematical model...50%", progress);
		}

		[Fact]
		public async Task RunPublishesTheWholeTranscript()
		{
			var solver = new MapdlSolver();
			var transcript = new List<string>();
			solver.TranscriptDeltaSent += transcript.Add;
			string deck = "STAT 10 0 0.0\nSTAT 10 10 0.1\nSTAT 10 20 0.2\n";

			await Run(solver, WorkingFolder(deck));

			// The deltas joined in order must equal the deck exactly, so no text may be lost or
			// repeated between reads.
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

			// The final ROW has no trailing newline, yet its row is still expected, so rows must
			// be read up to the solver's exit.
			string folder = WorkingFolder("COLUMN Time\nCOLUMN F   CRIT\nCOLUMN F    L2 \nROW 0.5 2 1\nSTAT 10 50 0.5\nSTAT 10 50 0.5\nROW 1.0 4 1");

			await Run(solver, folder, trackers);

			Assert.Equal(trackers, charts.Single().TrackerInstances.Select(tracker => tracker.Name));
			// Expects exactly two rows, each holding one value per tracker in tracker order.
			Assert.Equal(new[] { new double?[] { 0.5, 1, 0.5, 2 }, new double?[] { 1.0, 1, 0.25, 4 } }, rows.Select(row => row.Data.Single().Select(pair => pair.Value).ToArray()));
			// No reader still holds the file open.
			File.Open(Path.Combine(folder, "file.gst"), FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
		}

		[Fact]
		public async Task RunWaitsForAPartlyWrittenConvergenceFile()
		{
			var solver = new MapdlSolver();
			var rows = new List<DataPacket>();
			var errors = new List<string>();
			solver.ChartDataSent += rows.Add;
			solver.ErrorSent += errors.Add;
			string folder = WorkingFolder("COLUMN Time\nROW 0.5\n");
			// Left unclosed, so any read before the solver rewrites the file meets incomplete XML;
			// the test expects no error from that.
			File.WriteAllText(Path.Combine(folder, "file.gst"), "<SOLUTION><LOADSTEPDATA>");

			await Run(solver, folder, "Time");

			Assert.Empty(errors);
			Assert.Equal(0.5, rows.Single().Data.Single().Single().Value);
		}

		[Fact]
		public async Task RunReturnsWhenTheSolverFailsWhileWritingTheConvergenceFile()
		{
			var solver = new MapdlSolver();
			var errors = new List<string>();
			solver.ErrorSent += errors.Add;
			string folder = WorkingFolder("STAT 10 50 0.5\nSTAT 10 50 0.5\nEXIT 3\n");
			string gst = Path.Combine(folder, "file.gst");
			File.WriteAllText(gst, "<SOLUTION><LOADSTEPDATA><HEADER><COLUMN>Time</COLUMN></HEADER></LOADSTEPDATA></SOLUTION>");
			// Fires once the chart is published and replaces the complete header with truncated
			// XML. Run must still return and publish only the failure message.
			solver.ChartInitialDataSent += packet => File.WriteAllText(gst, "<SOLUTION><LOADSTEPDATA><COLDATA>");

			await Run(solver, folder, "Time");

			Assert.Equal(new[] { "Mapdl solving has failed." }, errors);
		}

		[Fact]
		public async Task RunPublishesAnErrorWhenTheSolverFails()
		{
			var solver = new MapdlSolver();
			var errors = new List<string>();
			solver.ErrorSent += errors.Add;

			await Run(solver, WorkingFolder("EXIT 3\n"));

			Assert.Equal(new[] { "Mapdl solving has failed." }, errors);
		}

		[Fact]
		public async Task RunWithoutAnExecutableThrowsFileNotFoundAndStopsItsReaders()
		{
			var solver = new MapdlSolver();
			var progress = new List<string>();
			solver.ProgressSent += (percent, message) => progress.Add(message);
			string folder = WorkingFolder("EXIT 0\n");

			// An empty executable path must surface as FileNotFoundException from Run itself.
			await Assert.ThrowsAsync<FileNotFoundException>(() => solver.Run("", "file", 1.0, "solve.out", new List<InitialDataPacket>(), false, folder));
			// A progress file written after the throw must yield no progress within 600
			// milliseconds, which holds only if Run stopped polling.
			File.WriteAllText(Path.Combine(folder, "ds_file.stat"), "10 50 0.5\n");
			await Task.Delay(600);

			Assert.Empty(progress);
		}
	}
}
