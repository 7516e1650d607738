/*
 * Writes motion capture recordings as plain text files. Each file starts with a header: one or two
 * lines of initial node positions, then a frequency line. After the header comes one line per
 * captured frame. A RecordMotionData instance builds the header in its constructor or through
 * Record_Initial. Record_Start will only open the file and write that header once a positive
 * frequency has been added. Record_On then appends frames, and Record_End flushes and closes.
 * SelectPath supplies the default MotionFiles folder, a timestamp for file names, and wrappers
 * around Win32 file and folder dialogs that turn backslashes into forward slashes.
 */
using System;
using System.IO;
using UnityEngine;

namespace GarreVik
{
    class RecordMotionData
    {
        /// <summary>
        /// Open output file; it is null whenever no recording is in progress, which is how each
        /// Record_On overload decides to refuse frames.
        /// </summary>
        private StreamWriter sw;
        private const string recordFileType = ".mt";
        /// <summary>
        /// Accumulated header text, with lines separated by \r\n; Record_Start writes it once at
        /// the top of each file it opens.
        /// </summary>
        private string recordFileHead = "";
        private string RecordPath = "";
        /// <summary>
        /// Set only when a positive frequency has been appended to the header; Record_Start refuses
        /// to open a file until then.
        /// </summary>
        private bool isRecordInitial = false;

        public string GetRecordPath { get { return RecordPath; } }

