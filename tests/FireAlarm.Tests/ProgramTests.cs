using Xunit;

namespace FireAlarm.Tests
{
    public class ProgramTests
    {
        [Theory]
        [InlineData("--help", " --server_port <port>")]
        [InlineData("--server_port 80", "--server_port: valid range is 1024..65535")]
        public void CommandLineThatDoesNotRunPrintsWhyAndStops(string args, string expected)
        {
            using (var program = new ProgramProcess(args.Split(' ')))
            {
                Assert.True(program.HasExited(15000));
                Assert.Contains(expected, program.Output);
                Assert.DoesNotContain("started FireAlarm library", program.Output);
            }
        }
    }
}
