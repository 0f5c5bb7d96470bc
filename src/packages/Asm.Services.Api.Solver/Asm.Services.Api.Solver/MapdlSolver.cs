/*
 * Launches an external solver process and, while it runs, polls files in its working directory to
 * stream progress, transcript text and chart rows to subscribers through events. Run starts one
 * polling task for progress, one for the transcript and one per initial chart packet, then starts
 * the process and blocks until every task ends. The tasks share one static cancellation source.
 * The process's Exited handler cancels it, which ends the polling loops. The chart and transcript
 * readers then make one last read, so output written just before exit still gets sent. Chart rows
 * come from an XML convergence file: its header columns are mapped to UI tags, and each new data
 * line becomes one DataPacket.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

using Melmedex.SolutionMonitoring.ChartPackets;

namespace Melmedex.Asm.Services.Api.Solver
{
	/// <summary>
	/// Object responsible for Solver execution.
	/// </summary>
	public class MapdlSolver
	{
		/// <summary>
		/// Static, so it is shared by all instances; each Run replaces it, and both ProcessExited
		/// and Run's finally cancel whichever source is current at that moment.
		/// </summary>
		private static CancellationTokenSource _cancellationTokenSource;

		/// <summary>
		/// Input file read from the working directory; GetParameters takes the solver's
		/// command-line arguments from its second line.
		/// </summary>
		private string _remoteFile = "remote.dat";

		/// <summary>
		/// Holds the primary tracker ids whose chart reader has already made its extra pass after
		/// cancellation. Ids are added and never removed, so each id gets at most one such pass for
		/// the life of this instance.
		/// </summary>
		private readonly HashSet<int> ReadOneLastTime = new HashSet<int>();

		/// <summary>
		/// Raised with each error of the run.
		/// </summary>
		public event Action<string> ErrorSent;

		/// <summary>
		/// Raised with the overall percent done and the stage message.
		/// </summary>
		public event Action<double, string> ProgressSent;

		/// <summary>
		/// Raised with a chart's initial packet once the solver's convergence file appears.
		/// </summary>
		public event Action<InitialDataPacket> ChartInitialDataSent;

		/// <summary>
		/// Raised with each row of chart data.
		/// </summary>
		public event Action<DataPacket> ChartDataSent;

		/// <summary>
		/// Raised with what the solver's output file has grown by.
		/// </summary>
		public event Action<string> TranscriptDeltaSent;

		/// <summary>
		/// Runs solver.
		/// </summary>
		/// <param name="executablePath">Path to user's MELMEDEX executable.</param>
		/// <param name="jobName">Job Name passed to solver.</param>
		/// <param name="endTime">Solution End Time.</param>
		/// <param name="outputFile">Solver's output file.</param>
		/// <param name="initialPackets">Initial packets.</param>
		/// <param name="hasModal">Whether the solution has modal uncertainty.</param>
		/// <param name="solverDirectory">Path to the solver's working directory.</param>
		public async Task Run(string executablePath, string jobName, double endTime, string outputFile, List<InitialDataPacket> initialPackets, bool hasModal, string solverDirectory)
		{
			// The token is handed to every reader before the process starts, so a cancel from
			// ProcessExited reaches all of them.
			_cancellationTokenSource = new CancellationTokenSource();
			CancellationToken abortToken = _cancellationTokenSource.Token;

			// Goal: these threads' sole purpose is to parse solver's output and send information to UI, they have nothing to do with the solver application:
			// - One thread for progress-related information
			// - One thread for stdout (transcript) information
			// - Many threads - one per chart plot display (mostly open by default in Pre-Processing experience).

			List<Task> tasks = new List<Task>();
			tasks.Add(Task.Run(() => ReadProgressAndPublish(endTime, abortToken, hasModal, solverDirectory), abortToken));
			tasks.Add(Task.Run(() => ReadTranscriptAndPublish(outputFile, abortToken, solverDirectory), abortToken));
			foreach (var initPacket in initialPackets)
			{
				// initPacket is the foreach variable, which C# captures fresh on each iteration,
				// so each chart task gets its own packet.
				tasks.Add(Task.Run(() => ReadChartDataAndPublish(initPacket, jobName, abortToken, solverDirectory), abortToken));
			}

			try
			{
				// The process is started without waiting for it. Task.WaitAll then blocks the
				// calling thread until all readers stop, which normally happens after Exited
				// cancels the token.
				LaunchSolverProcess(executablePath, _remoteFile, solverDirectory);
				Task.WaitAll(tasks.ToArray());
			}
			catch (AggregateException ae)
			{
				// Cancelled tasks show up as TaskCanceledException and are ignored. The first
				// other exception is reported through ErrorSent and rethrown, so any later ones
				// are not looked at.
				foreach (Exception e in ae.Flatten().InnerExceptions)
				{
					if (!(e is TaskCanceledException))
					{
						SendError("Exception Type: " + e.GetType().Name + ", Error:" + e.Message);
						throw e;
					}
				}
			}
			finally
			{
				// If launching threw, the readers are still polling at this point; cancelling here
				// stops them.
				_cancellationTokenSource.Cancel();
				_cancellationTokenSource.Dispose();
			}
		}

		/// <summary>
		/// Reads the arguments, checks its inputs and starts the solver hidden, without a shell. It
		/// returns right after Start, and the exit is handled by ProcessExited.
		/// </summary>
		private void LaunchSolverProcess(string executablePath, string remoteFile, string workingDirectory)
		{
			string parameters = GetParameters(remoteFile, workingDirectory);
			if (string.IsNullOrEmpty(parameters))
			{
				throw new FileNotFoundException(remoteFile);
			}

			if (string.IsNullOrEmpty(executablePath))
			{
				throw new FileNotFoundException("apdl executable");
			}

			var psi = new ProcessStartInfo
			{
				FileName = executablePath,
				WorkingDirectory = workingDirectory,
				Arguments = parameters,
				ErrorDialog = false,
				UseShellExecute = false,
				CreateNoWindow = true,
				WindowStyle = ProcessWindowStyle.Hidden
			};

			// psi.EnvironmentVariables starts as a copy of this process's environment, and Add
			// throws on an existing key. The variables are therefore added only when they are not
			// already set.
			if (Environment.GetEnvironmentVariable("ANS_CMD_NODIAG") == null)
			{
				psi.EnvironmentVariables.Add("ANS_CMD_NODIAG", "TRUE");
			}
			if (Environment.GetEnvironmentVariable("ANS_NOTASKBAR_ICON") == null)
			{
				psi.EnvironmentVariables.Add("ANS_NOTASKBAR_ICON", "1");
			}

			var mapdlProc = new Process
			{
				StartInfo = psi,
				EnableRaisingEvents = true
			};
			// EnableRaisingEvents above must be true for Exited to fire.
			mapdlProc.Exited += ProcessExited;
			mapdlProc.Start();
		}

		/// <summary>
		/// Called when the solver exits. A nonzero exit code is reported as an error. The cancel
		/// happens in every case, which stops the readers and lets WaitAll in Run return.
		/// </summary>
		private void ProcessExited(object sender, EventArgs e)
		{
			var proc = sender as Process;
			if (proc != null && proc.ExitCode != 0)
			{
				SendError("Mapdl solving has failed.");
			}

			_cancellationTokenSource.Cancel();
		}

		/// <summary>
		/// Skips the first line and inspects the second. If the second line contains the marker,
		/// everything from character 20 onward is kept and trimmed; otherwise a single space is
		/// used. Either way the result is wrapped in spaces. For example, a 26-character line keeps
		/// its last 6 characters. If the file has fewer than two lines, inputLine is null and
		/// Contains throws.
		/// </summary>
		private string GetParameters(string remoteFile, string workingDirectory)
		{
			StreamReader srReadFile = new StreamReader(new FileStream(Path.Combine(workingDirectory, remoteFile), FileMode.Open, FileAccess.Read, FileShare.Read));
			_ = srReadFile.ReadLine(); // first line is blank
			var inputLine = srReadFile.ReadLine();
			srReadFile.Close();

			string submitCmdOption;
			if (!inputLine.Contains(@"MELMEDEX PARAMETERS"))
			{
				submitCmdOption = " ";
			}
			else
			{
				submitCmdOption = inputLine.Substring(20);
				submitCmdOption = submitCmdOption.Trim();
			}

			return string.Format(" {0} ", submitCmdOption);
		}

		/// <summary>
		/// Polls ds_file.stat every 250 ms until cancelled, and sends progress only while the file
		/// exists. When a parse fails, percentDone and stage keep their previous values, so the
		/// last good reading (or the starting values) is sent again.
		/// </summary>
		private void ReadProgressAndPublish(double endTime, CancellationToken token, bool hasModal, string workingDirectory)
		{
			try
			{
				ProgressParserUtilities.Initialize(0.0, endTime, hasModal);

				var percentDone = 50;
				var stage = 159;
				var currentStage = 0;
				var currentPercent = 0;

				var melmedexProgressFile = Path.Combine(workingDirectory, "ds_file.stat");
				while (!token.IsCancellationRequested)
				{
					if (token.IsCancellationRequested)
					{
						token.ThrowIfCancellationRequested();
					}


					// Read MELMEDEX Progress
					if (File.Exists(melmedexProgressFile))
					{
						// Both values are passed by ref and adopted only when the call reports
						// success.
						if (ProgressParserUtilities.GetMelmedexProgress(melmedexProgressFile, ref currentStage, ref currentPercent))
						{
							percentDone = currentPercent;
							stage = currentStage;
						}

						// SendProgress
						ProgressParserUtilities.Callback(percentDone, stage, out int overallDone, out string message);
						// Callback converts the stage-local percent and stage into an overall
						// percent and a message.
						SendProgress(overallDone, message);
					}

					// Wait
					Task.Delay(250).Wait(token);
				}
			}
			catch (Exception e)
			{
				// Cancellation surfaces as OperationCanceledException from Wait(token) or
				// ThrowIfCancellationRequested and is swallowed. Any other exception is reported
				// and ends progress reporting for the run.
				if (!(e is TaskCanceledException) && !(e is OperationCanceledException))
				{
					SendError("Exception Type: " + e.GetType().Name + ", Error:" + e.Message);
				}
			}
		}

		/// <summary>
		/// One instance runs per chart. It waits for &lt;jobName&gt;.gst, sends the chart's initial
		/// packet once the header parses, then repeatedly sends the rows that were not sent before.
		/// </summary>
		private void ReadChartDataAndPublish(InitialDataPacket userDefinedInitialPacket, string jobName, CancellationToken token, string workingDirectory)
		{
			try
			{
				// Wait for file to come into existence, if we're preempted before that no data to send.
				string fileName = jobName + ".gst";
				string gstFilePath = Path.Combine(workingDirectory, fileName);
				// Wait(token) throws when cancellation arrives mid-delay, which ends the task
				// quietly through the outer catch.
				while (!File.Exists(gstFilePath) && !token.IsCancellationRequested)
				{
					Task.Delay(150).Wait(token);
				}

				if (!File.Exists(gstFilePath) || token.IsCancellationRequested)
				{
					return; // no data to send
				}

				// The file may still be partly written: load it again until it is whole or the solver has exited.
				InitialDataPacket initDataPack = null;
				Dictionary<string, int> columnTagToIndex = null;
				// A truncated file throws XmlException, which is retried every 150 ms while the
				// token is live. Once the token is cancelled, the filter no longer matches, so the
				// exception reaches the outer catch and is reported as an error.
				while (initDataPack == null)
				{
					try
					{
						initDataPack = GetInitialDataPacket(gstFilePath, userDefinedInitialPacket, out columnTagToIndex);
					}
					catch (XmlException) when (!token.IsCancellationRequested)
					{
						Task.Delay(150).Wait();
					}
				}
				SendChartInitialData(initDataPack);

				// Counts the data lines already sent. GetDataPackets skips that many lines on each
				// reparse, and the counter advances once per packet sent.
				int lastReadRecords = 0;
				// Because of short-circuiting, ShouldReadOneLastTime is called only after
				// cancellation, and it returns true the first time for this id. For example, if
				// the solver exits during the delay, the next check allows one more read that
				// picks up its final rows, and the check after that ends the loop.
				while (!token.IsCancellationRequested || ShouldReadOneLastTime(initDataPack.PrimaryTrackerId))
				{
					foreach (DataPacket dataPacket in GetDataPacketsWithoutExceptions(gstFilePath, initDataPack, userDefinedInitialPacket.PrimaryTrackerId, columnTagToIndex, ref lastReadRecords))
					{
						SendChartData(dataPacket);
						lastReadRecords++;
					}

					// Wait() without the token, so the delay is not cut short and the final pass
					// still happens after it.
					Task.Delay(250).Wait();
				}
			}
			catch (Exception e)
			{
				if (!(e is TaskCanceledException) && !(e is OperationCanceledException))
				{
					SendError("Exception Type: " + e.GetType().Name + ", Error:" + e.Message);
				}
			}
		}

		/// <summary>
		/// Only a truncated file, detected by "Unexpected end of file" in the message, is
		/// swallowed. It returns an empty list, so nothing is sent, the counter is unchanged, and
		/// the same lines are read again at the next poll. Other XML errors are rethrown.
		/// </summary>
		private IEnumerable<DataPacket> GetDataPacketsWithoutExceptions(string fileName, InitialDataPacket initDataPack, int primaryTrackerId, Dictionary<string, int> columnNameToIdx, ref int previouslyReadLines)
		{
			try
			{
				return GetDataPackets(fileName, initDataPack, primaryTrackerId, columnNameToIdx, ref previouslyReadLines);
			}
			catch (XmlException xe)
			{
				if (xe.Message.Contains("Unexpected end of file"))
				{
					return new List<DataPacket>(); // read again at the next poll
				}

				throw xe;
			}
		}

		/// <summary>
		/// Copies every tracker instance into a fresh packet with one ChartDataSet. That set has a
		/// DataSet for each tracker except Cumulative iteration. The method then maps each header
		/// COLUMN's UI tag to its position.
		/// </summary>
		private InitialDataPacket GetInitialDataPacket(string fileName, InitialDataPacket userDefinedInitialPacket, out Dictionary<string, int> columnTagToIndex)
		{
			var trackerId = userDefinedInitialPacket.PrimaryTrackerId;
			// First() throws if the user packet has no chart data sets.
			var chartName = userDefinedInitialPacket.ChartDataSets.First().Identifier;
			var initialPacket = new InitialDataPacket
			{
				Solver = Constants.SolverName,
				Version = 1.1,
				PrimaryTrackerId = trackerId,
				Context = InitialDataPacketContext.ActiveSolution,
				NumberOfPostRecords = 0,
				Id = trackerId
			};

			List<TrackerInstance> trackerInstances = new List<TrackerInstance>();
			List<ChartDataSet> chartDataSets = new List<ChartDataSet>();

			ChartDataSet chartDataSetInstance = new ChartDataSet
			{
				Identifier = chartName,
				PrimaryTrackerId = trackerId
			};

			List<DataSet> dataSets = new List<DataSet>();
			foreach (var trackerInstance in userDefinedInitialPacket.TrackerInstances)
			{
				trackerInstances.Add(trackerInstance);
				// Don't need a Data Set containing Cumulative Iteration
				if (trackerInstance.Name != Constants.CumIter)
				{
					dataSets.Add(new DataSet()
					{
						Id = trackerInstance.Id
					});
				}
			}
			chartDataSetInstance.DataSets = dataSets;
			chartDataSets.Add(chartDataSetInstance);

			initialPacket.ChartDataSets = chartDataSets;
			initialPacket.TrackerInstances = trackerInstances;

			columnTagToIndex = new Dictionary<string, int>();
			var xmlDoc = new XmlDocument();
			// With no resolver, loading fetches no external resources.
			xmlDoc.XmlResolver = null;
			// FileShare.ReadWrite allows opening the file while the solver still has it open for
			// writing.
			using (var reader = new StreamReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				xmlDoc.Load(reader);
			}
			if (xmlDoc.DocumentElement != null)
			{
				XmlNodeList columnTagsNodes = xmlDoc.DocumentElement.SelectNodes("/SOLUTION/LOADSTEPDATA/HEADER/COLUMN");
				int count = 0;
				foreach (XmlNode columnTagsNode in columnTagsNodes)
				{
					count++;
					var columnTagText = columnTagsNode.InnerText;
					var chartTag = GetChartUITag(columnTagText);
					// Positions start at 1: the first column maps to 1, and entries[1] is read for
					// it. This lines up when a data line begins with whitespace, because the split
					// then gives an empty entry at 0. Two headers that map to the same tag make
					// Add throw ArgumentException, which is reported as an error.
					columnTagToIndex.Add(chartTag, count);
				}
			}
			return initialPacket;
		}

		private string GetChartUITag(string tagFromFile)
		{
			return BuildUITag(tagFromFile);
		}

		/// <summary>
		/// Converts raw header text into the UI tags used as tracker names and Constants keys.
		/// Checks run top to bottom and the first match wins. Some checks use Contains and some use
		/// exact equality, so "Node with Max DOF Incr" matches only its own exact branch. Unmatched
		/// text is returned unchanged; for example, Constants.TIME finds a time column only if its
		/// header is exactly "Time".
		/// </summary>
		private string BuildUITag(string tagFromFile)
		{
			if (tagFromFile.Contains(@"Load Step"))
			{
				return @"Load step";
			}
			else if (tagFromFile == @"Sub-step")
			{
				return @"Sub step";
			}
			else if (tagFromFile.Contains(@"Cum Iter"))
			{
				return @"Cumulative iteration";
			}
			else if (tagFromFile.Contains(@"Time Incr"))
			{
				return @"Time increment";
			}
			else if (tagFromFile.Contains(@"LFRAC"))
			{
				return @"Solution progression";
			}
			else if (tagFromFile.Contains(@"TARGET"))
			{
				return @"Target";
			}
			else if (tagFromFile.Contains(@"HEATCRIT"))
			{
				return @"Heat criterion";
			}
			else if (tagFromFile.Contains(@"HEAT L2 "))
			{
				return @"Heat convergence absolute";
			}
			else if (tagFromFile.Contains(@"HNORM"))
			{
				return @"Heat convergence";
			}
			else if (tagFromFile.Contains(@"TEMPCRIT"))
			{
				return @"Temperature criterion";
			}
			else if (tagFromFile.Contains(@"TEMP L2"))
			{
				return @"Temperature convergence absolute";
			}
			else if (tagFromFile.Contains(@"TNORM"))
			{
				return @"Temperature convergence";
			}
			else if (tagFromFile.Contains(@"AMPSCRIT"))
			{
				return @"Current criterion";
			}
			else if (tagFromFile.Contains(@"AMPS L2 "))
			{
				return @"Current convergence absolute";
			}
			else if (tagFromFile.Contains(@"CNORM"))
			{
				return @"Current convergence";
			}
			else if (tagFromFile.Contains(@"VOLTCRIT"))
			{
				return @"Voltage criterion";
			}
			else if (tagFromFile.Contains(@"VOLT L2"))
			{
				return @"Voltage convergence absolute";
			}
			else if (tagFromFile.Contains(@"VNORM"))
			{
				return @"Voltage convergence";
			}
			else if (tagFromFile.Contains(@"F   CRIT"))
			{
				return @"Force criterion";
			}
			else if (tagFromFile.Contains(@"F    L2 "))
			{
				return @"Force convergence absolute";
			}
			else if (tagFromFile.Contains(@"FNORM"))
			{
				return @"Force convergence";
			}
			else if (tagFromFile.Contains(@"U   CRIT"))
			{
				return @"Displacement criterion";
			}
			else if (tagFromFile.Contains(@"U    INF"))
			{
				return @"Displacement convergence absolute";
			}
			else if (tagFromFile.Contains(@"UNORM"))
			{
				return @"Displacement convergence";
			}
			else if (tagFromFile.Contains(@"M   CRIT"))
			{
				return @"Moment criterion";
			}
			else if (tagFromFile.Contains(@"M    L2"))
			{
				return @"Moment convergence absolute";
			}
			else if (tagFromFile.Contains(@"MNORM"))
			{
				return @"Moment convergence";
			}
			else if (tagFromFile.Contains(@"ROT CRIT"))
			{
				return @"Rotation criterion";
			}
			else if (tagFromFile.Contains(@"ROT L2"))
			{
				return @"Rotation convergence absolute";
			}
			else if (tagFromFile.Contains(@"RNORM"))
			{
				return @"Rotation convergence";
			}
			else if (tagFromFile == @"Max DOF Incr")
			{
				return @"Maximum degree of freedom increment";
			}
			else if (tagFromFile == @"Node with Max DOF Incr")
			{
				return @"Node with maximum degree of freedom increment";
			}
			else if (tagFromFile == @"DOF with Max DOF Incr")
			{
				return @"DOF with maximum degree of freedom increment";
			}
			else if (tagFromFile.Contains(@"Line Search Parameter"))
			{
				return @"Line search parameter";
			}

			return tagFromFile;
		}

		/// <summary>
		/// Reparses the whole file on each poll. It counts data lines across every COLDATA node in
		/// order, skips the first previouslyReadLines of them, and builds one packet per remaining
		/// line. previouslyReadLines itself is not changed here.
		/// </summary>
		private IEnumerable<DataPacket> GetDataPackets(string fileName, InitialDataPacket initDataPack, int primaryTrackerId, Dictionary<string, int> columnNameToIdx, ref int previouslyReadLines)
		{
			var dataPackets = new List<DataPacket>();
			var xmlDoc = new XmlDocument();
			xmlDoc.XmlResolver = null;
			using (var reader = new StreamReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
			{
				xmlDoc.Load(reader);
			}
			if (xmlDoc.DocumentElement != null)
			{
				XmlNodeList colDataNodes = xmlDoc.DocumentElement.SelectNodes("/SOLUTION/LOADSTEPDATA/COLDATA");
				int currentlyReadLines = 0;
				foreach (XmlNode colDataNode in colDataNodes)
				{
					// Splits on the platform newline and drops empty entries, so blank lines are
					// not counted toward the skip total.
					var lines = colDataNode.InnerText.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
					foreach (string line in lines)
					{
						if (currentlyReadLines < previouslyReadLines)
						{
							currentlyReadLines++;
							continue;
						}

						var setOfData = new List<DataPacketPair>();

						// get data entries
						var entries = Regex.Replace(line, @"\s+", " ").Split(' ');

						// Each tracker gets one pair. Its value stays at the default when the
						// needed columns are missing or do not parse.
						foreach (var tracker in initDataPack.TrackerInstances)
						{
							var tag = tracker.Name;
							var packetPair = new DataPacketPair();
							packetPair.Id = tracker.Id;

							// With NumberOfStep at 1, solution progression equals the time value;
							// for example, a time entry of "0.25" gives 0.25. With no time column,
							// every row gets 1.0.
							if (tag.Equals(Constants.LFRAC))
							{
								if (columnNameToIdx.TryGetValue(Constants.TIME, out int tagIndex))
								{
									if (double.TryParse(entries[tagIndex], NumberStyles.Any, CultureInfo.InvariantCulture, out double outValue))
									{
										packetPair.Value = outValue / Constants.NumberOfStep;
									}
								}
								else
								{
									packetPair.Value = 1.0 / Constants.NumberOfStep;
								}
							}
							else if (tag.Equals(Constants.TARGET))
							{
								// Target is the constant 1.0 on every row.
								packetPair.Value = 1.0 / Constants.NumberOfStep;
							}
							else if (tag.Equals(Constants.CNORM))
							{
								// Convergence is the absolute column divided by the criterion
								// column; for example, 2.0e-3 / 1.0e-3 gives 2.0. Both columns
								// must be present, or the value stays unset.
								if (columnNameToIdx.TryGetValue(Constants.AMPSL2, out int tagIndexL2) && columnNameToIdx.TryGetValue(Constants.AMPSCRIT, out int tagIndexCrit))
								{
									packetPair.Value = GetConvergenceValue(entries, tagIndexL2, tagIndexCrit);
								}
							}
							else if (tag.Equals(Constants.VNORM))
							{
								if (columnNameToIdx.TryGetValue(Constants.VOLTL2, out int tagIndexL2) && columnNameToIdx.TryGetValue(Constants.VOLTCRIT, out int tagIndexCrit))
								{
									packetPair.Value = GetConvergenceValue(entries, tagIndexL2, tagIndexCrit);
								}
							}
							else if (tag.Equals(Constants.FNORM))
							{
								if (columnNameToIdx.TryGetValue(Constants.FL2, out int tagIndexL2) && columnNameToIdx.TryGetValue(Constants.FCRIT, out int tagIndexCrit))
								{
									packetPair.Value = GetConvergenceValue(entries, tagIndexL2, tagIndexCrit);
								}
							}
							else if (tag.Equals(Constants.DNORM))
							{
								if (columnNameToIdx.TryGetValue(Constants.UINF, out int tagIndexL2) && columnNameToIdx.TryGetValue(Constants.UCRIT, out int tagIndexCrit))
								{
									packetPair.Value = GetConvergenceValue(entries, tagIndexL2, tagIndexCrit);
								}
							}
							else if (tag.Equals(Constants.HNORM))
							{
								if (columnNameToIdx.TryGetValue(Constants.HEATL2, out int tagIndexL2) && columnNameToIdx.TryGetValue(Constants.HEATCRIT, out int tagIndexCrit))
								{
									packetPair.Value = GetConvergenceValue(entries, tagIndexL2, tagIndexCrit);
								}
							}
							else if (tag.Equals(Constants.TNORM))
							{
								if (columnNameToIdx.TryGetValue(Constants.TEMPL2, out int tagIndexL2) && columnNameToIdx.TryGetValue(Constants.TEMPCRIT, out int tagIndexCrit))
								{
									packetPair.Value = GetConvergenceValue(entries, tagIndexL2, tagIndexCrit);
								}
							}
							else if (tag.Equals(Constants.MNORM))
							{
								if (columnNameToIdx.TryGetValue(Constants.ML2, out int tagIndexL2) && columnNameToIdx.TryGetValue(Constants.MCRIT, out int tagIndexCrit))
								{
									packetPair.Value = GetConvergenceValue(entries, tagIndexL2, tagIndexCrit);
								}
							}
							else if (tag.Equals(Constants.RNORM))
							{
								if (columnNameToIdx.TryGetValue(Constants.ROTL2, out int tagIndexL2) && columnNameToIdx.TryGetValue(Constants.ROTCRIT, out int tagIndexCrit))
								{
									packetPair.Value = GetConvergenceValue(entries, tagIndexL2, tagIndexCrit);
								}
							}
							else if (columnNameToIdx.TryGetValue(tag, out int tagIndex) && double.TryParse(entries[tagIndex], NumberStyles.Any, CultureInfo.InvariantCulture, out double outValue))
							{
								packetPair.Value = outValue;
							}

							setOfData.Add(packetPair);
						}

						// The list is empty only when the packet has no trackers, in which case no
						// packet is sent.
						if (setOfData.Any())
						{
							var data = new List<List<DataPacketPair>> { setOfData };
							var dataPacket = new DataPacket
							{
								Id = primaryTrackerId,
								Solver = Constants.SolverName,
								Version = 1.0,
								Data = data
							};

							dataPackets.Add(dataPacket);
						}
					}
				}
			}

			return dataPackets;
		}

		/// <summary>
		/// Returns null if either entry fails to parse. Division follows double rules and does not
		/// throw: a zero criterion gives infinity, and 0/0 gives NaN.
		/// </summary>
		private double? GetConvergenceValue(string[] entries, int idx1, int idx2)
		{
			if (double.TryParse(entries[idx1], NumberStyles.Any, CultureInfo.InvariantCulture, out double val1)
					&& double.TryParse(entries[idx2], NumberStyles.Any, CultureInfo.InvariantCulture, out double val2))
			{
				return val1 / val2;
			}

			return null;
		}

		/// <summary>
		/// Returns true only on the first call for a given id, then false on every later call.
		/// </summary>
		private bool ShouldReadOneLastTime(int primaryTrackerId)
		{
			if (!ReadOneLastTime.Contains(primaryTrackerId))
			{
				ReadOneLastTime.Add(primaryTrackerId);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Deletes any output file left from before, so the wait ends only when this run creates
		/// the file. It then reads from the last offset to the end every 250 ms and sends what it
		/// reads, including an empty string when nothing was added.
		/// </summary>
		private void ReadTranscriptAndPublish(string outputFile, CancellationToken token, string workingDirectory)
		{
			long previousPointerPosition = 0;

			try
			{
				if (File.Exists(Path.Combine(workingDirectory, outputFile)))
				{
					File.Delete(Path.Combine(workingDirectory, outputFile));
				}

				while (!File.Exists(Path.Combine(workingDirectory, outputFile)) && !token.IsCancellationRequested)
				{
					Task.Delay(250).Wait(token);
				}

				if (!File.Exists(Path.Combine(workingDirectory, outputFile)) || token.IsCancellationRequested)
				{
					return; //there is nothing to send
				}

				string output = string.Empty;

				while (!token.IsCancellationRequested)
				{
					using (FileStream fs = new FileStream(Path.Combine(workingDirectory, outputFile), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						using (StreamReader sr = new StreamReader(fs))
						{
							// Moves the base stream and discards the reader's buffer so reading
							// starts at the saved offset. After ReadToEnd, fs.Position is the
							// offset just past the consumed bytes.
							sr.BaseStream.Position = previousPointerPosition;
							sr.DiscardBufferedData();

							output = sr.ReadToEnd();
							previousPointerPosition = fs.Position;
						}
					}

					SendTranscriptDelta(output);

					Task.Delay(250).Wait(token);

					if(token.IsCancellationRequested)
					{
						token.ThrowIfCancellationRequested();
					}
				}
			}
			catch (Exception e)
			{
				// Errors other than cancellation are reported with their message only. On
				// cancellation, the rest of the file is sent from the last saved offset, which is
				// why previousPointerPosition is declared outside the try.
				if(!(e is TaskCanceledException) && !(e is OperationCanceledException))
				{
					SendError(e.Message);
				}
				else
				{
					ReadLastTranscript(previousPointerPosition, Path.Combine(workingDirectory, outputFile));
				}
			}
		}

		/// <summary>
		/// Waits 500 ms, then sends everything from filePosition to the end, provided the file
		/// still exists.
		/// </summary>
		private void ReadLastTranscript(long filePosition, string filePath)
		{
			Task.Delay(500).Wait(); // this cause there is a small lag between getting the cancellation request and sending in the last part of the output

			if (File.Exists(filePath))
			{
				using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					using (StreamReader sr = new StreamReader(fs))
					{
						sr.BaseStream.Position = filePosition;
						sr.DiscardBufferedData();

						string output = sr.ReadToEnd();
						SendTranscriptDelta(output);
					}
				}
			}
		}

		/// <summary>
		/// The events are raised from the reader tasks' thread-pool threads, so handlers can run
		/// concurrently for different readers and off any UI thread.
		/// </summary>
		private void SendError(string error)
		{
			ErrorSent?.Invoke(error);
		}

		private void SendProgress(double percentDone, string message)
		{
			ProgressSent?.Invoke(percentDone, message);
		}

		private void SendChartInitialData(InitialDataPacket initialDataPacket)
		{
			ChartInitialDataSent?.Invoke(initialDataPacket);
		}

		private void SendChartData(DataPacket dataPacket)
		{
			ChartDataSent?.Invoke(dataPacket);
		}

		private void SendTranscriptDelta(string transcriptDelta)
		{
			TranscriptDeltaSent?.Invoke(transcriptDelta);
		}
	}

	/// <summary>
	/// These strings must equal BuildUITag's outputs. They serve both as tracker names and as keys
	/// into the column map; for example, a Force convergence tracker reads the Force convergence
	/// absolute and Force criterion columns.
	/// </summary>
	internal class Constants
	{
		public const string SolverName = "Mapdl";

		public const string Iteration = "Iteration";
		public const string TARGET = "Target";
		public const string TIME = "Time";
		public const string LFRAC = "Solution progression";
		public const string CumIter = "Cumulative iteration";
		public const string AMPSCRIT = "Current criterion";
		public const string AMPSL2 = "Current convergence absolute";
		public const string CNORM = "Current convergence";
		public const string FCRIT = "Force criterion";
		public const string FL2 = "Force convergence absolute";
		public const string FNORM = "Force convergence";
		public const string HEATCRIT = "Heat criterion";
		public const string HEATL2 = "Heat convergence absolute";
		public const string HNORM = "Heat convergence";
		public const string UCRIT = "Displacement criterion";
		public const string UINF = "Displacement convergence absolute";
		public const string DNORM = "Displacement convergence";
		public const string TEMPCRIT = "Temperature criterion";
		public const string TEMPL2 = "Temperature convergence absolute";
		public const string TNORM = "Temperature convergence";
		public const string VOLTCRIT = "Voltage criterion";
		public const string VOLTL2 = "Voltage convergence absolute";
		public const string VNORM = "Voltage convergence";
		public const string MCRIT = "Moment criterion";
		public const string ML2 = "Moment convergence absolute";
		public const string MNORM = "Moment convergence";
		public const string ROTCRIT = "Rotation criterion";
		public const string ROTL2 = "Rotation convergence absolute";
		public const string RNORM = "Rotation convergence";

		/// <summary>
		/// Divisor for solution progression; at 1, the time value is used as it stands.
		/// </summary>
		public const int NumberOfStep = 1;
	}
}
