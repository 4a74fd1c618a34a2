/*
 * Writes one zero byte to the reader's path and to the English language data path, runs --check
 * through AgentCommandLineTests.Run, and expects the check to pass.
 */
using GalteNo.TranslationAgent;
using GalteNo.TranslationAgent.Translation;

namespace GalteNo.Tests.Agent;

[Collection(nameof(UsageMeter))]
public sealed class AgentPreflightTests
{
    [Fact]
    public void Check_is_ready_once_the_reader_and_its_language_data_stand_beside_the_agent()
    {
        string[] files = [AgentPaths.EnginePath, AgentPaths.LanguageDataPath("eng")];
        try
        {
            foreach (var file in files)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(file, [0]);
            }

            var (exit, output) = AgentCommandLineTests.Run("--check");

            // A machine without AVX2 is refused with exit 2 all the same.
            var avx2 = System.Runtime.Intrinsics.X86.Avx2.IsSupported;
            // With AVX2 the check exits 0 and its output ends in "ready". Without AVX2 it exits 2
            // and does not end in "ready".
            Assert.Equal((avx2 ? 0 : 2, avx2), (exit, output.TrimEnd().EndsWith("ready")));
            Assert.Contains("language data  : yes", output);
        }
        finally
        {
            // Deleting in finally stops the files from reaching the --check test in
            // AgentCommandLineTests, which expects them missing. The shared collection keeps the
            // two tests from running at once.
            Array.ForEach(files, File.Delete);
        }
    }
}