        /// <summary>
        /// Leaves the header empty and recording disabled; Record_Initial must then be called with
        /// a positive frequency before Record_Start can succeed.
        /// </summary>
        public RecordMotionData()
        {
        }
        /// <summary>
        /// Builds the header in three parts: the start positions on one line, the end positions on
        /// a new line, then the frequency with one decimal. Each node contributes its first three
        /// components with six decimals, space separated. With a null start array and a non-null
        /// end array, the header begins with \r\n. A frequency of zero or less leaves recording
        /// disabled.
        /// </summary>
        public RecordMotionData(double[][] Initial_NodesPosition,double[][] Initial_NodesPosition_End,double Frequency)
        {
            try
            {
                int nodes = 0;
                if (Initial_NodesPosition != null)
                {
                    nodes = Initial_NodesPosition.Length;
                    // The first node is written without a leading space and later values each
                    // bring their own, so the line has no stray separator. Example: nodes (0,1,2)
                    // and (3,4,5) give 0.000000 1.000000 2.000000 3.000000 4.000000 5.000000.
                    recordFileHead = Initial_NodesPosition[0][0].ToString("f6") + " " + Initial_NodesPosition[0][1].ToString("f6") + " " +  Initial_NodesPosition[0][2].ToString("f6");
                    for (byte i = 1; i < nodes; i++)
                    {
                        for (byte j = 0; j < 3; j++)
                        {
                            recordFileHead += " " +  Initial_NodesPosition[i][j].ToString("f6");
                        }
                    }
                }
                if(Initial_NodesPosition_End!=null)
                {
                    nodes = Initial_NodesPosition_End.Length;
                    recordFileHead += ("\r\n" + Initial_NodesPosition_End[0][0].ToString("f6") + " " + Initial_NodesPosition_End[0][1].ToString("f6") + " " +  Initial_NodesPosition_End[0][2].ToString("f6"));
                    for (byte i = 1; i < nodes; i++)
                    {
                        for (byte j = 0; j < 3; j++)
                        {
                            recordFileHead += " " + Initial_NodesPosition_End[i][j].ToString("f6");
                        }
                    }
                }
                if(Frequency>0)
                {
                    recordFileHead += ("\r\n" +Frequency.ToString("f1"));
                    isRecordInitial = true;
                }
            }
            catch(Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Opens the folder dialog; if it is cancelled or yields an empty path, folderPath becomes
        /// the default MotionFiles folder. The dialog's own result is still returned, so false
        /// means the default is now in use.
        /// </summary>
        public static bool SelectRecordFolderPath(ref string folderPath)
        {
            bool ok = SelectPath.SelectFolderPath(ref folderPath);
            if (ok == false || folderPath == "")
            {
                folderPath = SelectPath.getDefaultFolderPath();
            }
            return ok;
        }
        public static string SelectDefaultRecordFolderPath()
        {
            return SelectPath.getDefaultFolderPath();
        }
        /// <summary>
        /// Produces motionData_ followed by the timestamp from getCurrentTime, so names differ from
        /// one second to the next.
        /// </summary>
        public static string SelectDefaultRecordFileName()
        {
            return "motionData_" + SelectPath.getCurrentTime();
        }

        /// <summary>
        /// Appends to whatever header already exists, so calling it after the parameterised
        /// constructor, or twice, adds lines instead of replacing them. Unlike the constructor, it
        /// puts \r\n before the start positions when the header is non-empty. Any exception, such
        /// as a node row with fewer than three values, is swallowed and reported as false, possibly
        /// leaving the header half-built.
        /// </summary>
        public bool Record_Initial(double[][] Initial_NodesPosition, double[][] Initial_NodesPosition_End, double Frequency)
        {
            try
            {
                int nodes = 0;
                if (Initial_NodesPosition != null)
                {
                    nodes = Initial_NodesPosition.Length;
                    if (recordFileHead != "")
                        recordFileHead += "\r\n";
                    recordFileHead+= (Initial_NodesPosition[0][0].ToString("f6") + " " + Initial_NodesPosition[0][1].ToString("f6") + " " +  Initial_NodesPosition[0][2].ToString("f6"));
                    for (byte i = 1; i < nodes; i++)
                    {
                        for (byte j = 0; j < 3; j++)
                        {
                            recordFileHead += " " + Initial_NodesPosition[i][j].ToString("f6");
                        }
                    }
                }
                if (Initial_NodesPosition_End != null)
                {
                    nodes = Initial_NodesPosition_End.Length;
                    recordFileHead += ("\r\n" + Initial_NodesPosition_End[0][0].ToString("f6") + " " + Initial_NodesPosition_End[0][1].ToString("f6") + " " +  Initial_NodesPosition_End[0][2].ToString("f6"));
                    for (byte i = 1; i < nodes; i++)
                    {
                        for (byte j = 0; j < 3; j++)
                        {
                            recordFileHead +=" "+ Initial_NodesPosition_End[i][j].ToString("f6");
                        }
                    }
                }
                if (Frequency > 0)
                {
                    recordFileHead +=("\r\n" + Frequency.ToString("f1"));
                    isRecordInitial = true;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// Opens MotionFiles/motionData.mt under the working directory, overwriting any earlier
        /// file at that path, then writes the header. Any writer still open is closed first, so
        /// starting again never leaves an earlier handle open.
        /// </summary>
        public bool Record_Start()
        {
            if (isRecordInitial == false)
                return false;
            try
            {
                Close();
                RecordPath = SelectPath.getDefaultFolderPath() + "/motionData.mt";
                sw = new StreamWriter(RecordPath, false);
                sw.WriteLine(recordFileHead);
                return true;
            }
            catch
            {
                Close();
                return false;
            }
        }
        /// <summary>
        /// Writes to FileName plus .mt inside FolderPath, creating the folder when needed and
        /// overwriting an existing file of that name.
        /// </summary>
        public bool Record_Start(string FolderPath, string FileName)
        {
            if (isRecordInitial == false)
                return false;
            try
            {
                Close();
                string path = "";
                bool lastChar_IsSeparator = false;
                int length = FolderPath.Length;
                string tempChar = "";
                // Rebuilds the folder path so every run of '/' or apostrophe characters becomes a
                // single '/', and a trailing run is dropped. Example: a//b'c/ becomes a/b/c.
                // Backslashes pass through unchanged.
                for (int i = 0; i < length; i++)
                {
                    tempChar = FolderPath[i].ToString();
                    if (tempChar != "/" && tempChar != "'")
                    {
                        if (lastChar_IsSeparator == true)
                        {
                            path += "/";
                            lastChar_IsSeparator = false;
                        }
                        path += tempChar;
                    }
                    else
                        lastChar_IsSeparator = true;
                }
                // Directory.CreateDirectory creates any missing folders along the path and does
                // nothing when the folder already exists.
                if (!File.Exists(path))
                    Directory.CreateDirectory(path);
                RecordPath = path + "/" + FileName + recordFileType;
                sw = new StreamWriter(RecordPath, false);
                sw.WriteLine(recordFileHead);
                return true;
            }
            catch
            {
                Close();
                return false;
            }
        }
        /// <summary>
        /// Writes the caller's line unchanged; returns false when no file is open or the write
        /// throws.
        /// </summary>
        public bool Record_On(string MotionData)
        {
            if (sw == null)
                return false;
            try
            {
                sw.WriteLine(MotionData);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Each frame line is the root position followed by every node's quaternion, in the layout
        /// built by ToString.
        /// </summary>
        public bool Record_On(double[][] quaternion, double[] RootPosition)
        {
            if (sw == null)
                return false;
            try
            {
                string motionData = ToString(quaternion, RootPosition);
                sw.WriteLine(motionData);
                return true;
            }
            catch
            {
                return false;
            }
        }
        
        public bool Record_On(double[][] quaternion, double[][] nodesPosition)
        {
            if (sw == null)
                return false;
            try
            {
                string motionData = ToString(quaternion, nodesPosition);
                sw.WriteLine(motionData);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void Record_End()
        {
            Close();
        }
        /// <summary>
        /// Flushes before closing so buffered frames reach the disk. Errors are ignored, and sw
        /// becomes null only when both flush and close succeed.
        /// </summary>
        private void Close()
        {
            try
            {
                if (sw != null)
                {
                    sw.Flush();
                    sw.Close();
                    sw = null;
                }
            }
            catch { }
        }
        
        /// <summary>
        /// Writes the root x y z with six decimals, then four values per quaternion with four
        /// decimals. Example: root (1,2,3) and one quaternion (1,0,0,0) give 1.000000 2.000000
        /// 3.000000 1.0000 0.0000 0.0000 0.0000.
        /// </summary>
        private string ToString(double[][] quaternion, double[] RootPosition)
        {
            string data = "";
            data = RootPosition[0].ToString("f6") + " " + RootPosition[1].ToString("f6") + " " + RootPosition[2].ToString("f6");
            int nodes = quaternion.Length;
            for (byte i = 0; i < nodes; i++)
                data += " " + quaternion[i][0].ToString("f4") + " " + quaternion[i][1].ToString("f4") + " " + quaternion[i][2].ToString("f4") + " " + quaternion[i][3].ToString("f4");
            return data;
        }
        /// <summary>
        /// Same layout as the other overload, but every node position (three values each) takes the
        /// place of the single root position; nodesPosition must hold at least one node.
        /// </summary>
        private string ToString(double[][] quaternion, double[][] nodesPosition)
        {
            string data = "";
            int nodes = nodesPosition.Length;
            data = nodesPosition[0][0].ToString("f6") + " " + nodesPosition[0][1].ToString("f6") + " " + nodesPosition[0][2].ToString("f6");
            for (byte i = 1; i < nodes; i++)
                data += " " + nodesPosition[i][0].ToString("f6") + " " + nodesPosition[i][1].ToString("f6") + " " + nodesPosition[i][2].ToString("f6");


            nodes = quaternion.Length;
            for (byte i = 0; i < nodes; i++)
                data += " " + quaternion[i][0].ToString("f4") + " " + quaternion[i][1].ToString("f4") + " " + quaternion[i][2].ToString("f4") + " " + quaternion[i][3].ToString("f4");
            return data;
        }
    }

    class SelectPath
    {
        /// <summary>
        /// Returns the local time as the year, then month, day, hour, minute and second each padded
        /// to two digits, with no separators.
        /// </summary>
        public static string getCurrentTime()
        {
            DateTime NowTime = System.DateTime.Now;
            return "" + NowTime.Year + NowTime.Month.ToString("00") + NowTime.Day.ToString("00") + NowTime.Hour.ToString("00") + NowTime.Minute.ToString("00") + NowTime.Second.ToString("00");
        }
        /// <summary>
        /// Builds the folder under the current working directory with backslashes turned into '/',
        /// creating it when absent, so callers get a folder that exists.
        /// </summary>
        public static string getDefaultFolderPath(string lastFolder = "MotionFiles")
        {
            string strPath = Environment.CurrentDirectory + "/" + lastFolder;
            strPath = strPath.Replace("\\", "/");
            if (!File.Exists(strPath))
                Directory.CreateDirectory(strPath);
            return strPath;
        }

        /// <summary>
        /// Wraps the Win32 folder dialog; on cancel or any exception, FolderPath is cleared to
        /// empty and false is returned.
        /// </summary>
        public static bool SelectFolderPath(ref string FolderPath)
        {
            try
            {
                if (GetPath_win32.OpenFolderDialog(ref FolderPath))
                {
                    FolderPath = FolderPath.Replace("\\", "/");
                    return true;
                }
                else
                {
                    FolderPath = "";
                    return false;
                }
            }
            catch
            {
                FolderPath = "";
                return false;
            }
        }

        public static bool SelectFilePath(ref string FilePath)
        {
            try
            {
                if (GetPath_win32.OpenFileDialog(ref FilePath))
                {
                    FilePath = FilePath.Replace("\\", "/");
                    return true;
                }
                else
                {
                    FilePath = "";
                    return false;
                }
            }
            catch
            {
                FilePath = "";
                return false;
            }
        }

        /// <summary>
        /// Splits a chosen .mt file into its folder and its bare name. Example: C:/data/run1.mt
        /// gives C:/data and run1. A name without .mt, or a path without '/', makes Substring
        /// throw; the catch then clears both outputs and returns false.
        /// </summary>
        public static bool SelectFilePath(ref string RecordFolderPath,ref string RecordFileName)
        {
            try
            {
                string filePath = "";
                if (GetPath_win32.OpenFileDialog(ref filePath))
                {
                    filePath = filePath.Replace("\\", "/");
                    RecordFolderPath = filePath.Substring(0, filePath.LastIndexOf("/"));
                    RecordFileName = filePath.Substring(filePath.LastIndexOf("/") + 1);
                    RecordFileName = RecordFileName.Substring(0, RecordFileName.LastIndexOf(".mt"));
                    return true;
                }
                else
                {
                    RecordFolderPath = "";
                    RecordFileName = "";
                    return false;
                }
            }
            catch
            {
                RecordFolderPath = "";
                RecordFileName = "";
                return false;
            }
        }

        /// <summary>
        /// Save-dialog counterpart of SelectFilePath, which clears the path in the same way on
        /// cancel or error.
        /// </summary>
        static private bool SelectSavePath(ref string FilePath)
        {
            try
            {
                if (GetPath_win32.SaveFileDialog(ref FilePath))
                {

                    FilePath = FilePath.Replace("\\", "/");
                    return true;
                }
                else
                {
                    FilePath = "";
                    return false;
                }
            }
            catch
            {
                FilePath = "";
                return false;
            }
        }
    }


}
