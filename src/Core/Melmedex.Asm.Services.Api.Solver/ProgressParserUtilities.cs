using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

/// @addtogroup Melmedex_Asm_Services_Api_Solver_Internal
/// @{
namespace Melmedex.Asm.Services.Api.Solver
{
    /// <summary>
    /// Provides functions to manage the logic behind the progress parser.
    /// </summary>
    public static class ProgressParserUtilities
    {
        /// <summary>
        /// Initialize the static members of the class.
        /// </summary>
        /// <param name="startTime"> The value indicating which part of the progress the run will start on. </param>
        /// <param name="endTime"> The value indicating where in the progress the run will end. </param>
        /// <param name="hasModal"> A bool value indicating whether it is a modal simulation or not. </param>
        public static void Initialize(double startTime, double endTime, bool hasModal)
        {
            // All state is static and shared by every run in the process, so this must be called
            // before each run. Seeding the prior and current time with the end time means the
            // first progress time parsed at or below the end time does not move the start time.
            _sProgressStartTime = startTime;
            _sProgressEndTime = endTime;
            _sProgressPriorCurrTime = endTime;
            _sProgressCurrTime = endTime;
            _hasModal = hasModal;
        }

        /// <summary>
        /// Gets the split string array that contains current progress information from the specified file.
        /// </summary>
        /// <param name="filePath"> The specified file path. </param>
        /// <returns> The string content of progress file. </returns>
        public static string[] GetProgressPieces(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return null;
            }

            string strLine = null;
            try
            {
                // Only the first line of the file is read. Failing to open or read it, for example
                // while the file is being written, returns null instead of throwing.
                StreamReader streamReader = new StreamReader(new FileStream(filePath, FileMode.Open, FileAccess.Read));
                strLine = streamReader.ReadLine();
                streamReader.Close();
            }
            catch (Exception)
            {
                return null;
            }

            if (strLine == null)
            {
                return null;
            }

            // Runs of two or more whitespace characters become one space, so the split yields no
            // empty tokens between columns.
            strLine = Regex.Replace(strLine.Trim(), @"\s{2,}", " ");
            string[] parts = strLine.Split(' ');

            // Callers read token 2, so a line with fewer than three tokens counts as unreadable.
            return parts.Length < 3 ? null : parts;
        }

        /// <summary>
        /// Gets current time from the progress file.
        /// </summary>
        /// <param name="filePath"> The full path of progress file.</param>
        /// <returns> If succeed it returns the current real solution time otherwise return 0.</returns>
        public static double GetCurrentProgressTime(string filePath)
        {
            string[] parts = GetProgressPieces(filePath);
            double currTime = 0;
            
            if (parts != null)
            {
                // The invariant culture makes '.' the decimal separator whatever the machine
                // locale. A non-numeric token still throws.
                currTime = Double.Parse(parts[2], CultureInfo.InvariantCulture);
            }

            return currTime;
        }

        /// <summary>
        /// Gets the progress state and the current progress information from the specified file.
        /// </summary>
        /// <param name="filePath"> The full path of the file to be parsed. </param>
        /// <param name="stage"> The progress state (output parameter). </param>
        /// <param name="pcent"> The current progress information (output parameter). </param>
        /// <returns> Returns true if the current progress state is accepted otherwise it returns false. </returns>
        public static bool GetMelmedexProgress(string filePath, ref int stage, ref int pcent)
        {
            string[] parts = GetProgressPieces(filePath);
            if (parts == null)
                return false;
            // These parse with the current culture, and format errors propagate to the caller.
            int statusType = Int32.Parse(parts[0]);
            int pct = Int32.Parse(parts[1]);
            double currTime = Double.Parse(parts[2], CultureInfo.InvariantCulture);

            // The percent is written even when the code is rejected, but the stage is left
            // unchanged then.
            pcent = pct;

            // Code 6 and any unlisted code return false.
            bool status = false;

            switch (statusType)
            {
                case 4:
                    stage = (int)ApiUtilities.ProgressStage.ApplicationLinearization;
                    status = true;
                    break;
                case 5:
                    stage = (int)ApiUtilities.ProgressStage.ApplicationLinearization;
                    status = true;
                    break;
                case 6:
                    status = false;
                    break;
                case 10:
                    stage = (int)ApiUtilities.ProgressStage.SolvingMathematicalModel;
                    status = true;
                    break;
                case 11:
                    stage = (int)ApiUtilities.ProgressStage.ModeExtraction;
                    status = true;
                    break;
                case 15:
                    stage = (int)ApiUtilities.ProgressStage.ModalSolutionExpansion;
                    status = true;
                    break;
                case 16:
                    stage = (int)ApiUtilities.ProgressStage.HarmonicSolutionExpansion;
                    status = true;
                    break;
                case 17:
                    stage = (int)ApiUtilities.ProgressStage.HarmonicMSUPSolution;
                    status = true;
                    break;
                case 47:
                    // This code overrides the reported percent with a fixed value.
                    pcent = 20;
                    stage = (int)ApiUtilities.ProgressStage.ApplicationLinearization;
                    status = true;
                    break;
                case 7:
                    stage = (int)ApiUtilities.ProgressStage.WritingResults;
                    status = true;
                    break;
                case 14:
                    stage = (int)ApiUtilities.ProgressStage.FractureCalculations;
                    status = true;
                    break;
                case 2:
                    stage = (int)ApiUtilities.ProgressStage.WritingResults;
                    pcent = 30;
                    status = true;
                    break;
                case 82:
                    stage = (int)ApiUtilities.ProgressStage.BuildupCalculation;
                    status = true;
                    break;
                case 83:
                    stage = (int)ApiUtilities.ProgressStage.CooldownCalculation;
                    status = true;
                    break;
            }

            // Only accepted codes update the current time that the callback scales against.
            if (status)
            {
                _sProgressCurrTime = currTime;
            }

            return status;
        }

