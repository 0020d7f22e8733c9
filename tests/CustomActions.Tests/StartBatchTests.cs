/*
 * Checks StartBatch, which runs a batch file line by line and reports status and progress to the
 * installer. Run writes the lines to setup.bat and points CustomActionData at it. While the action
 * runs, Run swaps Console.Out for a StringWriter, so the Session's Log and Message lines can be
 * inspected afterwards. Statuses pulls the status text out of each ActionStart record, and the
 * shared install.txt is read only past the length it had before the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using ActionTextandProgressUpdates;
using Microsoft.Deployment.WindowsInstaller;
using Xunit;

namespace CustomActionsTests
{
    public class StartBatchTests
    {
        static readonly string InstallLog = Path.Combine(Path.GetTempPath(), "install.txt");

        static long LogLength()
        {
            // A missing log counts as length 0, so all of its later content counts as new.
            return File.Exists(InstallLog) ? new FileInfo(InstallLog).Length : 0;
        }

        /// <summary>
        /// Runs the lines as a batch file; the host's messages and the dialogs come back.
        /// </summary>
        static ActionResult Run(string[] lines, out string[] messages, out int dialogs)
        {
            string batch = Path.Combine(Support.TempFolder(), "setup.bat");
            File.WriteAllLines(batch, lines);
            TextWriter console = Console.Out;
            StringWriter host = new StringWriter();
            ActionResult result = ActionResult.Failure;

            Console.SetOut(host);
            try
            {
                dialogs = Support.AnsweringDialogs(DialogResult.OK, () => result = CustomActions.StartBatch(Support.SessionWith(batch)));
            }
            finally
            {
                // The real console is restored even if the action throws; otherwise later tests
                // would write into this writer.
                Console.SetOut(console);
            }
            // Blank lines are dropped, so messages[0] is the first line that was printed.
            messages = host.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            return result;
        }

        static string[] Statuses(string[] messages)
        {
            // Keeps field 2 of ActionStart records whose field 1 is callAddProgressInfo; the
            // greedy group ends at the last " 3: " of the line.
            return messages.Select(m => Regex.Match(m, "^Message ActionStart: 1: callAddProgressInfo 2: (.*) 3: ")).Where(m => m.Success).Select(m => m.Groups[1].Value).ToArray();
        }

        [Fact]
        public void RunsEachLineWithStatusAndProgress()
        {
            long before = LogLength();
            string[] messages;
            int dialogs;

            ActionResult result = Run(new[] { "echo Schritt eins", "echo Schritt zwei", "\"/bin/echo\" drei vier" }, out messages, out dialogs);

            Assert.Equal(ActionResult.Success, result);
            Assert.Equal(0, dialogs);
            // The first record sets up progress with field 2 equal to 3, the number of lines in
            // the batch.
            Assert.Equal("Message Progress: 1: 0 2: 3 3: 0", messages[0]);
            // Three lines give four steps of 1, one more than the line count.
            Assert.Equal(4, messages.Count(m => m == "Message Progress: 1: 2 2: 1 3: 0"));
            // The first status is fixed text, then each line's text; for the quoted program it is
            // whatever follows the closing quote, leading space included.
            Assert.Equal(new[] { "System wird konfiguriert", "Schritt eins", "Schritt zwei", " drei vier" }, Statuses(messages));

            string gained;
            using (FileStream log = File.OpenRead(InstallLog))
            {
                // Skips the entries from earlier runs.
                log.Seek(before, SeekOrigin.Begin);
                gained = new StreamReader(log).ReadToEnd();
            }
            Assert.Contains(": Output: Schritt eins", gained);
            Assert.Contains(": Output: Schritt zwei", gained);
            Assert.Contains(": Output: drei vier", gained);
            // echo lines run through cmd /c, while a quoted program runs directly with the rest of
            // the line as its parameters.
            Assert.Contains(": Command: cmd Params: /c echo Schritt eins", gained);
            Assert.Contains(": Command: cmd Params: /c echo Schritt zwei", gained);
            Assert.Contains(": Command: /bin/echo Params: drei vier", gained);
        }

        [Fact]
        public void BareEchoAndQuotedProgramRunAndAFailingLineStopsTheBatch()
        {
            string[] messages;
            int dialogs;

            ActionResult result = Run(new[] { "echo", "\"/bin/true\"", "exit 3", "echo danach" }, out messages, out dialogs);

            Assert.Equal(ActionResult.Failure, result);
            Assert.Equal(0, dialogs);
            // Four lines give only two statuses, and neither comes from exit 3 or from the line
            // after it.
            Assert.Equal(new[] { "System wird konfiguriert", "" }, Statuses(messages));
        }

        [Fact]
        public void MissingFileFailsAfterADialog()
        {
            // Starting at Success makes the assertion prove that the action set Failure.
            ActionResult result = ActionResult.Success;

            int dialogs = Support.AnsweringDialogs(DialogResult.OK, () =>
                result = CustomActions.StartBatch(Support.SessionWith(Path.Combine(Support.TempFolder(), "fehlt.bat"))));

            Assert.Equal(ActionResult.Failure, result);
            // The missing file shows exactly one dialog before the action fails.
            Assert.Equal(1, dialogs);
        }
    }
}
