using System;
using System.IO;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace GarreVik
{
    public class ExportHandBvh
    {
        /// <summary>
        /// Supplies QuaternionToEuler and GetRelativeEuler to ObtainRelativeEuler; one instance is
        /// created in the constructor and reused for every frame of every export.
        /// </summary>
        QuaternionAlgorithm qa;

        const byte const_nodes_model = 32;
        /// <summary>
        /// Count of computed finger-tip points, five per hand, which become the End Site offsets.
        /// </summary>
        const byte const_nodes_model_end = 10;
        /// <summary>
        /// Count of computed finger-root points, four per hand for fingers 1 to 4, placed between
        /// the hand node and each of those fingers' first measured node; finger 0 joins the hand
        /// directly.
        /// </summary>
        const byte const_nodes_fingerRoot = 8;
        /// <summary>
        /// Set by ExportCancel on the caller's thread and polled by both read loops in
        /// CreateBvhFile; it is cleared only when CreateBvhFile starts, so a cancel issued before
        /// the worker reaches that point is lost.
        /// </summary>
        bool exportCancel;
        /// <summary>
        /// Raised by Export and lowered by ExportProcessing before the conversion starts, so the
        /// worker body runs once per Export call.
        /// </summary>
        bool isExportStart;
        /// <summary>
        /// Result of the last export, read through IsExportOk. Export sets it to true before
        /// starting the worker, so it reads true while an export is still running and turns false
        /// only when CreateBvhFile returns false.
        /// </summary>
        bool isExportEndOk = true;
        /// <summary>
        /// This field and the three path fields below hold Export's arguments for the worker,
        /// because a ThreadStart delegate takes no parameters.
        /// </summary>
        string  rotationOrderBvh = "YXZ";
        Thread exportThread;
        string recordPath;
        string folderPath_Export;
        string fileName_Export;
        /// <summary>
        /// Fraction from 0 to 1 written by the worker and read through ExportProgress. It creeps up
        /// to 0.01 during the counting pass, then rises by a fixed step per line read. It ends at 1
        /// on success and is reset to 0 on failure.
        /// </summary>
        float exportProgress;
        /// <summary>
        /// True unless the most recent finished export failed; it cannot tell the caller whether an
        /// export is still in progress.
        /// </summary>
        public bool IsExportOk
        {
            get
            {
                return isExportEndOk;
            }
        }
        public float ExportProgress
        {
            get
            {
                return exportProgress;
            }
        }
        //*******  文件头
        string str_Root = "0.0000 0.0000 0.0000";
        /// <summary>
        /// Each str_ field holds the three OFFSET numbers of one BVH joint as text in
        /// Coordinate2String's four-decimal form. updateBvhFileHead rewrites all of them from the
        /// rest-pose line, and the header text is built only after that succeeds, so the zero
        /// defaults never reach a written header.
        /// </summary>
        string str_RightHand = "0.0000 0.0000 0.0000";
        //=============================================
        string str_RightFinger00 = "0.0000 0.0000 0.0000";
        string str_RightFinger01 = "0.0000 0.0000 0.0000";
        string str_RightFinger02 = "0.0000 0.0000 0.0000";
        string str_RightFinger1 = "0.0000 0.0000 0.0000";
        string str_RightFinger10 = "0.0000 0.0000 0.0000";
        string str_RightFinger11 = "0.0000 0.0000 0.0000";
        string str_RightFinger12 = "0.0000 0.0000 0.0000";
        string str_RightFinger2 = "0.0000 0.0000 0.0000";
        string str_RightFinger20 = "0.0000 0.0000 0.0000";
        string str_RightFinger21 = "0.0000 0.0000 0.0000";
        string str_RightFinger22 = "0.0000 0.0000 0.0000";
        string str_RightFinger3 = "0.0000 0.0000 0.0000";
        string str_RightFinger30 = "0.0000 0.0000 0.0000";
        string str_RightFinger31 = "0.0000 0.0000 0.0000";
        string str_RightFinger32 = "0.0000 0.0000 0.0000";
        string str_RightFinger4 = "0.0000 0.0000 0.0000";
        string str_RightFinger40 = "0.0000 0.0000 0.0000";
        string str_RightFinger41 = "0.0000 0.0000 0.0000";
        string str_RightFinger42 = "0.0000 0.0000 0.0000";
        //=============================================
        string str_LeftHand = "0.0000 0.0000 0.0000";
        string str_LeftFinger00 = "0.0000 0.0000 0.0000";
        string str_LeftFinger01 = "0.0000 0.0000 0.0000";
        string str_LeftFinger02 = "0.0000 0.0000 0.0000";
        string str_LeftFinger1 = "0.0000 0.0000 0.0000";
        string str_LeftFinger10 = "0.0000 0.0000 0.0000";
        string str_LeftFinger11 = "0.0000 0.0000 0.0000";
        string str_LeftFinger12 = "0.0000 0.0000 0.0000";
        string str_LeftFinger2 = "0.0000 0.0000 0.0000";
        string str_LeftFinger20 = "0.0000 0.0000 0.0000";
        string str_LeftFinger21 = "0.0000 0.0000 0.0000";
        string str_LeftFinger22 = "0.0000 0.0000 0.0000";
        string str_LeftFinger3 = "0.0000 0.0000 0.0000";
        string str_LeftFinger30 = "0.0000 0.0000 0.0000";
        string str_LeftFinger31 = "0.0000 0.0000 0.0000";
        string str_LeftFinger32 = "0.0000 0.0000 0.0000";
        string str_LeftFinger4 = "0.0000 0.0000 0.0000";
        string str_LeftFinger40 = "0.0000 0.0000 0.0000";
        string str_LeftFinger41 = "0.0000 0.0000 0.0000";
        string str_LeftFinger42 = "0.0000 0.0000 0.0000";
        //=============================================
        string str_RightFinger0End = "0.0000 0.0000 0.0000";
        string str_RightFinger1End = "0.0000 0.0000 0.0000";
        string str_RightFinger2End = "0.0000 0.0000 0.0000";
        string str_RightFinger3End = "0.0000 0.0000 0.0000";
        string str_RightFinger4End = "0.0000 0.0000 0.0000";
        //=============================================
        string str_LeftFinger0End = "0.0000 0.0000 0.0000";
        string str_LeftFinger1End = "0.0000 0.0000 0.0000";
        string str_LeftFinger2End = "0.0000 0.0000 0.0000";
        string str_LeftFinger3End = "0.0000 0.0000 0.0000";
        string str_LeftFinger4End = "0.0000 0.0000 0.0000";
        /// <summary>
        /// Midpoint of the right hand (node 0) and left hand (node 16) in BVH axes, taken from the
        /// rest-pose line. It is the origin for both hands' OFFSETs and is subtracted from every
        /// frame's hand positions, so Motion_Geography2Bvh depends on updateBvhFileHead having run
        /// first.
        /// </summary>
        double[] midRLHandPosition_Bvh;
        public ExportHandBvh()
        {
            qa = new QuaternionAlgorithm();
        }
        /// <summary>
        /// 选择录制数据文件的位置
        /// RecordFilePath：获取数据录制文件全路径
        /// 返回值：是否成功选择数据录制文件
        /// </summary>
        public static bool SelectRecordFilePath(ref string RecordFilePath)
        {
            return SelectPath.SelectFilePath(ref RecordFilePath);
        }
        /// <summary>
        /// 选择录制数据文件的位置
        /// RecordFolderPath：获取数据录制文件夹路径；RecordFileName：获取数据录制文件名
        /// 返回值：是否成功选择数据录制文件
        /// </summary>
        public static bool SelectRecordFilePath(ref string RecordFolderPath, ref string RecordFileName)
        {
            return SelectPath.SelectFilePath(ref RecordFolderPath, ref RecordFileName);
        }
        /// <summary>
        /// 选择 Bvh 文件导出文件夹
        /// folderPath：获取文件路径
        /// 返回值：是否成功选择导出文件夹
        /// </summary>
        public static bool SelectExportFolderPath(ref string folderPath)
        {
            bool result = SelectPath.SelectFolderPath(ref folderPath);
            // When the dialog fails or yields an empty path, folderPath is replaced with the
            // default MotionFiles folder, yet the dialog's own result is returned, so a false
            // return still leaves a usable folder in folderPath.
            if (!result || folderPath == "")
            {
                folderPath = SelectPath.getDefaultFolderPath("MotionFiles");
            }
            return result;
        }
        public static string SelectDefaultExportFolderPath()
        {
            // Same default folder that SelectExportFolderPath falls back to.
            return SelectPath.getDefaultFolderPath("MotionFiles");
        }
        public static string SelectDefaultExportFileName()
        {
            // The name is handBvh_ followed by the text from SelectPath.getCurrentTime;
            // CreateBvhFile adds the .bvh extension later.
            return "handBvh_" + SelectPath.getCurrentTime();
        }
        /// <summary>
        /// 导出 Bvh
        /// RecordPath：数据录制文件路径
        /// FolderPath_Export：Bvh文件导出路径
        /// FileName_Export：Bvh文件名称
        /// RotationOrderBvh：Bvh骨骼旋转顺序
        /// 返回值：导出Bvh是否成功开启
        /// </summary>
        public bool Export(string RecordPath, string FolderPath_Export, string FileName_Export, string RotationOrderBvh = "YXZ")
        {
            try
            {
                // Only the record file must already exist; the output folder is created if needed.
                // Any exception from these checks, such as one from a malformed path, makes Export
                // return false without starting a thread.
                if (!File.Exists(RecordPath))
                {
                    return false;
                }
                // File.Exists is false for a directory, so this branch also runs for an existing
                // folder; Directory.CreateDirectory does nothing when the folder is already there.
                if (!File.Exists(FolderPath_Export))
                {
                    Directory.CreateDirectory(FolderPath_Export);
                }
            }
            catch
            {
                return false;
            }
            recordPath = RecordPath;
            folderPath_Export = FolderPath_Export;
            fileName_Export = FileName_Export;
            rotationOrderBvh = RotationOrderBvh;
            // Calling Export again while a worker is still running overwrites these fields and
            // exportThread, and both workers then share the same progress and cancel fields.
            isExportStart = true;
            isExportEndOk = true;
            exportThread = new Thread(new ThreadStart(ExportProcessing));
            // A background thread does not keep the process alive, so closing the application ends
            // an unfinished export.
            exportThread.IsBackground = true;
            exportThread.Start();

            // True means only that the worker started; the outcome shows up later through
            // IsExportOk and ExportProgress.
            return true;
        }
        void ExportProcessing()
        {
            if (isExportStart)
            {
                isExportStart = false;
                // The return value of CreateBvhFile becomes the public IsExportOk result.
                isExportEndOk = CreateBvhFile(recordPath, folderPath_Export, fileName_Export, rotationOrderBvh);

                exportThread.Abort();
                exportThread = null;
            }
        }
        /// <summary>
        /// 停止导出
        /// </summary>
        public void ExportCancel()
        {
            // Only raises the flag. The loops in CreateBvhFile stop at their next line, so an
            // export cut short fails the frame-count test and its partial .bvh file is deleted.
            exportCancel = true;
        }
        bool CreateBvhFile(string RecordPath, string FolderPath_Export, string FileName_Export, string RotationOrder_Bvh = "YXZ")
        {
            StreamReader recordReader = null;
            StreamWriter bvhWriter = null;
            string bvh_fullPath = null;
            bool isWriteOk = false;

            // Both shared fields are reset here, so a new export never starts with an earlier
            // cancel or progress value.
            exportCancel = false;
            exportProgress = 0;
            try
            {
                if (!File.Exists(FolderPath_Export))
                {
                    Directory.CreateDirectory(FolderPath_Export);
                }
                // The name gets a .bvh extension. An existing file of that name is overwritten,
                // because the writer below is opened with append set to false.
                bvh_fullPath = FolderPath_Export + "/" + FileName_Export + ".bvh"; 
                if (!File.Exists(RecordPath))
                {
                    return false;
                }
                recordReader = new StreamReader(RecordPath);
                bvhWriter = new StreamWriter(bvh_fullPath, false);

                int lineCount = 0;
                string strLine = null;
                string strLine_First = null;
                //取得数据录制文件行数
                int line = 0;
                while (!recordReader.EndOfStream && !exportCancel)
                {
                    line++;
                    strLine = recordReader.ReadLine();
                    if (line > 2 && strLine != null)
                    {
                        lineCount++;
                        if (line == 3)
                        {
                            strLine_First = strLine;
                        }
                    }
                    // The counting pass adds 0.0000001 per line until progress reaches 0.01, so a
                    // 100,000-line record brings progress to about 0.01 before conversion starts.
                    if(exportProgress < 0.01f)
                    { 
                        exportProgress += 0.0000001f;
                    }
                }
                if (lineCount > 1 && strLine != null)
                {
                    if (strLine.Split(' ').Length != strLine_First.Split(' ').Length)
                    {
                        lineCount--;
                    }
                }
                float exportProgressStep = 0;
                if (lineCount > 0)
                {
                     // The rest of the progress range is split among the frame lines plus the two
                     // header lines, one step per line read in the second pass. With progress at
                     // 0.0001 and 98 frames, the step is 0.9999 / 100, about 0.01. With no frames,
                     // the step stays 0.
                     exportProgressStep = (1- exportProgress) / (lineCount + 2);
                }

                recordReader.Close();
                recordReader = null;
                // The reader is reopened so the converting pass starts again from the top of the
                // file.
                recordReader = new StreamReader(RecordPath);

                line = 0;
                string initial_NodesPosition_Line = null;
                int writeCount = 0;
                while (((strLine = recordReader.ReadLine()) != null) && !exportCancel)
                {
                    line++;
                    if (line > 2)
                    {
                        string motion_Bvh = null;
                        if (Motion_Geography2Bvh(strLine, ref motion_Bvh, RotationOrder_Bvh))
                        {
                            // Writing stops at lineCount rows, so a last line dropped from the
                            // count by the field check is not written even if it converts.
                            if (writeCount < lineCount)
                            {
                                bvhWriter.WriteLine(motion_Bvh);
                                writeCount++;
                            }
                        }
                        else
                        {
                            // A line that fails to convert ends the loop, but isWriteOk is decided
                            // again below by comparing writeCount with lineCount. A failing
                            // cut-off last line that was already excluded from the count therefore
                            // still ends in success.
                            isWriteOk = false;
                            break;
                        }
                    }
                    else if (line == 1)
                    {
                        // A rest-pose line without exactly 32 coordinate triples stops the export
                        // before any header text is written.
                        initial_NodesPosition_Line = strLine;
                        if (!updateBvhFileHead(initial_NodesPosition_Line))
                        {
                            isWriteOk = false;
                            break;
                        }
                        // Builds the rotation channel names from the first three letters of the
                        // order; for example, YXZ gives Yrotation Xrotation Zrotation. An order
                        // shorter than three characters throws here and ends in the catch block.
                        string strOrder = RotationOrder_Bvh[0] + "rotation " + RotationOrder_Bvh[1] + "rotation " + RotationOrder_Bvh[2] + "rotation";
                        // Joint blocks are written depth-first: Root, then RightHand with fingers
                        // 0 to 4, then LeftHand with fingers 0 to 4. This order, and the 6 or 3
                        // channels per joint, must match the order of values in each row from
                        // Motion_Geography2Bvh: 132 numbers per frame.
                        bvhWriter.WriteLine("HIERARCHY");
                        bvhWriter.WriteLine("ROOT Root\r\n{\r\n  OFFSET " + str_Root + "\r\n  CHANNELS 6 Xposition Yposition Zposition " + strOrder);
                        // Finger 0 has three rotating joints hanging directly from the hand.
                        // Fingers 1 to 4 each start with a joint at a computed finger root
                        // followed by three joints at measured nodes, and every finger ends in an
                        // End Site.
                        bvhWriter.WriteLine("  JOINT RightHand\r\n  {\r\n    OFFSET " + str_RightHand + "\r\n    CHANNELS 6 Xposition Yposition Zposition "
                            + strOrder + "\r\n    JOINT RightFinger00\r\n    {\r\n      OFFSET " + str_RightFinger00 + "\r\n      CHANNELS 3 " + strOrder +
                             "\r\n      JOINT RightFinger01\r\n      {\r\n        OFFSET " + str_RightFinger01 + "\r\n        CHANNELS 3 " + strOrder +
                             "\r\n        JOINT RightFinger02\r\n        {\r\n          OFFSET " + str_RightFinger02 + "\r\n          CHANNELS 3 " + strOrder +
                             "\r\n          End Site\r\n          {\r\n            OFFSET " + str_RightFinger0End + "\r\n           }\r\n         }\r\n      }\r\n    }");
                        bvhWriter.WriteLine("   JOINT RightFinger1\r\n   {\r\n      OFFSET " + str_RightFinger1 + "\r\n      CHANNELS 3 " + strOrder +
                             "\r\n      JOINT RightFinger10\r\n      {\r\n        OFFSET " + str_RightFinger10 + "\r\n        CHANNELS 3 " + strOrder +
                             "\r\n        JOINT RightFinger11\r\n        {\r\n          OFFSET " + str_RightFinger11 + "\r\n          CHANNELS 3 " + strOrder +
                             "\r\n          JOINT RightFinger12\r\n          {\r\n            OFFSET " + str_RightFinger12 + "\r\n            CHANNELS 3 " + strOrder +
                             "\r\n            End Site\r\n            {\r\n              OFFSET " + str_RightFinger1End + "\r\n             }\r\n           }\r\n        }\r\n      }\r\n    }");
                        bvhWriter.WriteLine("   JOINT RightFinger2\r\n   {\r\n      OFFSET " + str_RightFinger2 + "\r\n      CHANNELS 3 " + strOrder +
                             "\r\n      JOINT RightFinger20\r\n      {\r\n        OFFSET " + str_RightFinger20 + "\r\n        CHANNELS 3 " + strOrder +
                             "\r\n        JOINT RightFinger21\r\n        {\r\n          OFFSET " + str_RightFinger21 + "\r\n          CHANNELS 3 " + strOrder +
                             "\r\n          JOINT RightFinger22\r\n          {\r\n            OFFSET " + str_RightFinger22 + "\r\n            CHANNELS 3 " + strOrder +
                             "\r\n            End Site\r\n            {\r\n              OFFSET " + str_RightFinger2End + "\r\n             }\r\n           }\r\n        }\r\n      }\r\n    }");
                        bvhWriter.WriteLine("   JOINT RightFinger3\r\n   {\r\n      OFFSET " + str_RightFinger3 + "\r\n      CHANNELS 3 " + strOrder +
                             "\r\n      JOINT RightFinger30\r\n      {\r\n        OFFSET " + str_RightFinger30 + "\r\n        CHANNELS 3 " + strOrder +
                             "\r\n        JOINT RightFinger31\r\n        {\r\n          OFFSET " + str_RightFinger31 + "\r\n          CHANNELS 3 " + strOrder +
                             "\r\n          JOINT RightFinger32\r\n          {\r\n            OFFSET " + str_RightFinger32 + "\r\n            CHANNELS 3 " + strOrder +
                             "\r\n            End Site\r\n            {\r\n              OFFSET " + str_RightFinger3End + "\r\n             }\r\n           }\r\n        }\r\n      }\r\n    }");
                        // The extra brace at the end of this block closes the RightHand joint.
                        bvhWriter.WriteLine("   JOINT RightFinger4\r\n   {\r\n      OFFSET " + str_RightFinger4 + "\r\n      CHANNELS 3 " + strOrder +
                             "\r\n      JOINT RightFinger40\r\n      {\r\n        OFFSET " + str_RightFinger40 + "\r\n        CHANNELS 3 " + strOrder +
                             "\r\n        JOINT RightFinger41\r\n        {\r\n          OFFSET " + str_RightFinger41 + "\r\n          CHANNELS 3 " + strOrder +
                             "\r\n          JOINT RightFinger42\r\n          {\r\n            OFFSET " + str_RightFinger42 + "\r\n            CHANNELS 3 " + strOrder +
                             "\r\n            End Site\r\n            {\r\n              OFFSET " + str_RightFinger4End + "\r\n             }\r\n           }\r\n        }\r\n      }\r\n    }\r\n  }");
                        bvhWriter.WriteLine("  JOINT LeftHand\r\n  {\r\n    OFFSET " + str_LeftHand + "\r\n    CHANNELS 6 Xposition Yposition Zposition "
                            + strOrder + "\r\n    JOINT LeftFinger00\r\n    {\r\n      OFFSET " + str_LeftFinger00 + "\r\n      CHANNELS 3 " + strOrder +
                             "\r\n      JOINT LeftFinger01\r\n      {\r\n        OFFSET " + str_LeftFinger01 + "\r\n        CHANNELS 3 " + strOrder +
                             "\r\n        JOINT LeftFinger02\r\n        {\r\n          OFFSET " + str_LeftFinger02 + "\r\n          CHANNELS 3 " + strOrder +
                             "\r\n          End Site\r\n          {\r\n            OFFSET " + str_LeftFinger0End + "\r\n           }\r\n         }\r\n      }\r\n    }");
                        bvhWriter.WriteLine("   JOINT LeftFinger1\r\n   {\r\n      OFFSET " + str_LeftFinger1 + "\r\n      CHANNELS 3 " + strOrder +
                             "\r\n      JOINT LeftFinger10\r\n      {\r\n        OFFSET " + str_LeftFinger10 + "\r\n        CHANNELS 3 " + strOrder +
                             "\r\n        JOINT LeftFinger11\r\n        {\r\n          OFFSET " + str_LeftFinger11 + "\r\n          CHANNELS 3 " + strOrder +
                             "\r\n          JOINT LeftFinger12\r\n          {\r\n            OFFSET " + str_LeftFinger12 + "\r\n            CHANNELS 3 " + strOrder +
                             "\r\n            End Site\r\n            {\r\n              OFFSET " + str_LeftFinger1End + "\r\n             }\r\n           }\r\n        }\r\n      }\r\n    }");
                        bvhWriter.WriteLine("   JOINT LeftFinger2\r\n   {\r\n      OFFSET " + str_LeftFinger2 + "\r\n      CHANNELS 3 " + strOrder +
                             "\r\n      JOINT LeftFinger20\r\n      {\r\n        OFFSET " + str_LeftFinger20 + "\r\n        CHANNELS 3 " + strOrder +
                             "\r\n        JOINT LeftFinger21\r\n        {\r\n          OFFSET " + str_LeftFinger21 + "\r\n          CHANNELS 3 " + strOrder +
                             "\r\n          JOINT LeftFinger22\r\n          {\r\n            OFFSET " + str_LeftFinger22 + "\r\n            CHANNELS 3 " + strOrder +
                             "\r\n            End Site\r\n            {\r\n              OFFSET " + str_LeftFinger2End + "\r\n             }\r\n           }\r\n        }\r\n      }\r\n    }");
                        bvhWriter.WriteLine("   JOINT LeftFinger3\r\n   {\r\n      OFFSET " + str_LeftFinger3 + "\r\n      CHANNELS 3 " + strOrder +
                             "\r\n      JOINT LeftFinger30\r\n      {\r\n        OFFSET " + str_LeftFinger30 + "\r\n        CHANNELS 3 " + strOrder +
                             "\r\n        JOINT LeftFinger31\r\n        {\r\n          OFFSET " + str_LeftFinger31 + "\r\n          CHANNELS 3 " + strOrder +
                             "\r\n          JOINT LeftFinger32\r\n          {\r\n            OFFSET " + str_LeftFinger32 + "\r\n            CHANNELS 3 " + strOrder +
                             "\r\n            End Site\r\n            {\r\n              OFFSET " + str_LeftFinger3End + "\r\n             }\r\n           }\r\n        }\r\n      }\r\n    }");
                        // The closing braces of this block end LeftHand and then Root, finishing
                        // the HIERARCHY.
                        bvhWriter.WriteLine("   JOINT LeftFinger4\r\n   {\r\n      OFFSET " + str_LeftFinger4 + "\r\n      CHANNELS 3 " + strOrder +
                             "\r\n      JOINT LeftFinger40\r\n      {\r\n        OFFSET " + str_LeftFinger40 + "\r\n        CHANNELS 3 " + strOrder +
                             "\r\n        JOINT LeftFinger41\r\n        {\r\n          OFFSET " + str_LeftFinger41 + "\r\n          CHANNELS 3 " + strOrder +
                             "\r\n          JOINT LeftFinger42\r\n          {\r\n            OFFSET " + str_LeftFinger42 + "\r\n            CHANNELS 3 " + strOrder +
                             "\r\n            End Site\r\n            {\r\n              OFFSET " + str_LeftFinger4End + "\r\n             }\r\n           }\r\n        }\r\n      }\r\n    }\r\n  }\r\n}");

                    }
                    else if (line == 2)
                    {
                        double[] frequency = StringToDec(strLine);
                        bvhWriter.WriteLine("MOTION\r\nFrames: " + lineCount.ToString() + "\r\nFrame Time: " + (1.0 / frequency[0]).ToString("f4", CultureInfo.InvariantCulture));
                    }

                    // Every line read, header lines included, advances progress by one step, which
                    // is why the step divides by lineCount + 2; the cap keeps rounding from
                    // pushing it past 1.
                    exportProgress += exportProgressStep;
                    if(exportProgress>1.0f)
                    { 
                        exportProgress = 1.0f;
                    }
                }
                if (writeCount == lineCount && line >= 2)
                {
                    isWriteOk = true;
                    exportProgress = 1.0f;
                }
                else
                {
                    isWriteOk = false;
                    exportProgress = 0;
                }
                recordReader.Close();
                recordReader = null;

                bvhWriter.Flush();
                bvhWriter.Close();
                bvhWriter = null;

                // A failed or cut-short export leaves no partial .bvh behind.
                if (!isWriteOk)
                {
                    DeleteFile(bvh_fullPath);
                }
                return isWriteOk;
            }
            catch
            {
                if (recordReader != null)
                {
                    recordReader.Close();
                    recordReader = null;
                }
                if (bvhWriter != null)
                {
                    bvhWriter.Flush();
                    bvhWriter.Close();
                    bvhWriter = null;
                }
                if (!isWriteOk)
                {
                    DeleteFile(bvh_fullPath);
                }
                exportProgress = 0;
                return false;
            }
        }
        /// <summary>
        /// File.Delete is skipped when the path's attributes are exactly Directory. Any exception,
        /// including one for a missing path, is swallowed so cleanup errors do not escape
        /// CreateBvhFile's failure path.
        /// </summary>
        void DeleteFile(string path)
        {
            try
            {
                if (File.GetAttributes(path) != FileAttributes.Directory)
                {
                    File.Delete(path);
                }
            }
            catch
            { }
        }
        /// <summary>
        /// Turns the rest-pose line into OFFSET text for all 51 joint and End Site entries and sets
        /// midRLHandPosition_Bvh. Positions are first moved into BVH axes, then the 18 computed
        /// points are added, and each OFFSET is the child point minus its parent point.
        /// </summary>
        bool updateBvhFileHead(string Initial_NodesPosition_Line)
        {
            double[][] initial_NodesPosition = Coordinate_String2Double(Initial_NodesPosition_Line);
            int initial_NodesCount = initial_NodesPosition.Length;
            // Coordinate_String2Double keeps only whole triples, so 96 values pass, 97 or 98 also
            // pass with the extras dropped, and 95 fail.
            if (initial_NodesCount != const_nodes_model)
            {
                return false;
            }
            for (byte i = 0; i < initial_NodesCount; i++)
            {
                // The positions are converted in place before anything is derived from them, so
                // the finger points and the midpoint are all in BVH axes and units.
                initial_NodesPosition[i] = CoordinateGeography2Bvh(initial_NodesPosition[i]);
            }
            double[][] initial_nodesPosition_end = new double[const_nodes_model_end][];
            double[][] initial_fingerRootPosition = new double[const_nodes_fingerRoot][];
            // GetVirtualNodesPosition returns false only for a node count other than 32, which was
            // ruled out above.
            GetVirtualNodesPosition(initial_NodesPosition, ref initial_nodesPosition_end, ref initial_fingerRootPosition);

            // 50 = 32 measured + 10 tips + 8 finger roots. The loop below runs i from 0 to 50
            // inclusive because case 0, Root, is one entry more.
            int nodesCount = initial_NodesCount + initial_nodesPosition_end.Length + initial_fingerRootPosition.Length;

            double[] nodePosition = new double[3];
            // For example, a right hand at (10, 0, 0) and a left hand at (-10, 0, 0) in BVH axes
            // give a midpoint of (0, 0, 0), so the hand OFFSETs become (10, 0, 0) and (-10, 0, 0).
            midRLHandPosition_Bvh = new double[] {
                                                0.5*(initial_NodesPosition[0][0]+initial_NodesPosition[16][0]),
                                                0.5*(initial_NodesPosition[0][1]+initial_NodesPosition[16][1]),
                                                0.5*(initial_NodesPosition[0][2]+initial_NodesPosition[16][2]) };
            for (byte i = 0; i <= nodesCount; i++)
            {
                switch (i)
                {
                    //*******  文件头
                    case 0:
                        // Root has zero offset, and its position channels are also written as
                        // zeros in every frame.
                        str_Root = Coordinate2String(new double[3]);
                        break;
                    case 1:
                        // Hand offsets are measured from the midpoint, which stands in the place
                        // of Root's position.
                        nodePosition = Sub(initial_NodesPosition[0], midRLHandPosition_Bvh);
                        str_RightHand = Coordinate2String(nodePosition);
                        break;
                    case 2:
                        nodePosition = Sub(initial_NodesPosition[1], initial_NodesPosition[0]);
                        str_RightFinger00 = Coordinate2String(nodePosition);
                        break;
                    case 3:
                        nodePosition = Sub(initial_NodesPosition[2], initial_NodesPosition[1]);
                        str_RightFinger01 = Coordinate2String(nodePosition);
                        break;
                    case 4:
                        nodePosition = Sub(initial_NodesPosition[3], initial_NodesPosition[2]);
                        str_RightFinger02 = Coordinate2String(nodePosition);
                        break;
                    case 5:
                        // The computed root point of fingers 1 to 4 is offset from the hand node.
                        // The finger's first measured node is then offset from that root point
                        // (case 6), not from the hand.
                        nodePosition = Sub(initial_fingerRootPosition[0], initial_NodesPosition[0]);
                        str_RightFinger1 = Coordinate2String(nodePosition);
                        break;
                    case 6:
                        nodePosition = Sub(initial_NodesPosition[4], initial_fingerRootPosition[0]);
                        str_RightFinger10 = Coordinate2String(nodePosition);
                        break;
                    case 7:
                        nodePosition = Sub(initial_NodesPosition[5], initial_NodesPosition[4]);
                        str_RightFinger11 = Coordinate2String(nodePosition);
                        break;
                    case 8:
                        nodePosition = Sub(initial_NodesPosition[6], initial_NodesPosition[5]);
                        str_RightFinger12 = Coordinate2String(nodePosition);
                        break;
                    case 9:
                        nodePosition = Sub(initial_fingerRootPosition[1], initial_NodesPosition[0]);
                        str_RightFinger2 = Coordinate2String(nodePosition);
                        break;
                    case 10:
                        nodePosition = Sub(initial_NodesPosition[7], initial_fingerRootPosition[1]);
                        str_RightFinger20 = Coordinate2String(nodePosition);
                        break;
                    case 11:
                        nodePosition = Sub(initial_NodesPosition[8], initial_NodesPosition[7]);
                        str_RightFinger21 = Coordinate2String(nodePosition);
                        break;
                    case 12:
                        nodePosition = Sub(initial_NodesPosition[9], initial_NodesPosition[8]);
                        str_RightFinger22 = Coordinate2String(nodePosition);
                        break;
                    case 13:
                        nodePosition = Sub(initial_fingerRootPosition[2], initial_NodesPosition[0]);
                        str_RightFinger3 = Coordinate2String(nodePosition);
                        break;
                    case 14:
                        nodePosition = Sub(initial_NodesPosition[10], initial_fingerRootPosition[2]);
                        str_RightFinger30 = Coordinate2String(nodePosition);
                        break;
                    case 15:
                        nodePosition = Sub(initial_NodesPosition[11], initial_NodesPosition[10]);
                        str_RightFinger31 = Coordinate2String(nodePosition);
                        break;
                    case 16:
                        nodePosition = Sub(initial_NodesPosition[12], initial_NodesPosition[11]);
                        str_RightFinger32 = Coordinate2String(nodePosition);
                        break;
                    case 17:
                        nodePosition = Sub(initial_fingerRootPosition[3], initial_NodesPosition[0]);
                        str_RightFinger4 = Coordinate2String(nodePosition);
                        break;
                    case 18:
                        nodePosition = Sub(initial_NodesPosition[13], initial_fingerRootPosition[3]);
                        str_RightFinger40 = Coordinate2String(nodePosition);
                        break;
                    case 19:
                        nodePosition = Sub(initial_NodesPosition[14], initial_NodesPosition[13]);
                        str_RightFinger41 = Coordinate2String(nodePosition);
                        break;
                    case 20:
                        nodePosition = Sub(initial_NodesPosition[15], initial_NodesPosition[14]);
                        str_RightFinger42 = Coordinate2String(nodePosition);
                        break;
                    case 21:
                        nodePosition = Sub(initial_NodesPosition[16], midRLHandPosition_Bvh);
                        str_LeftHand = Coordinate2String(nodePosition);
                        break;
                    case 22:
                        nodePosition = Sub(initial_NodesPosition[17], initial_NodesPosition[16]);
                        str_LeftFinger00 = Coordinate2String(nodePosition);
                        break;
                    case 23:
                        nodePosition = Sub(initial_NodesPosition[18], initial_NodesPosition[17]);
                        str_LeftFinger01 = Coordinate2String(nodePosition);
                        break;
                    case 24:
                        nodePosition = Sub(initial_NodesPosition[19], initial_NodesPosition[18]);
                        str_LeftFinger02 = Coordinate2String(nodePosition);
                        break;
                    case 25:
                        nodePosition = Sub(initial_fingerRootPosition[4], initial_NodesPosition[16]);
                        str_LeftFinger1 = Coordinate2String(nodePosition);
                        break;
                    case 26:
                        nodePosition = Sub(initial_NodesPosition[20], initial_fingerRootPosition[4]);
                        str_LeftFinger10 = Coordinate2String(nodePosition);
                        break;
                    case 27:
                        nodePosition = Sub(initial_NodesPosition[21], initial_NodesPosition[20]);
                        str_LeftFinger11 = Coordinate2String(nodePosition);
                        break;
                    case 28:
                        nodePosition = Sub(initial_NodesPosition[22], initial_NodesPosition[21]);
                        str_LeftFinger12 = Coordinate2String(nodePosition);
                        break;
                    case 29:
                        nodePosition = Sub(initial_fingerRootPosition[5], initial_NodesPosition[16]);
                        str_LeftFinger2 = Coordinate2String(nodePosition);
                        break;
                    case 30:
                        nodePosition = Sub(initial_NodesPosition[23], initial_fingerRootPosition[5]);
                        str_LeftFinger20 = Coordinate2String(nodePosition);
                        break;
                    case 31:
                        nodePosition = Sub(initial_NodesPosition[24], initial_NodesPosition[23]);
                        str_LeftFinger21 = Coordinate2String(nodePosition);
                        break;
                    case 32:
                        nodePosition = Sub(initial_NodesPosition[25], initial_NodesPosition[24]);
                        str_LeftFinger22 = Coordinate2String(nodePosition);
                        break;
                    case 33:
                        nodePosition = Sub(initial_fingerRootPosition[6], initial_NodesPosition[16]);
                        str_LeftFinger3 = Coordinate2String(nodePosition);
                        break;
                    case 34:
                        nodePosition = Sub(initial_NodesPosition[26], initial_fingerRootPosition[6]);
                        str_LeftFinger30 = Coordinate2String(nodePosition);
                        break;
                    case 35:
                        nodePosition = Sub(initial_NodesPosition[27], initial_NodesPosition[26]);
                        str_LeftFinger31 = Coordinate2String(nodePosition);
                        break;
                    case 36:
                        nodePosition = Sub(initial_NodesPosition[28], initial_NodesPosition[27]);
                        str_LeftFinger32 = Coordinate2String(nodePosition);
                        break;
                    case 37:
                        nodePosition = Sub(initial_fingerRootPosition[7], initial_NodesPosition[16]);
                        str_LeftFinger4 = Coordinate2String(nodePosition);
                        break;
                    case 38:
                        nodePosition = Sub(initial_NodesPosition[29], initial_fingerRootPosition[7]);
                        str_LeftFinger40 = Coordinate2String(nodePosition);
                        break;
                    case 39:
                        nodePosition = Sub(initial_NodesPosition[30], initial_NodesPosition[29]);
                        str_LeftFinger41 = Coordinate2String(nodePosition);
                        break;
                    case 40:
                        nodePosition = Sub(initial_NodesPosition[31], initial_NodesPosition[30]);
                        str_LeftFinger42 = Coordinate2String(nodePosition);
                        break;
                    case 41:
                        // Cases 41 to 50 are the End Sites. Each is measured from the last node of
                        // its finger: nodes 3, 6, 9, 12, 15 on the right and 19, 22, 25, 28, 31 on
                        // the left.
                        nodePosition = Sub(initial_nodesPosition_end[0], initial_NodesPosition[3]);
                        str_RightFinger0End = Coordinate2String(nodePosition);
                        break;
                    case 42:
                        nodePosition = Sub(initial_nodesPosition_end[1], initial_NodesPosition[6]);
                        str_RightFinger1End = Coordinate2String(nodePosition);
                        break;
                    case 43:
                        nodePosition = Sub(initial_nodesPosition_end[2], initial_NodesPosition[9]);
                        str_RightFinger2End = Coordinate2String(nodePosition);
                        break;
                    case 44:
                        nodePosition = Sub(initial_nodesPosition_end[3], initial_NodesPosition[12]);
                        str_RightFinger3End = Coordinate2String(nodePosition);
                        break;
                    case 45:
                        nodePosition = Sub(initial_nodesPosition_end[4], initial_NodesPosition[15]);
                        str_RightFinger4End = Coordinate2String(nodePosition);
                        break;
                    case 46:
                        nodePosition = Sub(initial_nodesPosition_end[5], initial_NodesPosition[19]);
                        str_LeftFinger0End = Coordinate2String(nodePosition);
                        break;
                    case 47:
                        nodePosition = Sub(initial_nodesPosition_end[6], initial_NodesPosition[22]);
                        str_LeftFinger1End = Coordinate2String(nodePosition);
                        break;
                    case 48:
                        nodePosition = Sub(initial_nodesPosition_end[7], initial_NodesPosition[25]);
                        str_LeftFinger2End = Coordinate2String(nodePosition);
                        break;
                    case 49:
                        nodePosition = Sub(initial_nodesPosition_end[8], initial_NodesPosition[28]);
                        str_LeftFinger3End = Coordinate2String(nodePosition);
                        break;
                    case 50:
                        nodePosition = Sub(initial_nodesPosition_end[9], initial_NodesPosition[31]);
                        str_LeftFinger4End = Coordinate2String(nodePosition);
                        break;
                }
            }
            return true;
        }
        /// <summary>
        /// Computes the 18 points the record does not contain: a tip past each finger's last node
        /// and a root for fingers 1 to 4 of each hand. Both ref arrays are reallocated here before
        /// being filled.
        /// </summary>
        bool GetVirtualNodesPosition(double[][] initial_nodesPosition, ref double[][] initial_nodesPosition_end, ref double[][] initial_fingerRootPosition)
        {
            initial_nodesPosition_end = new double[const_nodes_model_end][];
            initial_fingerRootPosition = new double[const_nodes_fingerRoot][];
            if (initial_nodesPosition.Length != const_nodes_model)
            {
                return false;
            }
            //右手
            initial_nodesPosition_end[0] = getFingerEnd(initial_nodesPosition[3], initial_nodesPosition[2]);
            initial_nodesPosition_end[1] = getFingerEnd(initial_nodesPosition[6], initial_nodesPosition[5]);
            initial_nodesPosition_end[2] = getFingerEnd(initial_nodesPosition[9], initial_nodesPosition[8]);
            initial_nodesPosition_end[3] = getFingerEnd(initial_nodesPosition[12], initial_nodesPosition[11]);
            initial_nodesPosition_end[4] = getFingerEnd(initial_nodesPosition[15], initial_nodesPosition[14]);
            //左手
            initial_nodesPosition_end[5] = getFingerEnd(initial_nodesPosition[19], initial_nodesPosition[18]);
            initial_nodesPosition_end[6] = getFingerEnd(initial_nodesPosition[22], initial_nodesPosition[21]);
            initial_nodesPosition_end[7] = getFingerEnd(initial_nodesPosition[25], initial_nodesPosition[24]);
            initial_nodesPosition_end[8] = getFingerEnd(initial_nodesPosition[28], initial_nodesPosition[27]);
            initial_nodesPosition_end[9] = getFingerEnd(initial_nodesPosition[31], initial_nodesPosition[30]);

            // Each root uses the finger's first two measured nodes and the hand node: node 0 for
            // the right hand's fingers and node 16 for the left's.
            initial_fingerRootPosition[0] = getFingerRoot(initial_nodesPosition[4], initial_nodesPosition[5], initial_nodesPosition[0]);
            initial_fingerRootPosition[1] = getFingerRoot(initial_nodesPosition[7], initial_nodesPosition[8], initial_nodesPosition[0]);
            initial_fingerRootPosition[2] = getFingerRoot(initial_nodesPosition[10], initial_nodesPosition[11], initial_nodesPosition[0]);
            initial_fingerRootPosition[3] = getFingerRoot(initial_nodesPosition[13], initial_nodesPosition[14], initial_nodesPosition[0]);
            initial_fingerRootPosition[4] = getFingerRoot(initial_nodesPosition[20], initial_nodesPosition[21], initial_nodesPosition[16]);
            initial_fingerRootPosition[5] = getFingerRoot(initial_nodesPosition[23], initial_nodesPosition[24], initial_nodesPosition[16]);
            initial_fingerRootPosition[6] = getFingerRoot(initial_nodesPosition[26], initial_nodesPosition[27], initial_nodesPosition[16]);
            initial_fingerRootPosition[7] = getFingerRoot(initial_nodesPosition[29], initial_nodesPosition[30], initial_nodesPosition[16]);
            return true;
        }
        /// <summary>
        /// Extends the last finger segment past its end as a + k(a − b). With a = (10, 0, 0), b =
        /// (8, 0, 0) and k = 0.7, the tip is (11.4, 0, 0), 70% of the segment length beyond a.
        /// </summary>
        double[] getFingerEnd(double[] a, double[] b, double k = 0.7)
        {
            double[] retValue = new double[3];
            for (int i = 0; i < 3; i++)
            {
                retValue[i] = a[i] + k * (a[i] - b[i]);
            }
            return retValue;
        }
        /// <summary>
        /// Steps back from the first finger node by one segment, p = a + k1(a − b), then goes k2 of
        /// the way from the hand c toward p. With c = (0, 0, 0), a = (10, 0, 0) and b = (12, 0, 0),
        /// p is (8, 0, 0) and the root is (5.36, 0, 0).
        /// </summary>
        double[] getFingerRoot(double[] a, double[] b, double[] c, double k1 = 1, double k2 = 0.67)
        {
            double[] retValue = new double[3];
            for (int i = 0; i < 3; i++)
            {
                retValue[i] = c[i] + k2 * (a[i] + k1 * (a[i] - b[i]) - c[i]);
            }
            return retValue;
        }
        /// <summary>
        /// Groups the parsed numbers into 3-element points; values after the last full triple are
        /// ignored.
        /// </summary>
        double[][] Coordinate_String2Double(string strLine)
        {
            double[] valueResult = StringToDec(strLine);
            int length = valueResult.Length / 3;
            // Fewer than three numbers, including an empty line, yield an array holding one null
            // entry, which updateBvhFileHead rejects by its length check.
            if (length < 1)
            {
                return new double[1][];
            }
            double[][] retDoubles = new double[length][];
            for (byte i = 0; i < length; i++)
            {
                retDoubles[i] = new double[3];
                retDoubles[i][0] = valueResult[i * 3];
                retDoubles[i][1] = valueResult[i * 3 + 1];
                retDoubles[i][2] = valueResult[i * 3 + 2];
            }
            return retDoubles;
        }
        /// <summary>
        /// Converts one frame line into MOTION row text. It returns false with motion_Bvh left
        /// empty when the line does not hold exactly 134 numbers, the rotation order is not one of
        /// the six supported ones, or ObtainRelativeEuler fails.
        /// </summary>
        bool Motion_Geography2Bvh(string strLine, ref string motion_Bvh, string RotationOrder_Bvh = "YXZ")
        {
            motion_Bvh = "";
            double[] floatInput = StringToDec(strLine);
            // 134 = 6 position values (right hand then left hand, 3 each) + 32 quaternions × 4
            // components.
            const byte inputValuesCount = const_nodes_model * 4 + 6;
            if (floatInput.Length != inputValuesCount)
            {
                return false;
            }
            double[] rightHandPosition = CoordinateGeography2Bvh(new double[3] { floatInput[0], floatInput[1], floatInput[2] });
            double[] leftHandPosition = CoordinateGeography2Bvh(new double[3] { floatInput[3], floatInput[4], floatInput[5] });
            // Hand positions are made relative to the rest-pose midpoint, the same origin used for
            // their OFFSETs.
            rightHandPosition = Sub(rightHandPosition, midRLHandPosition_Bvh);
            leftHandPosition = Sub(leftHandPosition, midRLHandPosition_Bvh);
            double[][] node_quaternion = new double[const_nodes_model][];
            // The four components of each quaternion are passed to QuaternionAlgorithm in the
            // file's order, unchanged.
            for (byte i = 0; i < const_nodes_model; i++)
            {
                node_quaternion[i] = new double[4];
                node_quaternion[i][0] = floatInput[i * 4 + 6];
                node_quaternion[i][1] = floatInput[i * 4 + 7];
                node_quaternion[i][2] = floatInput[i * 4 + 8];
                node_quaternion[i][3] = floatInput[i * 4 + 9];
            }
            string originalRotationOrder = null;
            // Each letter of the BVH order is renamed X to Y, Y to Z and Z to X. This is the same
            // axis swap CoordinateGeography2Bvh applies to positions: BVH X comes from source Y,
            // BVH Y from source Z and BVH Z from source X. So a BVH order of YXZ becomes ZYX for
            // the Euler extraction on the source quaternions.
            if (RotationOrder_Bvh == "YXZ")
            {
                originalRotationOrder = "ZYX";
            }
            else if (RotationOrder_Bvh == "YZX")
            {
                originalRotationOrder = "ZXY";
            }
            else if (RotationOrder_Bvh == "ZXY")
            {
                originalRotationOrder = "XYZ";
            }
            else if (RotationOrder_Bvh == "ZYX")
            {
                originalRotationOrder = "XZY";
            }
            else if (RotationOrder_Bvh == "XYZ")
            {
                originalRotationOrder = "YZX";
            }
            else if (RotationOrder_Bvh == "XZY")
            {
                originalRotationOrder = "YXZ";
            }
            else
            {
                return false;
            }
            // 41 rotation rows: 32 measured nodes, 8 finger roots and Root, in the same
            // depth-first order as the HIERARCHY.
            const byte nodesCount = const_nodes_model + const_nodes_fingerRoot + 1;
            double[][] relativeEuler_RotationOrder = new double[nodesCount][];
            if (!ObtainRelativeEuler(node_quaternion, ref relativeEuler_RotationOrder, originalRotationOrder))
            {
                return false;
            }
            double[] root_p_rotationOrder = new double[3];
            // Each row starts with Root's three position values, which stay zero.
            motion_Bvh = root_p_rotationOrder[0].ToString("f4", CultureInfo.InvariantCulture) + " " + root_p_rotationOrder[1].ToString("f4", CultureInfo.InvariantCulture) + " " + root_p_rotationOrder[2].ToString("f4", CultureInfo.InvariantCulture);
            for (byte i = 0; i < nodesCount; i++)
            {
                // RightHand (row 1) and LeftHand (row 21) have 6 channels, so their positions are
                // inserted before their three angles; every other row contributes angles only.
                if (i == 1)
                {
                    motion_Bvh += " " + rightHandPosition[0].ToString("f4", CultureInfo.InvariantCulture) + " " + rightHandPosition[1].ToString("f4", CultureInfo.InvariantCulture) + " " + rightHandPosition[2].ToString("f4", CultureInfo.InvariantCulture);
                }
                else if (i == 21)
                {
                    motion_Bvh += " " + leftHandPosition[0].ToString("f4", CultureInfo.InvariantCulture) + " " + leftHandPosition[1].ToString("f4", CultureInfo.InvariantCulture) + " " + leftHandPosition[2].ToString("f4", CultureInfo.InvariantCulture);
                }
                for (byte j = 0; j < 3; j++)
                {
                    // Angles are written with two decimals and positions with four. Each row's
                    // three values go out in the order ObtainRelativeEuler stored them.
                    motion_Bvh += " " + (relativeEuler_RotationOrder[i][j]).ToString("f2", CultureInfo.InvariantCulture);
                }
            }
            return true;
        }
        /// <summary>
        /// Maps (x, y, z) to (z, y, x) scaled by 100, so (1, 2, 3) becomes (300, 200, 100).
        /// </summary>
        double[] CoordinateUnity2Bvh(double[] coordinate)
        {
            return new double[] { coordinate[2] * 100, coordinate[1] * 100, coordinate[0] * 100 };
        }
        /// <summary>
        /// Maps a source point (a, b, c) to BVH (100b, 100c, 100a), so (1, 2, 3) becomes (200, 300,
        /// 100). Every position from the record passes through here before offsets or hand
        /// positions are computed.
        /// </summary>
        double[] CoordinateGeography2Bvh(double[] coordinate)
        {
            return new double[] { coordinate[1] * 100, coordinate[2] * 100, coordinate[0] * 100 };
        }
        /// <summary>
        /// Component-wise a − b over three components; every OFFSET is built as child minus parent
        /// through this.
        /// </summary>
        double[] Sub(double[] a, double[] b)
        {
            double[] retValue = new double[3];
            for (int i = 0; i < 3; i++)
            {
                retValue[i] = a[i] - b[i];
            }
            return retValue;
        }
        /// <summary>
        /// Three values with four decimals, separated by spaces. The invariant culture keeps the
        /// decimal separator a dot whatever the system locale.
        /// </summary>
        string Coordinate2String(double[] x)
        {
            return x[0].ToString("f4", CultureInfo.InvariantCulture) + " " + x[1].ToString("f4", CultureInfo.InvariantCulture) + " " + x[2].ToString("f4", CultureInfo.InvariantCulture);
        }
        double[] StringToDec(string strLine)
        {
            string strTmp = "";
            int length = strLine.Length;
            if (length < 1)
            {
                // An empty line returns a single zero rather than an empty array, so an empty
                // frequency line reads as 0.
                return new double[1];
            }
            // Every token needs at least one character, so the string length bounds the token
            // count and this buffer cannot overflow; it is cut down to the tokens found below.
            double[] valueResult = new double[length];
            int doubleIndex = 0;
            for (int i = 0; i < length; i++)
            {
                // A character counts as a separator when trimming it leaves nothing, that is when
                // it is whitespace.
                if (strLine[i].ToString().Trim().Equals(string.Empty))
                {
                    if (strTmp != "")
                    {
                        valueResult[doubleIndex] = Convert.ToDouble(strTmp);
                        strTmp = "";
                        doubleIndex++;
                    }
                }
                else
                {
                    strTmp += strLine[i];
                }
            }
            if (strTmp != "")
            {
                valueResult[doubleIndex] = Convert.ToDouble(strTmp);
                doubleIndex++;
            }
            double[] retValue = new double[doubleIndex];
            for (int i = 0; i < doubleIndex; i++)
            {
                retValue[i] = valueResult[i];
            }
            return retValue;
        }
        /// <summary>
        /// Fills the 41 rotation rows in HIERARCHY order. Each hand row gets Euler angles from that
        /// hand's own quaternion, and each measured finger joint gets its node's rotation relative
        /// to its parent node. Root and the eight finger-root rows get zeros. The caller's array is
        /// replaced with a new 41-row array before the checks.
        /// </summary>
        bool ObtainRelativeEuler(double[][] quaternion, ref double[][] RelativeEuler_RotationOrder, string RotationOrder = "ZYX")
        {
            RelativeEuler_RotationOrder = new double[const_nodes_model + const_nodes_fingerRoot + 1][];
            if (quaternion.Length != const_nodes_model)
            {
                return false;
            }
            // Only the six orderings of X, Y and Z are accepted.
            if ((RotationOrder != "ZYX") && (RotationOrder != "ZXY") && (RotationOrder != "XYZ") && (RotationOrder != "XZY") && (RotationOrder != "YZX") && (RotationOrder != "YXZ"))
            {
                return false;
            }
            //----------------------------------------------------------------
            //右手节点转角
            RelativeEuler_RotationOrder[0] = new double[3];//第0节点
            qa.QuaternionToEuler(quaternion[0], ref RelativeEuler_RotationOrder[1], RotationOrder);//第1节点  节点0对应的全局四元数转角

            qa.GetRelativeEuler(quaternion[0], quaternion[1], ref RelativeEuler_RotationOrder[2], RotationOrder);//第2节点  节点1相对于节点0的转角
            qa.GetRelativeEuler(quaternion[1], quaternion[2], ref RelativeEuler_RotationOrder[3], RotationOrder);//第3节点  节点2相对于节点1的转角
            qa.GetRelativeEuler(quaternion[2], quaternion[3], ref RelativeEuler_RotationOrder[4], RotationOrder);//第4节点  节点3相对于节点2的转角

            // Finger-root joints have no quaternion of their own and stay at zero, so the finger's
            // first measured joint is measured from the hand node directly.
            RelativeEuler_RotationOrder[5] = new double[3];//第5节点
            qa.GetRelativeEuler(quaternion[0], quaternion[4], ref RelativeEuler_RotationOrder[6], RotationOrder);//第6节点 节点4相对于节点0的转角
            qa.GetRelativeEuler(quaternion[4], quaternion[5], ref RelativeEuler_RotationOrder[7], RotationOrder);//第7节点 节点5相对于节点4的转角
            qa.GetRelativeEuler(quaternion[5], quaternion[6], ref RelativeEuler_RotationOrder[8], RotationOrder);//第8节点 节点6相对于节点5的转角

            RelativeEuler_RotationOrder[9] = new double[3];//第9节点
            qa.GetRelativeEuler(quaternion[0], quaternion[7], ref RelativeEuler_RotationOrder[10], RotationOrder);//第10节点 节点7相对于节点0的转角
            qa.GetRelativeEuler(quaternion[7], quaternion[8], ref RelativeEuler_RotationOrder[11], RotationOrder);//第11节点 节点8相对于节点7的转角
            qa.GetRelativeEuler(quaternion[8], quaternion[9], ref RelativeEuler_RotationOrder[12], RotationOrder);//第12节点 节点9相对于节点8的转角

            RelativeEuler_RotationOrder[13] = new double[3];//第13节点
            qa.GetRelativeEuler(quaternion[0], quaternion[10], ref RelativeEuler_RotationOrder[14], RotationOrder);//第14节点 节点10相对于节点0的转角
            qa.GetRelativeEuler(quaternion[10], quaternion[11], ref RelativeEuler_RotationOrder[15], RotationOrder);//第15节点 节点11相对于节点10的转角
            qa.GetRelativeEuler(quaternion[11], quaternion[12], ref RelativeEuler_RotationOrder[16], RotationOrder);//第16节点 节点12相对于节点11的转角

            RelativeEuler_RotationOrder[17] = new double[3];//第17节点
            qa.GetRelativeEuler(quaternion[0], quaternion[13], ref RelativeEuler_RotationOrder[18], RotationOrder);//第18节点 节点13相对于节点0的转角
            qa.GetRelativeEuler(quaternion[13], quaternion[14], ref RelativeEuler_RotationOrder[19], RotationOrder);//第19节点 节点14相对于节点13的转角
            qa.GetRelativeEuler(quaternion[14], quaternion[15], ref RelativeEuler_RotationOrder[20], RotationOrder);//第20节点 节点15相对于节点14的转角
            //------------------------------------------------------
            //左手节点转角
            qa.QuaternionToEuler(quaternion[16], ref RelativeEuler_RotationOrder[21], RotationOrder);//第21节点 节点16对应的全局四元数转角

            qa.GetRelativeEuler(quaternion[16], quaternion[17], ref RelativeEuler_RotationOrder[22], RotationOrder);//第22节点  节点17相对于节点16的转角
            qa.GetRelativeEuler(quaternion[17], quaternion[18], ref RelativeEuler_RotationOrder[23], RotationOrder);//第23节点  节点18相对于节点17的转角
            qa.GetRelativeEuler(quaternion[18], quaternion[19], ref RelativeEuler_RotationOrder[24], RotationOrder);//第24节点  节点19相对于节点18的转角

            RelativeEuler_RotationOrder[25] = new double[3];//第25节点
            qa.GetRelativeEuler(quaternion[16], quaternion[20], ref RelativeEuler_RotationOrder[26], RotationOrder);//第26节点 节点20相对于节点16的转角
            qa.GetRelativeEuler(quaternion[20], quaternion[21], ref RelativeEuler_RotationOrder[27], RotationOrder);//第27节点 节点21相对于节点20的转角
            qa.GetRelativeEuler(quaternion[21], quaternion[22], ref RelativeEuler_RotationOrder[28], RotationOrder);//第28节点 节点22相对于节点21的转角

            RelativeEuler_RotationOrder[29] = new double[3];//第29节点
            qa.GetRelativeEuler(quaternion[16], quaternion[23], ref RelativeEuler_RotationOrder[30], RotationOrder);//第30节点 节点23相对于节点16的转角
            qa.GetRelativeEuler(quaternion[23], quaternion[24], ref RelativeEuler_RotationOrder[31], RotationOrder);//第31节点 节点24相对于节点23的转角
            qa.GetRelativeEuler(quaternion[24], quaternion[25], ref RelativeEuler_RotationOrder[32], RotationOrder);//第32节点 节点25相对于节点24的转角

            RelativeEuler_RotationOrder[33] = new double[3];//第33节点
            qa.GetRelativeEuler(quaternion[16], quaternion[26], ref RelativeEuler_RotationOrder[34], RotationOrder);//第34节点 节点26相对于节点16的转角
            qa.GetRelativeEuler(quaternion[26], quaternion[27], ref RelativeEuler_RotationOrder[35], RotationOrder);//第35节点 节点27相对于节点26的转角
            qa.GetRelativeEuler(quaternion[27], quaternion[28], ref RelativeEuler_RotationOrder[36], RotationOrder);//第36节点 节点28相对于节点27的转角

            RelativeEuler_RotationOrder[37] = new double[3];//第37节点
            qa.GetRelativeEuler(quaternion[16], quaternion[29], ref RelativeEuler_RotationOrder[38], RotationOrder);//第38节点 节点29相对于节点16的转角
            qa.GetRelativeEuler(quaternion[29], quaternion[30], ref RelativeEuler_RotationOrder[39], RotationOrder);//第39节点 节点30相对于节点29的转角
            qa.GetRelativeEuler(quaternion[30], quaternion[31], ref RelativeEuler_RotationOrder[40], RotationOrder);//第40节点 节点31相对于节点30的转角
            return true;
        }
    }
}
