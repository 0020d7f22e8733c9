using System;
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using System.Linq;
using Microsoft.Deployment.WindowsInstaller;

namespace ActionTextandProgressUpdates
{
    public class CustomActions
    {
        /// <summary>
        /// This buffer is shared by both stream handlers and by every command in the run. It is
        /// replaced at the start of each batch, so only one batch may run at a time.
        /// </summary>
        protected static StringBuilder oOutput;
        [CustomAction]
        public static ActionResult StartBatch(Session session)
        {
            /// CustomActionData will be the full path to the batch file we want to execute
            string sFile = session["CustomActionData"];
            // CustomActionData is the only value a deferred action can read, so the batch path has
            // to come in through it.
            return OpenAndExecuteBatch(session, sFile);
        }

        public static ActionResult OpenAndExecuteBatch(Session oSession, string sFile)
        {
            try
            {
                oOutput = new StringBuilder();
                // Get the total number of "Lines" in the file
                int totalStatements = File.ReadLines(sFile).Count();

                string sCommand = "";

                //reset the progress bar to use forward movement by /totalStatements amount
                ResetProgressBar(oSession, totalStatements);

                //start off with an initial message
                StatusMessage(oSession, "System wird konfiguriert");

                // increment one notch just for the heck of it
                IncrementProgressBar(oSession, 1);

                // read the file, one command at a time
                // Use a 'using' block to ensure the StreamReader is disposed properly
                using (StreamReader oFile = File.OpenText(sFile))
                {
                    while ((sCommand = oFile.ReadLine()) != null)
                    {
                        //Message-Construct is "ECHO text" (only it's called Status or
                        //status since it's being pushed to the message as status)
                        if (sCommand.ToUpper().Contains("ECHO") && !sCommand.ToUpper().Contains("@"))
                        {                            
                            // Text starts five characters after the first "ECHO", which skips the
                            // word and one separator. A line that ends with "ECHO" gives an empty
                            // status.
                            StatusMessage(oSession, sCommand.Substring(Math.Min(sCommand.ToUpper().IndexOf("ECHO") + 5, sCommand.Length)));
                        }

                        // Increment one tick to show the system is doing work
                        // You could expand this by making use of progress indicator
                        // duration estimates in Orca
                        IncrementProgressBar(oSession, 1);

                        // On failure, write the file output and stop
                        if (ActionResult.Failure == ExecuteCommand(sCommand))
                        {
                            // The log is appended, never overwritten, so runs pile up in the same
                            // file. Only the output gathered so far is written before the install
                            // is stopped.
                            File.AppendAllText(Path.GetTempPath() + "\\install.txt", oOutput.ToString());
                            return ActionResult.Failure;
                        }
                    }
                } // The using block ensures oFile.Close() is called

                // final result, and then file output
                File.AppendAllText(Path.GetTempPath() + "\\install.txt", oOutput.ToString());
                return ActionResult.Success;
            }
            catch (Exception ex)
            {
                // final result, and then file output.
                // The buffer is reset before the file is read, so a missing file writes
                // nothing, not the output of an earlier run.
                File.AppendAllText(Path.GetTempPath() + "\\install.txt", oOutput.ToString());
                // Any exception ends the batch after showing a dialog. This blocks an unattended
                // install until someone dismisses it.
                MessageBox.Show(sFile + ": " + ex.ToString());
                return ActionResult.Failure;
            }
        }

        // Handles the execution of the batch file.
        // Shell commands are OS dependent.
        public static ActionResult ExecuteCommand(string sCommand)
        {
            try
            {
                // Variable declarations for input file.
                string fileName = "cmd";
                string parameter = "/c " + sCommand;

                // modifies parameters based on the input
                if (sCommand.StartsWith("\""))
                {
                    // A line that opens with a quote runs that quoted path directly instead of
                    // through cmd. The arguments start two characters after the closing quote,
                    // which skips the quote and one space; a line that ends with the quote has none.
                    fileName = sCommand.Substring(1, sCommand.IndexOf("\"",2) - 1);
                    parameter = sCommand.Substring(Math.Min(sCommand.IndexOf("\"", 2) + 2, sCommand.Length));
                }

                // ProcessStartinfo lets us specify the location (filename) of the
                // command, as well as the parameters (arguments) to use when executing
                ProcessStartInfo processStartInfo = new ProcessStartInfo(fileName, parameter);

                // make it so the string(s) of the process will come out as a string here
                processStartInfo.RedirectStandardOutput = true;
                processStartInfo.RedirectStandardError = true;
                // Redirecting the output streams requires UseShellExecute to be false.
                processStartInfo.UseShellExecute = false;
                processStartInfo.CreateNoWindow = true;

                //create a new process object and assign the processStartinfo
                Process process = new Process();
                process.StartInfo = processStartInfo;

                // collect the output and error streams of the process
                process.OutputDataReceived += new DataReceivedEventHandler(OutputDataReceived);
                process.ErrorDataReceived += new DataReceivedEventHandler(ErrorDataReceived);

                // loggin' shiz
                oOutput.Append("===================================================================" + Environment.NewLine);
                oOutput.Append(DateTime.Now.ToString() + ": Command: " + fileName + " Params: " + parameter + Environment.NewLine);

                //execute the process
                process.Start();

                // Start reading and wait until the process has exited
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                // Waiting here keeps the steps in order, so the next line never starts until this
                // one has exited. A nonzero exit code counts as Failure, which stops the batch.
                process.WaitForExit();

                return process.ExitCode == 0 ? ActionResult.Success : ActionResult.Failure;
            }
            catch (Exception ex)
            {
                // if this might have failed, tell us why
                MessageBox.Show(ex.ToString());
                return ActionResult.Failure;
            }
        }

