/*
 * Starts external processes and forwards their output lines to caller callbacks.
 * runTerminalCommand launches bash or CMD, writes one command to its standard input and closes it,
 * then filters the shell's echoes and prompt lines before passing output on; runProgram runs an
 * executable directly with an argument string. The command text, filter state and callbacks for
 * runTerminalCommand live in static fields, so each call replaces those of the previous one,
 * including one still running after waitForProcessEnd was false. runProgram captures its own
 * callback and command text per call instead.
 */
using System;
using System.Diagnostics;
using System.IO;
using CalsaNor.Installer.CentralService;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace CalsaNor.Installer.Runtime.Utility
{
    public static class TerminalRunner
    {
        /// <summary>
        /// Error callbacks also get the command text that produced the line.
        /// </summary>
        public delegate void ErrorHandler(object sender, DataReceivedEventArgs e, string originalCommand);

        /// <summary>
        /// Shared filter state: false on CMD until the echoed command line appears, true from the
        /// start on bash.
        /// </summary>
        private static bool _nextIsRelevant;
        private static string _command;

        public static void runTerminalCommand(string command, DataReceivedEventHandler stdOutCallback = null,
            ErrorHandler stdErrCallback = null, Process useProcess = null, bool hideWindow = true, bool waitForProcessEnd = true)
        {
            Process process;
            // A supplied process keeps its own settings, such as WorkingDirectory, and is left
            // undisposed for the caller.
            if (useProcess != null)
            {
                process = useProcess;
            }
            else
            {
                process = new Process();
            }

            _command = command;
            
            string terminalExe;
            switch (Application.platform)
            {
                case RuntimePlatform.LinuxEditor:
                case RuntimePlatform.LinuxPlayer:
                    terminalExe = "/bin/bash";
                    _nextIsRelevant = true;
                    break;
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.WindowsPlayer:
                    terminalExe = "CMD.exe";
                    _nextIsRelevant = false;
                    break;
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                    terminalExe = "/bin/bash";
                    _nextIsRelevant = true;
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
            
            // Text of a bare prompt line to filter out, e.g. working directory C:\work gives
            // C:\work>.
            if (!string.IsNullOrEmpty(process.StartInfo.WorkingDirectory))
            {
                homeDirString = process.StartInfo.WorkingDirectory + ">";
            }
            else
            {
                homeDirString = Environment.CurrentDirectory + ">";    
            }
            
            process.StartInfo.FileName = terminalExe;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            // Standard input is redirected because the command is written to the shell rather than
            // passed as an argument.
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.CreateNoWindow = hideWindow;

            _terminalStdOutCallback = stdOutCallback;
            _terminalStdErrCallback = stdErrCallback;
            process.OutputDataReceived += terminalStdOutReceivedStripInvalidOutput;
            process.ErrorDataReceived += terminalDefaultProcessErrorOutReceived;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // Disposing the writer closes standard input, so the shell reaches end of input and
            // exits after the command.
            using (StreamWriter streamWriter = process.StandardInput)
            {
                if (streamWriter.BaseStream.CanWrite)
                {
                    streamWriter.WriteLine(command);
                }
            }

            // Without waiting, the handlers stay on, so the callbacks still get the output.
            if (waitForProcessEnd)
            {
                // The parameterless WaitForExit also waits for redirected output to be read, so
                // callbacks have run before the handlers are detached.
                process.WaitForExit();
            
                process.OutputDataReceived -= terminalStdOutReceivedStripInvalidOutput;
                process.ErrorDataReceived -= terminalDefaultProcessErrorOutReceived;
                if (useProcess == null)
                {
                    process.Dispose();
                }
            }
        }

        private static string homeDirString;
        private static DataReceivedEventHandler _terminalStdOutCallback;
        private static ErrorHandler _terminalStdErrCallback;

        /// <summary>
        /// Drops empty lines, everything up to and including the echoed command on CMD, and bare
        /// prompt lines; e.g. C:\work&gt;dir is skipped when the command is dir, and a later
        /// C:\work&gt; line too.
        /// </summary>
        private static void terminalStdOutReceivedStripInvalidOutput(object sender, DataReceivedEventArgs args)
        {
            if (string.IsNullOrEmpty(args.Data))
            {
                return;
            }

            if (!_nextIsRelevant && args.Data.EndsWith(_command))
            {
                _nextIsRelevant = true;
                return;
            }

            if (!_nextIsRelevant)
            {
                return;
            }

            //strip out lines with just directory, the diff between Windows/Mac's shell?
            if (args.Data == homeDirString)
            {
                return;
            }

            _terminalStdOutCallback?.Invoke(sender, args);
        }

        /// <summary>
        /// Without a caller callback each non-empty error line is logged after the command text.
        /// </summary>
        private static void terminalDefaultProcessErrorOutReceived(object sender, DataReceivedEventArgs args)
        {
            if (string.IsNullOrEmpty(args.Data))
            {
                return;
            }

            if (_terminalStdErrCallback != null)
            {
                _terminalStdErrCallback(sender, args, _command);
            }
            else
            {
                Debug.LogError(_command ?? "");    
                Debug.LogError(args.Data ?? "");
            }
        }
        
        /// <summary>
        /// No shell is involved, so args go straight to the program and its output reaches
        /// stdOutCallback unfiltered.
        /// </summary>
        public static void runProgram(string programExe, string args, DataReceivedEventHandler stdOutCallback = null, ErrorHandler stdErrCallback = null,
            bool waitForProcessEnd = true, bool hideWindow = true, bool runAsSeparateProcess = false)
        {
            Process process = new Process();
            process.StartInfo.FileName = programExe;
            process.StartInfo.Arguments = args;
            process.StartInfo.UseShellExecute = false;
            process.StartInfo.RedirectStandardOutput = true;
            process.StartInfo.RedirectStandardError = true;
            process.StartInfo.RedirectStandardInput = true;
            process.StartInfo.CreateNoWindow = hideWindow;

            // This text only labels error reports; the process is started from FileName and
            // Arguments.
            string programWithArgs = programExe + " " + args;
            if (runAsSeparateProcess)
            {
                if (Application.platform == RuntimePlatform.LinuxEditor
                    || Application.platform == RuntimePlatform.LinuxPlayer)
                {
                    programWithArgs += " &";
                }
            }

            if (stdOutCallback != null)
            {
                process.OutputDataReceived += stdOutCallback;
            }

            // The callback and command text are this call's own, so a program still running from an
            // earlier call keeps reporting its errors to its own callback.
            DataReceivedEventHandler stdErrHandler = (sender, e) =>
                programDefaultProcessErrorOutReceived(sender, e, stdErrCallback, programWithArgs);
            process.ErrorDataReceived += stdErrHandler;

            process.Start();

            process.BeginOutputReadLine();
            process.BeginErrorReadLine();

            // When not waiting, the process is not disposed and both handlers stay attached so
            // output keeps arriving.
            if (waitForProcessEnd)
            {
                process.WaitForExit();
                
                if (stdOutCallback != null)
                {
                    process.OutputDataReceived -= stdOutCallback;
                }
            
                process.ErrorDataReceived -= stdErrHandler;
                process.Dispose();
            }
        }

        /// <summary>
        /// Gets the callback and command text captured by the runProgram call that started this
        /// process.
        /// </summary>
        private static void programDefaultProcessErrorOutReceived(object sender, DataReceivedEventArgs args,
            ErrorHandler programStdErrCallback, string programWithArgs)
        {
            if (string.IsNullOrEmpty(args.Data))
            {
                return;
            }

            if (programStdErrCallback != null)
            {
                programStdErrCallback(sender, args, programWithArgs);
            }
            else
            {
                Debug.LogError(programWithArgs ?? "");    
                Debug.LogError(args.Data ?? "");
            }
        }

        /// <summary>
        /// Hands the path to the operating system's shell with the open verb; disposing the Process
        /// after Start does not close what it opened.
        /// </summary>
        public static void openFolderInExplorer(string folderPath)
        {
            using Process proc = new Process { StartInfo = { FileName = folderPath, UseShellExecute = true, Verb = "open" } };
            proc.Start();
        }
    }
}
