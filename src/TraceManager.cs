/*
 * Writes timestamped trace messages to numbered log files that rotate by size, through the
 * process-wide Trace.Listeners collection. The constructor picks the starting file with
 * GetFirstFile, resuming a file that still has room. Each TraceMsg call then takes a static mutex,
 * lets CheckCurrentFile recreate or rotate the listener, and writes and flushes one entry. File
 * names must end in a two-digit number before ".log", since that number orders the files, and
 * after the last number writing wraps back to 01. Setting up a listener clears the whole
 * Trace.Listeners collection first, so listeners added elsewhere are removed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace WCFServiceNamespace
{
    public class TraceManager
    {
        /// <summary>
        /// Listener for the current log file. It stays null in managers made by GetTraceManager,
        /// which is what makes CheckCurrentFile skip them.
        /// </summary>
        TextWriterTraceListener trace_file;
        private string strTraceFilePath = string.Empty;
        private string strTraceFileName = string.Empty;
        private int intTraceNumFiles;         // Number of log files to create.
        private long lngTraceFileSize;          // Size of each log file in KB.
        private string strTracerName = string.Empty;
        /// <summary>
        /// Listener that entries are written through, looked up again by tracer name in
        /// Trace.Listeners after every set-up.
        /// </summary>
        TraceListener trzlstnr;
        /// <summary>
        /// Static, so one lock serializes writes and file switches across all instances, which
        /// share the global Trace.Listeners.
        /// </summary>
        static Mutex mut = new Mutex();

        /// <summary>
        /// Methods for trace manager class 
        /// </summary>
        /// <param name="strFilePath">Log file path</param>
        /// <param name="strFileName">Log file name</param>
        /// <param name="intNumberOfFiles">Number of log files</param>
        /// <param name="lngFileSize">Size of each file log in KB</param>
        public TraceManager(string strName, string strFilePath, string strFileName, int intNumberOfFiles, long lngFileSize)
        {

            strTraceFilePath = strFilePath;  // Path and file name for the first log file.
            strTraceFileName = strFileName;
            intTraceNumFiles = intNumberOfFiles;
            lngTraceFileSize = lngFileSize;
            strTracerName = strName;
            trace_file = new TextWriterTraceListener(strTraceFilePath + @"\" + strTraceFileName);
            trace_file.Name = strTraceFilePath + @"\" + strTraceFileName;
            GetFirstFile();
            int intListenerIndex = Trace.Listeners.Add(trace_file);
            Trace.Listeners[intListenerIndex].Name = strTracerName;
            trzlstnr = Trace.Listeners[strTracerName];
            // Entries are not flushed automatically; each TraceMsg method flushes after its own
            // write instead.
            Trace.AutoFlush = false;

        }

        private TraceManager()
        {

        }
        /// <summary>
        /// Wraps an already registered listener found by name and has no file of its own, so its
        /// writes never rotate. The name indexer returns null when no listener has that name, and
        /// writing through such a manager then throws.
        /// </summary>
        public static TraceManager GetTraceManager(string strName)
        {
            TraceManager trz_manager = new TraceManager();
            TraceListener listener = Trace.Listeners[strName];
            trz_manager.trzlstnr = listener;
            return trz_manager;
        }

        /// <summary>
        /// Close File trace listener
        /// </summary>
        public void CloseTrace()
        {
            trzlstnr.Flush();
            trzlstnr.Close();
            // Clear removes every listener in the process, not only this one, so later Trace
            // output has no destination until a new TraceManager is made.
            Trace.Listeners.Clear();
        }

        /// <summary>
        /// Reads the two characters before ".log" as the file number, so "WCFServiceLog_01.log"
        /// gives 1. A name shorter than six characters, or without digits there, yields 0.
        /// </summary>
        private int GetNumFile(string strFileName)
        {
            try
            {
                int intNumFile = Convert.ToInt32(strFileName.Substring(strFileName.Length - 6, 2));
                return intNumFile;
            }
            catch
            {
                return 0;
            }
        }
        private void CheckCurrentFile()
        {
            int intNumFile;
            int intNextNumFile;
            FileInfo finf;
            int intListenerIndex = 0;
            // A manager from GetTraceManager has no file of its own to check or rotate.
            if (trace_file == null)
            {
                return;
            }
            // A missing current file is not rotated; a fresh listener for the same name is
            // registered in its place.
            if (!System.IO.File.Exists(strTraceFilePath + @"\" + strTraceFileName))
            {
                Trace.Listeners.Clear();
                trace_file = new TextWriterTraceListener(strTraceFilePath + @"\" + strTraceFileName);
                trace_file.Name = strTraceFilePath + @"\" + strTraceFileName;
                intListenerIndex = Trace.Listeners.Add(trace_file);
                Trace.Listeners[intListenerIndex].Name = strTracerName;
                trzlstnr = Trace.Listeners[strTracerName];
                return;
            }
            finf = new FileInfo(strTraceFilePath + @"\" + strTraceFileName);
            // The limit is in KB: with a size of 1024, a file rotates only once it passes
            // 1,048,576 bytes.
            if (finf.Length <= lngTraceFileSize * 1024)
            {
                return;
            }

            // Read trace file number, if next file is greater than the total number declared
            // then return to the first file
            intNumFile = GetNumFile(strTraceFileName);
            // With 10 files, file 10 is followed by 01; a number of 0 from GetNumFile gives 1.
            intNextNumFile = intNumFile + 1;
            if (intNextNumFile > intTraceNumFiles)
            {
                intNextNumFile = 1;
            }
            try
            {
                trace_file.Close();
                trace_file.Dispose();
            }
            catch
            {
            }

            // Replaces the "NN.log" tail with the next number padded to two digits, so _09.log
            // becomes _10.log.
            strTraceFileName = strTraceFileName.Substring(0, strTraceFileName.Length - 6) + intNextNumFile.ToString().PadLeft(2, '0') + ".log";
            Trace.Listeners.Clear();
            // TextWriterTraceListener appends to an existing file, so the old file at the reused
            // number is deleted so it starts empty. If the delete fails, the listener appends to
            // the old contents.
            if (System.IO.File.Exists(strTraceFilePath + @"\" + strTraceFileName))
            {
                try
                {
                    System.IO.File.Delete(strTraceFilePath + @"\" + strTraceFileName);
                }
                catch
                {
                }
            }
            trace_file = new TextWriterTraceListener(strTraceFilePath + @"\" + strTraceFileName);
            trace_file.Name = strTraceFilePath + @"\" + strTraceFileName;
            intListenerIndex = Trace.Listeners.Add(trace_file);
            Trace.Listeners[intListenerIndex].Name = strTracerName;
            trzlstnr = Trace.Listeners[strTracerName];
        }
        private void GetFirstFile()
        {
            int intListenerIndex = 0;
            if (!System.IO.File.Exists(strTraceFilePath + @"\" + strTraceFileName))
            {
                Trace.Listeners.Clear();
                trace_file = new TextWriterTraceListener(strTraceFilePath + @"\" + strTraceFileName);
                trace_file.Name = strTraceFilePath + @"\" + strTraceFileName;
                intListenerIndex = Trace.Listeners.Add(trace_file);
                Trace.Listeners[intListenerIndex].Name = strTracerName;
                trzlstnr = Trace.Listeners[strTracerName];
                return;
            }
            FileInfo finf = new FileInfo(strTraceFilePath + @"\" + strTraceFileName);
            if (finf.Length <= lngTraceFileSize * 1024)
            {
                Trace.Listeners.Clear();
                trace_file = new TextWriterTraceListener(strTraceFilePath + @"\" + strTraceFileName);
                trace_file.Name = strTraceFilePath + @"\" + strTraceFileName;
                intListenerIndex = Trace.Listeners.Add(trace_file);
                Trace.Listeners[intListenerIndex].Name = strTracerName;
                trzlstnr = Trace.Listeners[strTracerName];
                return;
            }

            // The named file is full, so the newest file by last write time is found among those
            // sharing the name's prefix and ending in .log. The named file always matches that
            // pattern, so finf holds a real file.
            DirectoryInfo dirInf = new DirectoryInfo(strTraceFilePath);
            FileInfo[] arrFilesLog = dirInf.GetFiles(strTraceFileName.Substring(0, strTraceFileName.Length - 6) + "*.log");
            int intNumFile = 0;
            DateTime datMaxDate = new DateTime(1, 1, 1);
            foreach (FileInfo file in arrFilesLog)
            {
                DateTime datcurrent = file.LastWriteTime;
                if (datcurrent.Ticks > datMaxDate.Ticks)
                {
                    datMaxDate = new DateTime(file.LastWriteTime.Ticks);
                    finf = new FileInfo(strTraceFilePath + @"\" + file.Name);
                }
            }
            // With a 1024 KB limit, a newest file _03 at 200 KB is continued. If it is over the
            // limit, writing moves to _04, deleting it first, or to _01 after the last number.
            if (finf.Length <= lngTraceFileSize * 1024)
            {
                //Abre el archivo y lo pone al final del mismo para continuar escribiendo alli
                intNumFile = GetNumFile(finf.Name);
                strTraceFileName = finf.Name.Substring(0, finf.Name.Length - 6) + intNumFile.ToString().PadLeft(2, '0') + ".log";
            }
            else
            {
                intNumFile = GetNumFile(finf.Name);
                intNumFile++;
                if (intNumFile > intTraceNumFiles)
                {
                    intNumFile = 1;
                }
                strTraceFileName = finf.Name.Substring(0, finf.Name.Length - 6) + intNumFile.ToString().PadLeft(2, '0') + ".log";
                try
                {
                    System.IO.File.Delete(strTraceFilePath + @"\" + strTraceFileName);
                }
                catch
                {
                }
            }

            Trace.Listeners.Clear();
            trace_file = new TextWriterTraceListener(strTraceFilePath + @"\" + strTraceFileName);
            trace_file.Name = strTraceFilePath + @"\" + strTraceFileName;
            intListenerIndex = Trace.Listeners.Add(trace_file);
            Trace.Listeners[intListenerIndex].Name = strTracerName;
            trzlstnr = Trace.Listeners[strTracerName];
        }

        public void TraceMsgInfo(String strMessage)
        {
            // ReleaseMutex sits in finally, so a failing check or write still frees the lock.
            // Rotation and writing share this lock, so no thread writes through a listener another
            // thread is replacing.
            mut.WaitOne();
            try
            {
                CheckCurrentFile();

                trzlstnr.TraceData(new TraceEventCache(), null, TraceEventType.Information, 1, FormatMsg(strMessage));
                trzlstnr.Flush();
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        public void TraceMsgWarning(String strMessage)
        {
            mut.WaitOne();
            try
            {
                CheckCurrentFile();

                trzlstnr.TraceData(new TraceEventCache(), null, TraceEventType.Warning, 1, FormatMsg(strMessage));
                trzlstnr.Flush();
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        public void TraceMsgError(String strMessage)
        {
            mut.WaitOne();
            try
            {
                CheckCurrentFile();
                // Error entries are indented one level to set them apart. The level is restored
                // afterwards so later entries start unindented.
                trzlstnr.IndentLevel++;
                trzlstnr.TraceData(new TraceEventCache(), null, TraceEventType.Error, 1, FormatMsg(strMessage));
                trzlstnr.IndentLevel--;
                trzlstnr.Flush();
            }
            finally
            {
                mut.ReleaseMutex();
            }
        }

        /// <summary>
        /// CheckCurrentFile reads this on each write, so a change applies from the next rotation
        /// without re-running GetFirstFile.
        /// </summary>
        public int NumTraceFiles
        {
            get { return intTraceNumFiles; }
            set { intTraceNumFiles = value; }
        }
        /// <summary>
        /// The size limit in KB. It is compared against the file length on every write, so a change
        /// takes effect with the next message.
        /// </summary>
        public long FileSize
        {
            get { return lngTraceFileSize; }
            set { lngTraceFileSize = value; }
        }
        /// <summary>
        /// Format message with time information
        /// </summary>
        /// <param name="strMessage"></param>
        /// <returns></returns>
        private string FormatMsg(string strMessage)
        {
            // Appends milliseconds padded to three digits, for example "...12:03:04.007> msg".
            // Both parts come from one reading of the clock.
            DateTime now = System.DateTime.Now;
            return now.ToString() + "." + now.Millisecond.ToString().PadLeft(3, '0') + "> " + strMessage;
        }
    }
}
