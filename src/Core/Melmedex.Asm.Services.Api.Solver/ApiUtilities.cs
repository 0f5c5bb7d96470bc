/// @addtogroup Melmedex_Asm_Services_Api_Solver_Internal
/// @{
namespace Melmedex.Asm.Services.Api.Solver
{
    /// <summary>
    /// Provides the types shared by the solver's API.
    /// </summary>
    public static class ApiUtilities
    {
        /// <summary>
        /// The stages of a solve that the progress is reported for.
        /// </summary>
        public enum ProgressStage
        {
            /// <summary>
            /// Members are numbered from 0 in this order, and the tests compare the parser's stage
            /// numbers with these values. Inserting or moving a member changes which stage a number
            /// names.
            /// </summary>
            WritingInputFile,
            PrePartitioning,
            ApplicationLinearization,
            InitialContactCalculations,
            SolvingMathematicalModel,
            ModeExtraction,
            ModalSolutionExpansion,
            HarmonicMSUPSolution,
            HarmonicSolutionExpansion,
            WritingResults,
            LoadingMemoryMode,
            SolvingRemotely,
            ResumingCAERep,
            FractureCalculations,
            BuildupCalculation,
            CooldownCalculation
        }
    }
}
/// @}
