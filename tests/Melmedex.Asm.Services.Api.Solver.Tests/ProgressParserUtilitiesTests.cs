/*
 * Checks the static parsing helpers of ProgressParserUtilities against one-line progress files,
 * each written in a new temporary folder. GetMelmedexProgress is tested for which lines it accepts
 * and the stage and percent it yields. GetCurrentProgressTime is tested for reading the third
 * field. Callback is tested for the overall percent and message it gives once Initialize has set
 * the end time and modal flag; each Callback test calls Initialize first, because that state is
 * shared and static.
 */
using System.IO;
using Xunit;

// ProgressParserUtilities keeps static state that MapdlSolver.Run also sets.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melmedex.Asm.Services.Api.Solver.Tests
{
    /// <summary>
    /// Reads progress files that each test writes in a temporary folder.
    /// </summary>
    public class ProgressParserUtilitiesTests
    {
        private static string WriteProgressFile(string line)
        {
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "ds_file.stat");
            // A null line writes no file, so the returned path names a file that does not exist.
            if (line != null)
            {
                File.WriteAllText(path, line + "\n");
            }
            return path;
        }

        /// <summary>
        /// Accepted lines need three fields and a known code, and a leading space is allowed. Codes
        /// 6 and 99, a two-field line and a missing file are all rejected.
        /// </summary>
        [Theory]
        [InlineData("10 50 0.5", true, ApiUtilities.ProgressStage.SolvingMathematicalModel, 50)]
        [InlineData("47  5  0.0", true, ApiUtilities.ProgressStage.ApplicationLinearization, 20)]
        [InlineData(" 10 50 0.5", true, ApiUtilities.ProgressStage.SolvingMathematicalModel, 50)]
        [InlineData("6 50 0.5", false, null, 0)]
        [InlineData("10 50", false, null, 0)]
        [InlineData("99 50 0.5", false, null, 0)]
        [InlineData(null, false, null, 0)]
        public void GetMelmedexProgressReadsTheStageAndPercentOfAnAcceptedCode(string line, bool accepted, ApiUtilities.ProgressStage? expectedStage, int expectedPercent)
        {
            // Starts at -1, so the assertion below also checks that a rejected line leaves the
            // stage unchanged.
            int stage = -1;
            int percent = 0;

            Assert.Equal(accepted, ProgressParserUtilities.GetMelmedexProgress(WriteProgressFile(line), ref stage, ref percent));
            Assert.Equal(expectedStage.HasValue ? (int)expectedStage : -1, stage);
            // Percent is checked only for accepted lines.
            if (accepted)
            {
                Assert.Equal(expectedPercent, percent);
            }
        }

        [Fact]
        public void GetCurrentProgressTimeReadsTheThirdFieldAndZeroWithoutAFile()
        {
            Assert.Equal(2.25, ProgressParserUtilities.GetCurrentProgressTime(WriteProgressFile("10 40 2.25")));
            // A missing file reads as time 0.
            Assert.Equal(0, ProgressParserUtilities.GetCurrentProgressTime(WriteProgressFile(null)));
        }

        [Fact]
        public void CallbackScalesTheStagePercentBySolutionTimeAgainstTheEndTime()
        {
            int stage = 0;
            int percent = 0;
            // End time 2.0, non-modal.
            ProgressParserUtilities.Initialize(0.0, 2.0, false);

            ProgressParserUtilities.GetMelmedexProgress(WriteProgressFile("10 50 1.0"), ref stage, ref percent);
            ProgressParserUtilities.Callback(percent, stage, out int overall, out string message);
            // At time 1.0, half the end time, a 50% stage gives 32 overall.
            Assert.Equal(32, overall);
            Assert.Equal("\nSolving the mathematical model...50%", message);

            // A later time starts the next span where the prior one ended.
            ProgressParserUtilities.GetMelmedexProgress(WriteProgressFile("10 50 2.0"), ref stage, ref percent);
            ProgressParserUtilities.Callback(percent, stage, out overall, out message);
            // At time 2.0 the same 50% stage gives 82.
            Assert.Equal(82, overall);
        }

        [Fact]
        public void CallbackWithoutAnEndTimeGivesTheModalStagePercentUnscaled()
        {
            // An end time of -1 with modal set.
            ProgressParserUtilities.Initialize(0.0, -1, true);

            ProgressParserUtilities.Callback(50, (int)ApiUtilities.ProgressStage.ModeExtraction, out int overall, out string message);

            // With no end time, 50% of mode extraction gives 45 overall.
            Assert.Equal(45, overall);
            Assert.Equal("\nMode extraction...50%", message);
        }
    }
}