        /// <summary>
        /// The callback function.
        /// </summary>
        /// <param name="stagePercent"> Current progress value in the current progress state. </param>
        /// <param name="stageId"> Current progress state. </param>
        /// <param name="amkPercent"> Current progress value in local scope. </param>
        /// <param name="message"> Progress message corresponding to the current progress state. </param>
        public static void Callback(int stagePercent, int stageId, out int amkPercent, out string message)
        {
            amkPercent = 0;
            message = string.Empty;

            // A stage id matching no branch leaves amkPercent at 0 and the message empty before
            // the time scaling below.
            if ((int)ApiUtilities.ProgressStage.WritingInputFile == stageId)
            {
                message = "Writing input file...";
                // Adding 0.5 before the int cast rounds half up for non-negative input, so this
                // stage maps 0..100 onto 0..8; 50 gives 4.
                amkPercent = (int)(stagePercent * 0.08 + 0.5);
            }
            else if ((int)ApiUtilities.ProgressStage.PrePartitioning == stageId)
            {
                message = "Reading the mathematical model...";
                amkPercent = 10;
            }
            else if ((int)ApiUtilities.ProgressStage.ApplicationLinearization == stageId)
            {
                message = "Preparing the mathematical model...";
                // A modal run gives this stage the band 10..20, otherwise 10..40.
                if (_hasModal == true)
                {
                    amkPercent = 10 + (int)(stagePercent * 0.1 + 0.5);
                }
                else
                {
                    amkPercent = 10 + (int)(stagePercent * 0.3 + 0.5);
                }
            }
            else if ((int)ApiUtilities.ProgressStage.InitialContactCalculations == stageId)
            {
                message = "Initial Contact Calculations";
                amkPercent = 10 + (int)(stagePercent * 0.7 + 0.5);
            }
            else if ((int)ApiUtilities.ProgressStage.SolvingMathematicalModel == stageId)
            {
                message = "Solving the mathematical model...";
                amkPercent = 40 + (int)(stagePercent * 0.5 + 0.5);
            }
            else if ((int)ApiUtilities.ProgressStage.ModeExtraction == stageId)
            {
                message = "Mode extraction...";
                if (_hasModal == true)
                {
                    amkPercent = 20 + (int)(stagePercent * 0.5 + 0.5);
                }
                else
                {
                    amkPercent = 20 + (int)(stagePercent * 0.1 + 0.5);
                }
            }
            else if ((int)ApiUtilities.ProgressStage.ModalSolutionExpansion == stageId)
            {
                message = "Modal solution expansion...";
                if (_hasModal == true)
                {
                    amkPercent = 70 + (int)(stagePercent * 0.3 + 0.5);
                }
                else
                {
                    amkPercent = 30 + (int)(stagePercent * 0.1 + 0.5);
                }
            }
            else if ((int)ApiUtilities.ProgressStage.HarmonicMSUPSolution == stageId)
            {
                message = "Harmonic MSUP solution ...";
                amkPercent = 40 + (int)(stagePercent * 0.1 + 0.5);
            }
            else if ((int)ApiUtilities.ProgressStage.HarmonicSolutionExpansion == stageId)
            {
                message = "Harmonic solution expansion...";
                amkPercent = 50 + (int)(stagePercent * 0.5 + 0.5);
            }
            else if ((int)ApiUtilities.ProgressStage.WritingResults == stageId)
            {
                message = "Writing Results...";
                amkPercent = 90 + (int)(stagePercent * 0.1 + 0.5);
            }
            else if ((int)ApiUtilities.ProgressStage.LoadingMemoryMode == stageId)
            {
                message = "Loading Memory mode...";
                amkPercent = 90 + (int)(stagePercent * 0.1 + 0.5);
            }
            else if ((int)ApiUtilities.ProgressStage.SolvingRemotely == stageId)
            {
                message = "Solving remotely...";
                amkPercent = 50 + (int)(stagePercent * 0.5 + 0.5);
            }
            else if ((int)ApiUtilities.ProgressStage.ResumingCAERep == stageId)
            {
                message = "Resuming CAERep...";
                amkPercent = (int)(stagePercent * 0.1 + 0.5);
            }
            else if ((int)ApiUtilities.ProgressStage.FractureCalculations == stageId)
            {
                message = "Calculating Fracture results...";
                amkPercent = 70 + (int)(stagePercent * 0.2 + 0.5);
            }
            else if ((int)ApiUtilities.ProgressStage.BuildupCalculation == stageId)
            {
                message = "Calculating the build up...";
                amkPercent = 10 + (int)(stagePercent * 0.7 + 0.5);
                // The build end time is captured only when the stage reports exactly 100.
                if (100 == stagePercent)
                {
                    _timeAtEndOfBuild = _sProgressCurrTime;
                }
            }
            else if ((int)ApiUtilities.ProgressStage.CooldownCalculation == stageId)
            {
                message = "Calculating the cooldown...";
                if (_numAMSteps == 2)
                {
                    amkPercent = 80 + (int)(stagePercent * 0.2 + 0.5);
                }
                else
                {
                    amkPercent = 80 + (int)(stagePercent * 0.1 + 0.5);
                }
                if (100 == stagePercent)
                {
                    _timeAtEndOfCooldown = _sProgressCurrTime;
                }
            }

            // Once a cooldown end time has been recorded, this branch replaces the time-based
            // scaling below. It changes amkPercent only when there are more than two steps.
            if (_timeAtEndOfCooldown > 0)
            {
                if (_numAMSteps > 2)
                {
                    double numerator = (_numAMSteps - 2) * (_timeAtEndOfCooldown - _timeAtEndOfBuild);
                    double afterBuildAndCooldown = (_sProgressCurrTime - _timeAtEndOfCooldown) / numerator;
                    // The message then shows the unscaled overall percent instead of the stage
                    // percent.
                    stagePercent = amkPercent;
                    // With 4 steps, build end 10, cooldown end 20, current 30 and amkPercent 80,
                    // the fraction is 10 / 20 = 0.5 and the result is 90 + (int)(4.0 + 0.5) = 94.
                    amkPercent = 90 + (int)(afterBuildAndCooldown * amkPercent * 0.1 + 0.5);
                }
            }
            else if (-1 != _sProgressEndTime)
            {
                // Whenever the current time advances past the last seen time, the start moves to
                // that last seen time.
                if (_sProgressCurrTime > _sProgressPriorCurrTime)
                {
                    _sProgressStartTime = _sProgressPriorCurrTime;
                }
                _sProgressPriorCurrTime = _sProgressCurrTime;

                // The percent keeps the share already covered by the start time and adds this
                // span's share of amkPercent. With start 2, end 10, current 4 and amkPercent 50,
                // that is 20 + 0.2 * 50 = 30.
                double progTerm = (_sProgressCurrTime - _sProgressStartTime) / _sProgressEndTime;
                double pc = (_sProgressStartTime / _sProgressEndTime * 100) + progTerm * amkPercent;
                // Here the cast truncates rather than rounds.
                amkPercent = (int)pc;
            }

            // The message starts with a newline and ends with the stage percent followed by '%'.
            message = ("\n" + message) + stagePercent.ToString() + "%";
        }

        /// <summary>
        /// Used to store the value indicating which part of the progress the run will start on.
        /// </summary>
        private static double _sProgressStartTime = 0;

        /// <summary>
        /// Used to store the value indicating where in the progress the run will end.
        /// </summary>
        private static double _sProgressEndTime = -1;

        /// <summary>
        /// Used to store the value indicating the time at the end of last parsed progress file.
        /// </summary>
        private static double _sProgressPriorCurrTime = 0;

        /// <summary>
        /// Used to store the value indicating the time at the end of currently parsed progress file.
        /// </summary>
        private static double _sProgressCurrTime = 0;

        /// <summary>
        /// Used to store the value indicating the time at the end of the buildup.
        /// </summary>
        private static double _timeAtEndOfBuild = 0;

        /// <summary>
        /// Used to store the value indicating the time at the end of the cooldown.
        /// </summary>
        private static double _timeAtEndOfCooldown = 0;

        /// <summary>
        /// Used to store the number of Additive Manufacturing steps.
        /// </summary>
        private static int _numAMSteps = 0;

        /// <summary>
        /// Used to store the value indicating whether it is modal simulation or not.
        /// </summary>
        private static bool _hasModal = false;
    }
}
/// @}
