/*
 * Builds a readable report from an exception, covering its stack frames, its Data entries, one
 * inner exception, the fields of a target object and caller-supplied locals. Each line goes to
 * TraceLog, or to a per-instance buffer that is appended to a text file. The destination is static
 * and is set by SetOutput, so it applies to every instance. For File, SetOutput accepts an
 * existing file, a folder that gets numbered CrashReportNNNN.txt files, or a file name that can be
 * created. DumpStack calls StartDump first, then writes, and calls FinishDump in its finally
 * block. A failure to open the file switches the static destination back to Log.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Linq;
using System.Threading;

namespace Norritec.Shared.Utilities
{
    /// <summary>
    /// Captures stack trace from a given System.Exception.
    /// </summary>
    public class CrashReport
    {
        /// <summary>
        /// Set at the start of each DumpStack and printed in both UTC and local time.
        /// </summary>
        private DateTime DumpTimestamp;
        /// <summary>
        /// Printed in every report. SetSessionID is the only member that changes it.
        /// </summary>
        private UInt32 SessionID = 0;
        private UInt32 ClientID = 0;

        /// <summary>
        /// Defines the value of the different report destinations.
        /// </summary>
        public enum CrashReportOutputEnum { Log, File, Console, SQL };

        /// <summary>
        /// Destination of component Crash Report.
        /// </summary>
        static CrashReportOutputEnum Destination = CrashReportOutputEnum.Log;

        /// <summary>
        /// Records the last error message returned by call to SetOutput.
        /// </summary>
        static string LastError = String.Empty;

        /// <summary>
        /// Starting at 0, it is used to generate automatic names. It is a suffix after CrashReport: ex. CrashReport0700.txt
        /// </summary>
        private static Int32 CrashReportFileNumber = 0;
        /// <summary>
        /// Name of the Text File where CrashReports will be sent, when Destination is CrashReportOutputEnum.File.
        /// </summary>
        private static string CrashReportFilename = string.Empty;

        /// <summary>
        /// Controls the use of one or many text files in Text File Output.
        /// </summary>
        private static bool UseOneFile = false;

        /// <summary>
        /// Path to the Crash/Error report folder.
        /// </summary>
        static private string CrashReportFilePath = string.Empty;

        /// <summary>
        /// Created by StartDumpTextFile only when the destination is File. WriteToTextFile appends
        /// to it, and FinishDumpTextFile writes it to disk in one piece.
        /// </summary>
        private StringBuilder DumpInfo;

        /// <summary>
        /// Mutex to synchronize access to the crash report text file.
        /// </summary>
        private static Mutex CrashFileMutex = new Mutex();

        /// <summary>
        /// Holds the error from this instance's last FinishDump file open and is read through
        /// GetLastError. Setup errors go to the static LastError instead.
        /// </summary>
        private String localLastError;

        /// <summary>
        /// Changes the destination of the CrashReport class version of DebugXXX methods.
        /// </summary>
        public static bool SetOutput(CrashReportOutputEnum destination, string details)
        {
            // The destination is stored before it is validated. For File, SetupForTextFile may set
            // it back to Log if the path cannot be used.
            Destination = destination;
            switch (destination)
            {
                case CrashReportOutputEnum.File:
                    {
                        return SetupForTextFile(details);
                    }
                default:
                    break;
            }
            // Log, Console and SQL all return false here, even though Destination has already been
            // switched to them.
            return false;
        }

        public void SetSessionID(UInt32 sessionID)
        {
            SessionID = sessionID;
        }

        /// <summary>
        /// Only File needs preparation. The other destinations write each line as it is produced.
        /// </summary>
        public bool StartDump()
        {
            switch (Destination)
            {
                case CrashReportOutputEnum.File:
                    {
                        return StartDumpTextFile();
                    }
                default:
                    break;
            }
            return true;
        }

        public bool FinishDump()
        {
            switch (Destination)
            {
                case CrashReportOutputEnum.File:
                    {
                        return FinishDumpTextFile();
                    }
                default:
                    break;
            }
            return true;
        }

        private bool StartDumpTextFile()
        {
            // 8192 is only the initial capacity; the builder grows as larger reports are appended.
            DumpInfo = new StringBuilder(8192);
            return true;
        }

        private bool FinishDumpTextFile()
        {
            FileStream crashReportFileStream;
            // This form passes updateFileNumber as true, so in folder mode each finished dump uses
            // up a number and the next report goes to a new file.
            if (!OpenTextFile(out crashReportFileStream, out localLastError))
            {
                return false;
            }

            // Write the dump info to text file
            byte[] dumpBytes = Encoding.UTF8.GetBytes(DumpInfo.ToString());
            // The whole buffer is encoded as UTF-8 and written after any existing content, because
            // OpenTextFile opens existing files in Append mode.
            crashReportFileStream.Write(dumpBytes, 0, dumpBytes.Length);
            CloseTextFile(crashReportFileStream);

            return true;
        }

        /// <summary>
        /// Used when passed a string parameter to SetOuput when Destination is a Text File.
        /// </summary>
        private static bool SetupForTextFile(string details)
        {
            // The path is tried in order as an existing file, then an existing folder, then a new
            // file name. Every failure ends at the reset at the bottom.
            if (File.Exists(details))
            {
                CrashReportFilename = details;
                UseOneFile = true;
                FileStream crashReportFileStream;
                // This trial open passes updateFileNumber as false, so it only proves the file can
                // be written. If it fails, LastError already holds the reason from OpenTextFile.
                if (OpenTextFile(out crashReportFileStream, false, out LastError))
                {
                    CloseTextFile(crashReportFileStream);
                    return true;
                }
            }
            else if (Directory.Exists(details))
            {
                // Figure out the highest CrashReportNNN.txt in this folder.
                Int32 maxFileNameNumber = -1;

                // The pattern needs at least one character after "CrashReport", so a file named
                // exactly "CrashReport.txt" is never listed.
                string[] files = System.IO.Directory.EnumerateFiles(details, "CrashReport?*.txt").ToArray();
                foreach (string file in files)
                {
                    // beg lands just after the "CrashReport" prefix. For
                    // "logs/CrashReport0042.txt", the last separator is at 4, and 4 + 12 (the
                    // length of the backslash plus "CrashReport") gives 16, the index of "0042".
                    // end is the index of '.', which is 20.
                    int beg = file.LastIndexOf(Path.DirectorySeparatorChar) + "\\CrashReport".Length;
                    int end = file.LastIndexOf('.');
                    string withNumber = file.Substring(beg, end - beg);

                    // Only suffixes made of all digits and shorter than 9 characters count, so
                    // Convert.ToInt32 cannot overflow. "CrashReportOld.txt" is skipped.
                    if (withNumber.All(char.IsDigit) && withNumber.Length < 9)
                    {
                        int ending = Convert.ToInt32(withNumber);
                        if (ending > maxFileNameNumber)
                        {
                            maxFileNameNumber = ending;
                        }
                    }
                }

                // With no numbered files the maximum stays at -1 and numbering starts at 0. If the
                // highest file is 0042, the next name is CrashReport0043.txt. D4 pads to at least
                // four digits, so 12345 prints in full.
                CrashReportFileNumber = maxFileNameNumber + 1;

                // Generate the next Crash Report file name, using a sequenced number.
                CrashReportFilename = Path.Combine(details, String.Format("CrashReport{0:D4}.txt", CrashReportFileNumber));

                CrashReportFilePath = details;
                UseOneFile = false;
                FileStream crashReportFileStream;
                // The trial open creates the numbered file with CreateNew, so it is closed and
                // deleted again. The number is not advanced, so the first real dump reuses this
                // name.
                if (OpenTextFile(out crashReportFileStream, false, out LastError))
                {
                    CloseTextFile(crashReportFileStream);
                    File.Delete(CrashReportFilename);
                    return true;
                }
                else
                {
                    // Replaces the more detailed message that OpenTextFile stored in LastError.
                    LastError = String.Format("Could not form a CrashReport<number>.txt filename from '{0}'.", details);
                }
            }
            else
            {
                StreamWriter crashReportFile = null;
                string messageTemplate = "Exception caught in CrashReport.SetupForTextFile(): '{0}': {1}";
                try
                {
                    // It is neither an existing file nor a folder, so check whether a file can be created with that name.
                    crashReportFile = File.CreateText(details);
                    if (crashReportFile != null)
                    {
                        CrashReportFilename = details;
                        UseOneFile = true;
                        crashReportFile.Dispose();
                        crashReportFile = null;
                        File.Delete(details);
                        return true;
                    }
                    else
                    {
                        LastError = String.Format("'{0}' is neither a file path nor a folder path.", details);
                    }
                }
                catch (System.UnauthorizedAccessException exc)
                {
                    LastError = String.Format(messageTemplate, details, exc.ToString());
                }
                catch (System.ArgumentNullException exc)
                {
                    LastError = String.Format(messageTemplate, details, exc.ToString());
                }
                catch (System.ArgumentException exc)
                {
                    LastError = String.Format(messageTemplate, details, exc.ToString());
                }
                catch (System.IO.PathTooLongException exc)
                {
                    LastError = String.Format(messageTemplate, details, exc.ToString());
                }
                catch (System.IO.DirectoryNotFoundException exc)
                {
                    LastError = String.Format(messageTemplate, details, exc.ToString());
                }
                catch (System.NotSupportedException exc)
                {
                    LastError = String.Format(messageTemplate, details, exc.ToString());
                }
            }

            // Every failed branch reaches this point, so a rejected path leaves the class writing
            // to TraceLog with no file name.
            Destination = CrashReportOutputEnum.Log;
            CrashReportFilename = String.Empty;
            return false;
        }

        private static bool OpenTextFile(out FileStream crashReportFileStream, out string lastError)
        {
            return OpenTextFile(out crashReportFileStream, true, out lastError);
        }

        private static bool OpenTextFile(out FileStream crashReportFileStream, bool updateFileNumber, out string lastError)
        {
            string localFilename;
            // Single-file mode uses the same name every time and does not take the mutex.
            if (UseOneFile) // User provided a FQN file name
            {
                localFilename = CrashReportFilename;
            }
            else  // User provided a Folder path
            {
                // Get safe access to the crashreport file
                CrashFileMutex.WaitOne();

                // Construct the file name
                localFilename = Path.Combine(CrashReportFilePath, String.Format("CrashReport{0:D4}.txt", CrashReportFileNumber));

                // Next crash/error report will go to a new file
                if (updateFileNumber)
                    CrashReportFileNumber++;
                // The mutex covers only building the name and incrementing the number, so two
                // concurrent dumps in folder mode get different numbers. The open that follows
                // runs outside the lock.
                CrashFileMutex.ReleaseMutex();
            }

            // If there is an existing file, open it for appending.
            if (File.Exists(localFilename))
            {
                try
                {
                    // Append opens the stream for writing only and positions it at the end of the
                    // current content.
                    crashReportFileStream = new FileStream(localFilename, FileMode.Append);
                    lastError = String.Empty;
                    return true;
                }
                catch (Exception exc) when (exc is IOException || exc is UnauthorizedAccessException)
                {
                    lastError = String.Format("Could not open '{0}' as a text file. {1}", localFilename, exc.ToString());
                }
            }
            else // There is no such file, so attempt to create one.
            {
                try
                {
                    // CreateNew throws an IOException if the file appeared in the meantime. That
                    // exception is caught below and treated as a failure.
                    crashReportFileStream = new FileStream(localFilename, FileMode.CreateNew);
                    lastError = String.Empty;
                    return true;
                }
                catch (Exception exc) when (exc is IOException || exc is UnauthorizedAccessException)
                {
                    lastError = String.Format("Could not create '{0}' as a text file. {1}", localFilename, exc.ToString());
                }
            }

            // Failure. Do not use this output 
            Destination = CrashReportOutputEnum.Log;
            // Because these fields are static, one failed open sends the later dumps of every
            // instance to TraceLog.
            CrashReportFilename = String.Empty;
            crashReportFileStream = null;
            return false;
        }

        /// <summary>
        /// Flushes before disposing so the bytes reach the file. A null stream is accepted and
        /// nothing is done.
        /// </summary>
        private static void CloseTextFile(FileStream crashReportFileStream)
        {
            if (crashReportFileStream != null)
            {
                crashReportFileStream.Flush();
                crashReportFileStream.Dispose();
                crashReportFileStream = null;
            }
        }

        /// <summary>
        /// Only buffers the text; nothing reaches the disk until FinishDumpTextFile runs.
        /// </summary>
        private void WriteToTextFile(String message)
        {
            DumpInfo.Append(message);
        }

        /// <summary>
        /// Returns the message from the last failed SetOutput setup, or the empty string after a
        /// successful open.
        /// </summary>
        public static string GetLastSetupError()
        {
            return LastError;
        }

        public string GetLastError()
        {
            return localLastError;
        }

        private void DebugWrite(string format, params object[] args)
        {
            DebugWrite(string.Format(format, args));
        }

        /// <summary>
        /// Console and SQL fall through to the default case, so text sent to them is dropped.
        /// </summary>
        private void DebugWrite(string message)
        {
            switch (Destination)
            {
                case CrashReportOutputEnum.Log:
                    TraceLog.Write(message);
                    break;
                case CrashReportOutputEnum.File:
                    WriteToTextFile(message);
                    break;
                default:
                    break;
            }
        }

        private void DebugWriteLine(string format, params object[] args)
        {
            DebugWriteLine(string.Format(format, args));
        }

        /// <summary>
        /// In Log mode an empty message calls the parameterless TraceLog.WriteLine. In File mode a
        /// CRLF is added to every line, including empty ones.
        /// </summary>
        private void DebugWriteLine(string message)
        {
            switch (Destination)
            {
                case CrashReportOutputEnum.Log:
                    if (String.IsNullOrEmpty(message))
                    {
                        TraceLog.WriteLine();
                    }
                    else
                    {
                        TraceLog.WriteLine(message);
                    }
                    break;
                case CrashReportOutputEnum.File:
                    WriteToTextFile(message + "\r\n");
                    break;
                default:
                    break;
            }
        }
        private void DebugWriteLine()
        {
            DebugWriteLine(string.Empty);
        }

        private void DebugFlush()
        {
            switch (Destination)
            {
                case CrashReportOutputEnum.Log:
                    break;
                case CrashReportOutputEnum.File:
                    break;
                case CrashReportOutputEnum.Console:
                    break;
                case CrashReportOutputEnum.SQL:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Each shorter overload passes null for the arguments it lacks and calls the five-argument
        /// form.
        /// </summary>
        public void DumpStack(Exception exception, StackTrace upwardTrace)
        {
            DumpStack(exception, upwardTrace, null, null, null);
        }

        public void DumpStack(Exception exception, StackTrace upwardTrace, String message)
        {
            DumpStack(exception, upwardTrace, null, message, null);
        }

        public void DumpStack(Exception exception, StackTrace upwardTrace, Object targetInstance)
        {
            DumpStack(exception, upwardTrace, targetInstance, null, null);
        }

        public void DumpStack(Exception exception, StackTrace upwardTrace, Object targetInstance, String message)
        {
            DumpStack(exception, upwardTrace, targetInstance, message, null);
        }

        public void DumpStack(Exception exception, StackTrace upwardTrace, Object targetInstance, String message, Object[] locals)
        {
            try
            {
                // The timestamp is taken once, in local time, and is then printed both converted
                // to UTC and as local time.
                DumpTimestamp = DateTime.Now;

                // Based on the destination of the crash report, prepare it, e.g. open the text file.
                StartDump();

                DebugWriteLine("**************************************************");
                if (message != null)
                {
                    DebugWriteLine(message);
                    DebugWriteLine();
                }

                DebugWriteLine("Exception caught at {0:yyyy-MM-dd HH:mm:ss.fff} UTC ({1} local),\r\n", DumpTimestamp.ToUniversalTime(), DumpTimestamp);
                // The session ID helps you to tie this handled exception to some higher level exception followed up by the client.
                // For example, a user report, a wire/file communications error (detected by a reader), etc.
                DebugWriteLine("In Session ID {0},\n\r", SessionID);
                DebugWriteLine("With Client ID {0}.\n\r", ClientID);

                // .NET framework will give us the entire symbolic stack of any Exception.
                if (exception != null)
                {
                    DebugWriteLine("{0}: {1} in {2} at:\r\n", exception.GetType(), exception.Message, exception.Source);

                    // The true argument asks for file and line information. Frames without a line
                    // number are left out by WriteFrame.
                    foreach (StackFrame sf in new StackTrace(exception, true).GetFrames())
                    {
                        WriteFrame(sf);
                    }
                    // In addition, if the caller is passing us an "upward" (partial) stack trace,
                    // such as for a sub-thread that dispatched work to a 3rd party DLL...
                    if (upwardTrace != null)
                    {
                        // The extra frames are written after the exception's own frames, and only
                        // when an exception was given.
                        foreach (StackFrame sf in upwardTrace.GetFrames())
                        {
                            WriteFrame(sf);
                        }
                    }
                    if (exception.Data.Count > 0)
                    {
                        DebugWriteLine("Exception data:");
                        foreach (DictionaryEntry de in exception.Data)
                        {
                            DebugWriteLine("{0,-20}:\t\t{1}", de.Key.ToString(), de.Value);
                        }
                    }
                    // If there is an inner exception (ex. like when JIT exceptions are catched by the OS and rethrown inside TargetInvocationException)...
                    Exception innerExc = exception.InnerException;
                    // Only one level of inner exception is written. Exceptions nested deeper are
                    // not listed.
                    if (innerExc != null)
                    {
                        DebugWriteLine("{0}: {1} in {2} at:\r\n", innerExc.GetType(), innerExc.Message, innerExc.Source);
                        foreach (StackFrame sf in new StackTrace(innerExc, true).GetFrames())
                        {
                            WriteFrame(sf);
                        }
                        if (innerExc.Data.Count > 0)
                        {
                            DebugWriteLine("Inner Exception data:");
                            foreach (DictionaryEntry de in innerExc.Data)
                            {
                                DebugWriteLine("\t{0,-20}:\t\t{1}", de.Key.ToString(), de.Value);
                            }
                        }
                    }
                }

                // When the caller asked to dump the instance fields of the object being operated on.
                if (targetInstance != null)
                {
                    // Static and non-public fields are included along with public instance fields,
                    // and each value is read with GetValue on targetInstance.
                    FieldInfo[] fields = targetInstance.GetType().GetFields(BindingFlags.Instance | BindingFlags.Static |
                                                        BindingFlags.Public | BindingFlags.NonPublic);
                    if (fields.Length > 0)
                    {
                        DebugWriteLine("--------------------------------------------------");
                        DebugWriteLine("\r\nTarget Instance Fields: {0}\r\n", targetInstance.ToString());
                        foreach (FieldInfo fi in fields)
                        {
                            DebugWrite("  ");
                            // Fields that are protected internal or private protected match none
                            // of these four tests and print without a modifier.
                            if (fi.IsPrivate)
                                DebugWrite("private ");
                            else if (fi.IsPublic)
                                DebugWrite("public ");
                            else if (fi.IsAssembly)
                                DebugWrite("internal ");
                            else if (fi.IsFamily)
                                DebugWrite("protected ");

                            if (fi.IsStatic)
                                DebugWrite("static ");

                            DebugWriteLine("{0} = {1}", fi.ToString(), fi.GetValue(targetInstance));
                        }
                    }
                }

                if (locals != null)
                {

                    if (locals.Length > 0)
                    {
                        DebugWriteLine("--------------------------------------------------");
                        DebugWriteLine("\r\nLocals:\r\n");

                        // The locals are read as pairs of value and then name. For { 42, "count" }
                        // the line is "  System.Int32 count = 42". An odd final value prints with
                        // an empty name.
                        for (int lcl = 0; lcl < locals.Length; lcl += 2)
                        {
                            DebugWriteLine("  {0} {1} = {2}", locals[lcl]?.GetType(), lcl + 1 < locals.Length ? locals[lcl + 1] : null, locals[lcl]);
                        }
                    }
                }
                DebugWriteLine("\r\n**************************************************");
            }
            catch (Exception exc)
            {
                DebugWrite("\r\n");
                DebugWrite(exc.ToString());
                DebugWrite("\r\n");
            }
            finally
            {
                // Complete the crash report operations.
                if (!FinishDump())
                {
                    // The detailed reason is kept in localLastError and can be read through
                    // GetLastError.
                    TraceLog.WriteLine("*****Error completing the Crash Report.");
                }
            }
        }

        private void WriteFrame(StackFrame sf)
        {
            int line = sf.GetFileLineNumber();
            if (line > 0)
            {
                // Only the part after the last backslash is kept. With no backslash, LastIndexOf
                // gives -1 and the whole path is kept.
                string file = sf.GetFileName().Substring(sf.GetFileName().LastIndexOf('\\') + 1) + "(" + line.ToString() + "):";
                file = file.PadRight(32);
                DebugWrite("{0} in {1}", file, sf.GetMethod().ToString().Substring(0, sf.GetMethod().ToString().LastIndexOf('(') + 1));
                int paramCount = sf.GetMethod().GetParameters().Length;
                foreach (ParameterInfo pi in sf.GetMethod().GetParameters())
                {
                    DebugWrite("{0} {1}", pi.ParameterType.ToString().Substring(pi.ParameterType.ToString().LastIndexOf('.') + 1), pi.Name);
                    // The counter starts at the parameter count and is decremented after each
                    // test, so a comma follows every parameter except the last.
                    if (paramCount-- > 1)
                    {
                        DebugWrite(", ");
                    }
                }
                DebugWriteLine(")");
            }
        }

    }
}