        /// <summary>
        /// The handler runs on a thread-pool thread and appends to the shared StringBuilder, which
        /// is not thread-safe, so both handlers append under a lock on it.
        /// </summary>
        private static void OutputDataReceived(object sender, DataReceivedEventArgs e)
        {
            // only need to worry if there is any actual output
            if (!string.IsNullOrEmpty(e.Data))
            {
                // Add the text to the collected output.
                lock (oOutput)
                {
                    oOutput.Append(DateTime.Now.ToString() + ": Output: " + e.Data);
                    oOutput.Append(Environment.NewLine);
                }
            }
        }

        private static void ErrorDataReceived(object sender, DataReceivedEventArgs e)
        {
            // only need to worry about it if there is an error
            if (!string.IsNullOrEmpty(e.Data))
            {
                // Add the text to the collected output.
                lock (oOutput)
                {
                    oOutput.Append(DateTime.Now.ToString() + ": Error: " + e.Data);
                    oOutput.Append(Environment.NewLine);
                }
            }
        }

        // Formats and sends the format message to have the label text updated.
        internal static void StatusMessage(Session session, string status)
        {
            try
            {
                // This calls the "callAddProgressInfo" to write the message to the status dialog of the message loop.
                Record record = new Record(3);
                record[1] = "callAddProgressInfo";
                record[2] = status;
                // The status text fills slot [1] of this template, and slot [2] stays blank
                // because record field 3 is not used as data.
                record[3] = "Incrementing tick [1] of [2]";
                session.Message(InstallMessage.ActionStart, record);
                // Pumps window messages so the label can repaint while the batch runs.
                Application.DoEvents();
            }
            catch
            {
            }
        }

        //resets the progress bar (should be run once, at start of actual install process)
        public static void ResetProgressBar(Session session, int totalStatements)
        {
            try
            {
                // START: Added code to update progress bar

                // Set up the Progress Bar, this has some magic behind it.
                // [1] indicates the PBar action
                // [2] is the total number of "actions/Attributes" to be processed
                // [3] indicates whether the bar should go forward (+) or backward (-): 0 is forward.
                Record record = new Record(3);
                // In a Progress message, mode 0 resets the bar, and field 2 sets how many ticks
                // make up the full bar.
                record[1] = 0;              //reset
                record[2] = totalStatements;   //total num of "actions" in this file here--2nd value in this list
                record[3] = 0;              //direction of "travel" 0 = forward
                session.Message(InstallMessage.Progress, record);

                // END: Added code to update progress bar
            }
            catch
            {
            }
        }
        
        //progress bar (moves forward one notch, assuming you've reset the progress bar previously, each notch is one tick on the bar)
        public static void IncrementProgressBar(Session session, int ticks)
        {
            try
            {
                // START: Added code to update progress bar

                // Set up the Progress Bar, this has some magic behind it.
                // [1] indicates the PBar action
                // [2] is the total number of "actions/Attributes" to be processed
                // [3] indicates whether the bar should go forward (+) or backward (-): 0 is forward.
                Record record = new Record(3);
                // Mode 2 moves the bar forward by field 2 ticks.
                record[1] = 2;          //indicates incrementing progress
                record[2] = ticks;     //increment 1 tick
                record[3] = 0;          //direction of "travel" 0 = forward
                session.Message(InstallMessage.Progress, record);

                // END: Added code to update progress bar
            }
            catch
            {
            }
        }
    }
}
