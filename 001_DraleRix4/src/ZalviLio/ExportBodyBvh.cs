/*
 * Converts a recorded motion-capture text file into a BVH file on a background thread, and offers
 * static helpers that pick record and export paths. Export checks the paths, stores them in fields
 * and starts a worker that runs CreateBvhFile, while callers poll ExportProgress and IsExportOk
 * and can raise the cancel flag through ExportCancel. CreateBvhFile reads the record twice: the
 * first pass counts frames, and the second turns the first two lines into skeleton offsets
 * (updateBvhFileHead), the third into the frame time and later lines into motion rows
 * (Motion_Geography2Bvh, StringToDec, ObtainRelativeEuler). The joint offset strings are instance
 * state that the header step rewrites for every file, and par supplies the 21-joint and 5-end-site
 * counts that the record must match.
 */
using System;
using System.IO.Ports;
using System.Globalization;
using System.IO;
using System.Threading;

using UnityEngine;
using GarreVik;

namespace ZalviLio
{
    public class ExportBodyBvh
    {
        /// <summary>
        /// Holds the quaternion helper that ObtainRelativeEuler uses for every frame; it is created
        /// once in the constructor and reused across exports.
        /// </summary>
        private QuaternionAlgorithm qa;
        /// <summary>
        /// Local copies of the par counts; updateBvhFileHead rejects a record whose calibration
        /// lines don't split into exactly this many position triples.
        /// </summary>
        private const byte const_nodes_model = par.nodes_model;
        private const byte const_nodes_model_end = par.nodes_end;

        /// <summary>
        /// Starts true and Export sets it back to true before starting the worker, so IsExportOk
        /// reads true while a run is still going; it only reflects the outcome once the worker has
        /// stored CreateBvhFile's result.
        /// </summary>
        private bool isExportEndOk = true;
        /// <summary>
        /// Polled by both read loops in CreateBvhFile; CreateBvhFile clears it when it starts, so a
        /// cancel made before the worker reaches that point has no effect.
        /// </summary>
        private bool exportCancel = false;

        /// <summary>
        /// Set by Export and cleared by ExportProcessing, so each Export call leads to at most one
        /// CreateBvhFile run on the worker.
        /// </summary>
        private bool isExportStart = false;
        private Thread exportThread;
        /// <summary>
        /// Arguments handed from Export to the worker thread, which reads them back from these
        /// fields because ExportProcessing takes no parameters.
        /// </summary>
        string recordPath, folderPath_Export, fileName_Export, rotationOrderBvh = "YXZ";
        /// <summary>
        /// Written only by the worker thread and read by the caller through ExportProgress; it
        /// moves from 0 up to 1 on success and is reset to 0 on failure.
        /// </summary>
        private float exportProgress = 0;

        public bool IsExportOk { get { return isExportEndOk; } }
        public float ExportProgress { get { return exportProgress; } }

        // 在线安装绑定不动姿态 各传感器移动相对父级的偏移
        string str_Hips = "0.0000 111.3886 0.0000";

        /// <summary>
        /// Built-in joint offsets in BVH axes ("x y z", four decimals). updateBvhFileHead replaces
        /// all 26 of these strings before the header is written, so the defaults never reach a
        /// file, and the instance keeps the values from the last record it read.
        /// </summary>
        string str_RightUpperLeg = "-0.8584 -8.8063 10.5532";
        string str_RightLowerLeg = "-1.5162 -45.6507 1.2004";
        string str_RightFoot = "-0.2509 -46.7117 -0.4438";
        string str_RightFootEnd = "12.1594 -8.0176 0.0000";

        string str_LeftUpperLeg = "-0.8584 -8.8063 -10.5532";
        string str_LeftLowerLeg = "-1.5162 -45.6507 -1.2004";
        string str_LeftFoot = "-0.2509 -46.7117 0.4438";
        string str_LeftFootEnd = "12.1594 -8.0176 0.0000";

        /// <summary>
        /// Neck and both shoulders hang off Spine3, matching the parent indices used in
        /// updateBvhFileHead and ObtainRelativeEuler.
        /// </summary>
        string str_Spine = "0.0000 9.6092 0.0000";
        string str_Spine1 = "0.0000 11.2583 0.0000";
        string str_Spine2 = "0.0000 12.0331 0.0000";
        string str_Spine3 = "1.2485 11.7230 0.0000";
        string str_Neck = "-1.2485 12.0701 0.0000";
        string str_Head = "0.0000 10.0041 0.0000";
        string str_HeadEnd = "0.0000 16.3259 0.0000";

        string str_RightShoulder = "-1.2485 4.0628 4.9049";
        string str_RightUpperArm = "0.0000 0.0000 15.6489";
        string str_RightLowerArm = "0.0000 0.0000 25.8760";
        string str_RightHand = "0.0000 0.0000 28.4020";
        string str_RightHandEnd = "1.0279 0.7020 4.5923";

        string str_LeftShoulder = "-1.2485 4.0631 -4.9049";
        string str_LeftUpperArm = "0.0000 0.0000 -15.6489";
        string str_LeftLowerArm = "0.0000 0.0000 -25.8760";
        string str_LeftHand = "0.0000 0.0000 -28.4020";
        string str_LeftHandEnd = "1.0279 0.7020 -4.5923";

        public ExportBodyBvh()
        {
            qa = new QuaternionAlgorithm();
        }

        /// <summary>
        /// Thin wrappers over SelectPath that report whether the user picked a record file.
        /// </summary>
        public static bool SelectRecordFilePath(ref string RecordFilePath)
        {
            return SelectPath.SelectFilePath(ref RecordFilePath);
        }
        public static bool SelectRecordFilePath(ref string RecordFolderPath,ref string RecordFileName)
        {
            return SelectPath.SelectFilePath(ref RecordFolderPath, ref RecordFileName);
        }

        /// <summary>
        /// When the picker fails or returns an empty path, folderPath falls back to the default
        /// "MotionFiles" folder, but the original result is still returned. A false return
        /// therefore still leaves a usable path in folderPath.
        /// </summary>
        public static bool SelectExportFolderPath(ref string folderPath)
        {
            bool flg= SelectPath.SelectFolderPath(ref folderPath);
            if ((flg==false)||(folderPath == ""))
            {
                folderPath = SelectPath.getDefaultFolderPath("MotionFiles");
            }
            return flg;
        }

        public static string SelectDefaultExportFolderPath()
        {
            return SelectPath.getDefaultFolderPath("MotionFiles");
        }

        /// <summary>
        /// Gives a name without an extension; CreateBvhFile adds ".bvh" when it builds the output
        /// path.
        /// </summary>
        public static string SelectDefaultExportFileName()
        {
            return "motionBvh_" + SelectPath.getCurrentTime();
        }

        /// <summary>
        /// Starts the export and returns straight away: true means the worker thread was started,
        /// not that the file was written. Any exception from the path checks, such as an invalid
        /// folder path, turns into false, and no thread is started in that case.
        /// </summary>
        public bool Export(string RecordPath, string FolderPath_Export, string FileName_Export, string RotationOrderBvh= "YXZ")
        {
            try
            {                
                if (!File.Exists(RecordPath))
                {
                    return false;
                }
                // File.Exists is false for a directory, so CreateDirectory runs on every call; it
                // does nothing when the folder already exists.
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
            // Both flags must be set before the thread starts, because the worker reads
            // isExportStart and the caller may read IsExportOk as soon as this method returns.
            isExportStart = true;
            isExportEndOk = true;
            // 开辟线程 将动捕记录导出为.bvh动捕文件
            exportThread = new Thread(ExportProcessing);
            // A background thread doesn't keep the process alive, so an export still running at
            // shutdown is abandoned.
            exportThread.IsBackground = true;
            exportThread.Start();

            return true;
        }

        /// <summary>
        /// Entry point of the worker thread; it runs CreateBvhFile once and stores its result where
        /// IsExportOk can read it.
        /// </summary>
        void ExportProcessing()
        {
            if (isExportStart)
            {
                isExportStart = false;
                isExportEndOk = CreateBvhFile(recordPath, folderPath_Export, fileName_Export, rotationOrderBvh);
                exportThread.Abort();
                exportThread = null;
            }
        }

        /// <summary>
        /// Only raises a flag; the worker notices it at the next line read, and the run then
        /// usually fails, so CreateBvhFile deletes the partial .bvh file.
        /// </summary>
        public void ExportCancel()
        {
            exportCancel = true;
        }

        /// <summary>
        /// 生成 动捕文件.bvh
        /// </summary>
        bool CreateBvhFile(string RecordPath, string FolderPath_Export, string FileName_Export, string RotationOrderBvh= "YXZ")
        {
            StreamReader sr = null;  //读取 record
            StreamWriter sw = null;  //生成 动捕文件.bvh
            string bvhFilePath = null;//bvh 文件目录
            bool exportOk = false;//导出标志

            exportCancel = false; //初始导出动作
            exportProgress = 0;//调整 进度条 速度
            try
            {
                if (!File.Exists(FolderPath_Export))
                {
                    Directory.CreateDirectory(FolderPath_Export);
                }
                // The output is overwritten (append false below) if a file with this name already
                // exists.
                bvhFilePath = FolderPath_Export + "/" + FileName_Export + ".bvh";
                if (!File.Exists(RecordPath))
                {
                    return false;
                }
                sr = new StreamReader(RecordPath);
                sw = new StreamWriter(bvhFilePath, false);
                int records_Length = 0;  //record 总帧数
                string line = null;      //record 一行数据 sensors_n*(3+4)
                string firstRecord_Line = null; //record 标定人体姿态时 若干sensors的位置 sensors_n*3
                int cnt = 0;    //已读record行计数
                #region 记录帧数计算 + 动捕 bvh上层~>下层 计算
                // First pass: counts the frame lines that follow the three header lines and
                // remembers the first frame line, so the last line can be checked for
                // completeness.
                while (!sr.EndOfStream && !exportCancel)  //计算records_Length
                {
                    cnt++;
                    line = sr.ReadLine();   
                    if ((cnt>3)&&(line!=null))
                    {
                        records_Length++;
                        if (cnt == 4)
                        {
                            firstRecord_Line = line;
                        }
                    }
                    // Makes the bar creep during counting: each line adds 1e-7 until 0.01 is
                    // passed, so 100,000 lines are needed to reach 1%.
                    if (exportProgress < 0.01f)
                    {
                        exportProgress += 0.0000001f;
                    }
                }
                                
                // A truncated final line is left out of the count when its space-split token count
                // differs from the first frame's. For example, 500 frame lines where the last
                // splits into 40 parts against 87 give records_Length 499. With only one frame
                // there is nothing to compare it with.
                if ((records_Length > 1)&&(line != null))
                {                 
                    if (line.Split(' ').Length != firstRecord_Line.Split(' ').Length)//最后一帧可能不完整 忽略最后一帧
                    {
                        records_Length--;
                    }
                }

                float progress_Add = 0;
                if (records_Length > 0)//动态控制进度条填充速度
                {
                    // Spreads what is left of the bar over every line of the second pass, the
                    // three header lines included. For example, progress 0.0001 with 97 frames
                    // gives 0.9999 / 100 ≈ 0.009999 per line, about 1.0 after 100 lines.
                    progress_Add = (1 - exportProgress) / (records_Length + 3);
                }

                // Reopening restarts reading from the first line for the second pass.
                sr.Close();  //重新打开 record
                sr = null;
                sr = new StreamReader(RecordPath);
                
                cnt = 0;
                line = null;
                string Initial_NodesPosition_Line = null; //record 标定人体姿态时 若干sensors的位置 sensors_n*3
                string Initial_NodesPosition_End_Line = null;  //标定人体姿态时 若干sensors_end的位置 sensors_end_n*3

                int Bvh_Frames_Cnt = 0;//bvh已生成帧数计数

                while (((line = sr.ReadLine()) != null) && (!exportCancel))//逐行处理并生成bvh
                {
                    cnt++;
                    if (cnt > 3)//bvh生成开始行 及生成.bvh
                    {
                        string motionBvh = null;             //record 转换为了bvh的坐标
                        if (Motion_Geography2Bvh(line, out motionBvh, RotationOrderBvh))//record 转换坐标系             
                        {
                            // The cap keeps the number of rows equal to the "Frames:" value
                            // already written. A dropped truncated last line that parses to the
                            // wrong count makes Motion_Geography2Bvh return false and hits the
                            // break below, yet the run still succeeds, because the check after the
                            // loop compares the counts and ignores exportOk.
                            if (Bvh_Frames_Cnt < records_Length)//帧数不超过 records_Length
                            {
                                sw.WriteLine(motionBvh);
                                Bvh_Frames_Cnt++;
                            }
                        }
                        else
                        {
                            exportOk=false;
                            break;
                        }
                    }
                    else if (cnt==1)
                    {
                        Initial_NodesPosition_Line = line;
                    }
                    else if (cnt == 2)
                    {
                        Initial_NodesPosition_End_Line = line;
                        // Offsets have to be rebuilt from this record's calibration lines before
                        // the HIERARCHY text uses the str_ fields. A count mismatch stops the run,
                        // and with cnt at 2 the run fails.
                        if (updateBvhFileHead(Initial_NodesPosition_Line, Initial_NodesPosition_End_Line)==false)
                        {
                            exportOk = false;
                            break;
                        }
                        string RotationOrder = "";//在线安装 默认就要求 与文件名的生成顺序一致
                        // Uses the first three characters of the order; for example "ZXY" gives
                        // "Zrotation Xrotation Yrotation". An order shorter than three characters
                        // throws, and the catch makes the export fail.
                        for(byte i=0;i<3;i++)
                        {
                            RotationOrder += RotationOrderBvh[i] + "rotation ";
                        }
                        RotationOrder = RotationOrder.TrimEnd();

                        // Hips gets 6 channels and each of the other 20 joints gets 3, so every
                        // frame row must hold 6 + 20 × 3 = 66 values, which is what
                        // Motion_Geography2Bvh writes.
                        sw.WriteLine("HIERARCHY" + "\r\n" +
                "ROOT Hips" + "\r\n" +
                "{" + "\r\n" +
                "  OFFSET " + str_Hips + "\r\n" +
                "  CHANNELS 6 Xposition Yposition Zposition " + RotationOrder + "\r\n" +
                "  JOINT RightUpperLeg" + "\r\n" +
                "  {" + "\r\n" +
                "    OFFSET " + str_RightUpperLeg + "\r\n" +
                "    CHANNELS 3 " + RotationOrder + "\r\n" +
                "    JOINT RightLowerLeg" + "\r\n" +
                "    {" + "\r\n" +
                "      OFFSET " + str_RightLowerLeg + "\r\n" +
                "      CHANNELS 3 " + RotationOrder + "\r\n" +
                "      JOINT RightFoot" + "\r\n" +
                "      {" + "\r\n" +
                "        OFFSET " + str_RightFoot + "\r\n" +
                "        CHANNELS 3 " + RotationOrder + "\r\n" +
                "        End Site" + "\r\n" +
                "        {" + "\r\n" +
                "          OFFSET " + str_RightFootEnd + "\r\n" +
                "        }" + "\r\n" +
                "      }" + "\r\n" +
                "    }" + "\r\n" +
                "  }" + "\r\n" +
                "  JOINT LeftUpperLeg" + "\r\n" +
                "  {" + "\r\n" +
                "    OFFSET " + str_LeftUpperLeg + "\r\n" +
                "    CHANNELS 3 " + RotationOrder + "\r\n" +
                "    JOINT LeftLowerLeg" + "\r\n" +
                "    {" + "\r\n" +
                "      OFFSET " + str_LeftLowerLeg + "\r\n" +
                "      CHANNELS 3 " + RotationOrder + "\r\n" +
                "      JOINT LeftFoot" + "\r\n" +
                "      {" + "\r\n" +
                "        OFFSET " + str_LeftFoot + "\r\n" +
                "        CHANNELS 3 " + RotationOrder + "\r\n" +
                "        End Site" + "\r\n" +
                "        {" + "\r\n" +
                "          OFFSET " + str_LeftFootEnd + "\r\n" +
                "        }" + "\r\n" +
                "      }" + "\r\n" +
                "    }" + "\r\n" +
                "  }" + "\r\n" +
                "  JOINT Spine" + "\r\n" +
                "  {" + "\r\n" +
                "    OFFSET " + str_Spine + "\r\n" +
                "    CHANNELS 3 " + RotationOrder + "\r\n" +
                "    JOINT Spine1" + "\r\n" +
                "    {" + "\r\n" +
                "      OFFSET " + str_Spine1 + "\r\n" +
                "      CHANNELS 3 " + RotationOrder + "\r\n" +
                "      JOINT Spine2" + "\r\n" +
                "      {" + "\r\n" +
                "        OFFSET " + str_Spine2 + "\r\n" +
                "        CHANNELS 3 " + RotationOrder + "\r\n" +
                "        JOINT Spine3" + "\r\n" +
                "        {" + "\r\n" +
                "          OFFSET " + str_Spine3 + "\r\n" +
                "          CHANNELS 3 " + RotationOrder + "\r\n" +
                "          JOINT Neck" + "\r\n" +
                "          {" + "\r\n" +
                "            OFFSET " + str_Neck + "\r\n" +
                "            CHANNELS 3 " + RotationOrder + "\r\n" +
                "            JOINT Head" + "\r\n" +
                "            {" + "\r\n" +
                "              OFFSET " + str_Head + "\r\n" +
                "              CHANNELS 3 " + RotationOrder + "\r\n" +
                "              End Site" + "\r\n" +
                "              {" + "\r\n" +
                "                OFFSET " + str_HeadEnd + "\r\n" +
                "              }" + "\r\n" +
                "            }" + "\r\n" +
                "          }" + "\r\n" +
                "          JOINT RightShoulder" + "\r\n" +
                "          {" + "\r\n" +
                "            OFFSET " + str_RightShoulder + "\r\n" +
                "            CHANNELS 3 " + RotationOrder + "\r\n" +
                "            JOINT RightUpperArm" + "\r\n" +
                "            {" + "\r\n" +
                "              OFFSET " + str_RightUpperArm + "\r\n" +
                "              CHANNELS 3 " + RotationOrder + "\r\n" +
                "              JOINT RightLowerArm" + "\r\n" +
                "              {" + "\r\n" +
                "                OFFSET " + str_RightLowerArm + "\r\n" +
                "                CHANNELS 3 " + RotationOrder + "\r\n" +
                "                JOINT RightHand" + "\r\n" +
                "                {" + "\r\n" +
                "                  OFFSET " + str_RightHand + "\r\n" +
                "                  CHANNELS 3 " + RotationOrder + "\r\n" +
                "                  End Site" + "\r\n" +
                "                  {" + "\r\n" +
                "                    OFFSET " + str_RightHandEnd + "\r\n" +
                "                  }" + "\r\n" +
                "                }" + "\r\n" +
                "              }" + "\r\n" +
                "            }" + "\r\n" +
                "          }" + "\r\n" +
                "          JOINT LeftShoulder" + "\r\n" +
                "          {" + "\r\n" +
                "            OFFSET " + str_LeftShoulder + "\r\n" +
                "            CHANNELS 3 " + RotationOrder + "\r\n" +
                "            JOINT LeftUpperArm" + "\r\n" +
                "            {" + "\r\n" +
                "              OFFSET " + str_LeftUpperArm + "\r\n" +
                "              CHANNELS 3 " + RotationOrder + "\r\n" +
                "              JOINT LeftLowerArm" + "\r\n" +
                "              {" + "\r\n" +
                "                OFFSET " + str_LeftLowerArm + "\r\n" +
                "                CHANNELS 3 " + RotationOrder + "\r\n" +
                "                JOINT LeftHand" + "\r\n" +
                "                {" + "\r\n" +
                "                  OFFSET " + str_LeftHand + "\r\n" +
                "                  CHANNELS 3 " + RotationOrder + "\r\n" +
                "                  End Site" + "\r\n" +
                "                  {" + "\r\n" +
                "                    OFFSET " + str_LeftHandEnd + "\r\n" +
                "                  }" + "\r\n" +
                "                }" + "\r\n" +
                "              }" + "\r\n" +
                "            }" + "\r\n" +
                "          }" + "\r\n" +
                "        }" + "\r\n" +
                "      }" + "\r\n" +
                "    }" + "\r\n" +
                "  }" + "\r\n" +
                "}");
                    }
                    else if(cnt==3)
                    {
                        double[] frequency=StringToDec(line);
                        sw.WriteLine("MOTION" + "\r\n" +
                "Frames: " + records_Length.ToString() + "\r\n" +
                "Frame Time: " + (1 / frequency[0]).ToString("f4", CultureInfo.InvariantCulture));
                    }
                    // Advances on every line of this pass, header lines included, and is clamped
                    // because float rounding can push the sum past 1.
                    exportProgress += progress_Add;
                    if(exportProgress>1)
                    {
                        exportProgress = 1;
                    }
                }

                // Success means every counted frame was written and all three header lines were
                // seen. A cancel during the first pass leaves cnt at 0, so that run always fails.
                if ((Bvh_Frames_Cnt == records_Length) && (cnt >= 3))
                {
                    exportOk = true;
                    exportProgress = 1;
                }
                else
                {
                    exportOk = false;
                    exportProgress = 0;
                }

                sr.Close();
                sr = null;
                sw.Flush();
                sw.Close();
                sw = null;
                // A failed or cancelled export leaves no partial .bvh behind.
                if (!exportOk)  //删除.bvh文件
                {
                    DeleteFile(bvhFilePath);
                }
                return exportOk;
                #endregion
            }
            catch
            {
                // Any exception in the run, such as a non-numeric token, ends here: the streams
                // are closed, the partial file is deleted while exportOk is still false, and the
                // bar returns to 0.
                if (sr != null)
                {
                    sr.Close();
                    sr = null;
                }
                if (sw != null)
                {
                    sw.Flush();
                    sw.Close();
                    sw = null;
                }
                if (!exportOk)  //删除.bvh文件
                {
                    DeleteFile(bvhFilePath);
                }
                exportProgress = 0;
                return false;
            }
        }

        /// <summary>
        /// Deletes path unless its attributes are exactly Directory; errors such as a missing file
        /// or a null path are swallowed, because this is only cleanup after a failed export.
        /// </summary>
        void DeleteFile(string path)
        {
            try
            {
                FileAttributes fileAttributes = File.GetAttributes(path);
                if (fileAttributes != FileAttributes.Directory)
                {
                    File.Delete(path);
                }
                return;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Turns the two calibration lines into BVH joint offsets. Each joint's offset is its
        /// position minus its parent's position, and each end site's offset is its position minus
        /// the joint it closes. Both lines are converted to BVH axes first. Returns false when the
        /// triple counts aren't 21 and 5; in that case no str_ field is changed.
        /// </summary>
        bool updateBvhFileHead(string Initial_NodesPosition_Line, string Initial_NodesPosition_End_Line)
        {
            double[][] Initial_NodesPosition = Coordinate_String2Double(Initial_NodesPosition_Line);
            double[][] Initial_NodesPosition_End = Coordinate_String2Double(Initial_NodesPosition_End_Line);
            int nodes_n = Initial_NodesPosition.Length;
            int nodes_end_n= Initial_NodesPosition_End.Length;
            if ((nodes_n!= const_nodes_model) || (nodes_end_n != const_nodes_model_end))
            {
                return false;
            }
            // The end-site triples are converted within the same loop; the i < nodes_end_n guard
            // limits that to the first five passes.
            for (byte i = 0; i < nodes_n; i++)
            {
                Initial_NodesPosition[i] = CoordinateGeography2Bvh(Initial_NodesPosition[i]);
                if(i< nodes_end_n)
                {
                    Initial_NodesPosition_End[i]= CoordinateGeography2Bvh(Initial_NodesPosition_End[i]);
                }
            }
            int nodes_n_all = nodes_n + nodes_end_n;
            double[] n = new double[3];
            // Indices 0 to 20 are joints and 21 to 25 are end sites 0 to 4, so all 26 offset
            // strings are rewritten every time.
            for (byte i = 0; i < nodes_n_all; i++)
            {
                switch (i)
                {
                    case 0:
                        // The root offset is zeroed except for Y, which keeps the hips' height.
                        // For example, hips at BVH (5, 95, 2) give "0.0000 95.0000 0.0000".
                        n = Sub(Initial_NodesPosition[0], Initial_NodesPosition[0]);
                        n[1] = Initial_NodesPosition[0][1];//Bvh身高调整 
                        str_Hips = Coordinate2String(n);
                        break;
                    case 1:
                        n = Sub(Initial_NodesPosition[1], Initial_NodesPosition[0]);
                        str_RightUpperLeg = Coordinate2String(n);
                        break;
                    case 2:
                        n = Sub(Initial_NodesPosition[2], Initial_NodesPosition[1]);
                        str_RightLowerLeg = Coordinate2String(n);
                        break;
                    case 3:
                        n = Sub(Initial_NodesPosition[3], Initial_NodesPosition[2]);
                        str_RightFoot = Coordinate2String(n);
                        break;
                    case 4:
                        n = Sub(Initial_NodesPosition[4], Initial_NodesPosition[0]);
                        str_LeftUpperLeg = Coordinate2String(n);
                        break;
                    case 5:
                        n = Sub(Initial_NodesPosition[5], Initial_NodesPosition[4]);
                        str_LeftLowerLeg = Coordinate2String(n);
                        break;
                    case 6:
                        n = Sub(Initial_NodesPosition[6], Initial_NodesPosition[5]);
                        str_LeftFoot = Coordinate2String(n);
                        break;
                    case 7:
                        n = Sub(Initial_NodesPosition[7], Initial_NodesPosition[0]);
                        str_Spine= Coordinate2String(n);
                        break;
                    case 8:
                        n = Sub(Initial_NodesPosition[8], Initial_NodesPosition[7]);
                        str_Spine1 = Coordinate2String(n);
                        break;
                    case 9:
                        n = Sub(Initial_NodesPosition[9], Initial_NodesPosition[8]);
                        str_Spine2 = Coordinate2String(n);
                        break;
                    case 10:
                        n = Sub(Initial_NodesPosition[10], Initial_NodesPosition[9]);
                        str_Spine3 = Coordinate2String(n);
                        break;
                    case 11:
                        n = Sub(Initial_NodesPosition[11], Initial_NodesPosition[10]);
                        str_Neck = Coordinate2String(n);
                        break;
                    case 12:
                        n = Sub(Initial_NodesPosition[12], Initial_NodesPosition[11]);
                        str_Head = Coordinate2String(n);
                        break;
                    case 13:
                        // Both shoulders (13 and 17) are measured from Spine3 (10), the same
                        // parent as Neck, which matches the nesting in the HIERARCHY text.
                        n = Sub(Initial_NodesPosition[13], Initial_NodesPosition[10]);
                        str_RightShoulder = Coordinate2String(n);
                        break;
                    case 14:
                        n = Sub(Initial_NodesPosition[14], Initial_NodesPosition[13]);
                        str_RightUpperArm = Coordinate2String(n);
                        break;
                    case 15:
                        n = Sub(Initial_NodesPosition[15], Initial_NodesPosition[14]);
                        str_RightLowerArm = Coordinate2String(n);
                        break;
                    case 16:
                        n = Sub(Initial_NodesPosition[16], Initial_NodesPosition[15]);
                        str_RightHand = Coordinate2String(n);
                        break;
                    case 17:
                        n = Sub(Initial_NodesPosition[17], Initial_NodesPosition[10]);
                        str_LeftShoulder = Coordinate2String(n);
                        break;
                    case 18:
                        n = Sub(Initial_NodesPosition[18], Initial_NodesPosition[17]);
                        str_LeftUpperArm = Coordinate2String(n);
                        break;
                    case 19:
                        n = Sub(Initial_NodesPosition[19], Initial_NodesPosition[18]);
                        str_LeftLowerArm = Coordinate2String(n);
                        break;
                    case 20:
                        n = Sub(Initial_NodesPosition[20], Initial_NodesPosition[19]);
                        str_LeftHand = Coordinate2String(n);
                        break;
                    case 21:
                        // End sites 0 to 4 belong, in order, to right foot (3), left foot (6),
                        // head (12), right hand (16) and left hand (20).
                        n = Sub(Initial_NodesPosition_End[0], Initial_NodesPosition[3]);
                        str_RightFootEnd = Coordinate2String(n);
                        break;
                    case 22:
                        n = Sub(Initial_NodesPosition_End[1], Initial_NodesPosition[6]);
                        str_LeftFootEnd = Coordinate2String(n);
                        break;
                    case 23:
                        n = Sub(Initial_NodesPosition_End[2], Initial_NodesPosition[12]);
                        str_HeadEnd = Coordinate2String(n);
                        break;
                    case 24:
                        n = Sub(Initial_NodesPosition_End[3], Initial_NodesPosition[16]);
                        str_RightHandEnd = Coordinate2String(n);
                        break;
                    case 25:
                        n = Sub(Initial_NodesPosition_End[4], Initial_NodesPosition[20]);
                        str_LeftHandEnd = Coordinate2String(n);
                        break;
                }
            }
            return true;
        }

        /// <summary>
        /// Groups the parsed numbers into consecutive x y z triples and drops any leftover; "1 2 3
        /// 4 5 6 7" gives two triples and ignores the 7.
        /// </summary>
        double[][] Coordinate_String2Double(string strLine)
        {
            double[] valueResult = StringToDec(strLine);
            int n = valueResult.Length / 3;
            // With fewer than three numbers it returns one null entry; that length of 1 then fails
            // the count check in updateBvhFileHead.
            if (n < 1)
            {
                return new double[1][];
            }
            double[][] position = new double[n][];
            for (byte i = 0; i < n; i++)
            {
                position[i] = new double[3];
                position[i][0] = valueResult[i * 3 + 0];
                position[i][1] = valueResult[i * 3 + 1];
                position[i][2] = valueResult[i * 3 + 2];
            }
            return position;
        }

        /// <summary>
        /// Turns one frame line into a BVH motion row. The line must hold exactly 21 × 4 + 3 = 87
        /// numbers: the hips position, then four numbers per joint in joint order. Returns false,
        /// with an empty row, on a wrong count, an unknown order, or a failure from
        /// ObtainRelativeEuler.
        /// </summary>
        bool Motion_Geography2Bvh(string strLine,out string motion_Bvh, string RotationOrder_Bvh= "YXZ")
        {
            motion_Bvh = "";//out 须先赋值

            double[] HipsPosition ;
            double[] valueResult = StringToDec(strLine);

            if (valueResult.Length != (par.nodes_model * 4 + 3))
            {
                return false;
            }

            // The hips position goes through the same axis swap and ×100 scaling as the
            // calibration offsets, so root movement and the skeleton use one frame of reference.
            HipsPosition = CoordinateGeography2Bvh(new double[] { valueResult[0], valueResult[1], valueResult[2] });

            double[][] bodyQuaternion = new double[par.nodes_model][];
            for (byte i = 0; i < par.nodes_model; i++)
            {
                bodyQuaternion[i] = new double[4];
                bodyQuaternion[i][0] = valueResult[i * 4 + 3 + 0];
                bodyQuaternion[i][1] = valueResult[i * 4 + 3 + 1];
                bodyQuaternion[i][2] = valueResult[i * 4 + 3 + 2];
                bodyQuaternion[i][3] = valueResult[i * 4 + 3 + 3];
            }

            double[][] relativeEulerXyz_RotationOrderBvh = new double[par.nodes_model][];
            string RotationOrder = null;
            // Renames each BVH axis to the record axis it was taken from (BVH X is record Y, Y is
            // Z, Z is X, as in CoordinateGeography2Bvh). So BVH "YXZ" becomes record "ZYX" and
            // "XZY" becomes "YXZ". Only these six orders are accepted.
            if (RotationOrder_Bvh == "YXZ")
            {
                RotationOrder = "ZYX";
            }
            else if (RotationOrder_Bvh == "YZX")
            {
                RotationOrder = "ZXY";
            }
            else if (RotationOrder_Bvh == "ZXY")
            {
                RotationOrder = "XYZ";
            }
            else if (RotationOrder_Bvh == "ZYX")
            {
                RotationOrder = "XZY";
            }
            else if (RotationOrder_Bvh == "XYZ")
            {
                RotationOrder = "YZX";
            }
            else if (RotationOrder_Bvh == "XZY")
            {
                RotationOrder = "YXZ";
            }
            else
            {
                return false;
            }

            // The root gets absolute angles and every other joint gets angles relative to its
            // parent, as the BVH channels expect.
            if (ObtainRelativeEuler(bodyQuaternion, out relativeEulerXyz_RotationOrderBvh, RotationOrder) == false)
            {
                return false;
            }

            // The row is the position at four decimals followed by 21 × 3 angles at two decimals,
            // 66 values in all. Each joint's three angles are written in the order
            // ObtainRelativeEuler returns them.
            motion_Bvh = HipsPosition[0].ToString("f4", CultureInfo.InvariantCulture) + " " + HipsPosition[1].ToString("f4", CultureInfo.InvariantCulture) + " " + HipsPosition[2].ToString("f4", CultureInfo.InvariantCulture);
            for (byte i = 0; i < par.nodes_model; i++)
            {
                for (byte j = 0; j < 3; j++)
                {
                    motion_Bvh = motion_Bvh + " " + relativeEulerXyz_RotationOrderBvh[i][j].ToString("f2", CultureInfo.InvariantCulture);
                }
            }
            return true;
        }
        /// <summary>
        /// Unity坐标系 ~> Bvh坐标系
        /// </summary>
        /// <param name="coordinate"></param>
        /// <returns></returns> 
        double[] CoordinateUnity2Bvh(double[] coordinate)//目前此函数未使用
        {
            // Swaps the first and third components and scales by 100; (1, 2, 3) becomes (300, 200,
            // 100).
            return new double[] { coordinate[2] * 100, coordinate[1] * 100, coordinate[0] * 100 };
        }
        /// <summary>
        /// 地理坐标系 ~> Bvh坐标系
        /// </summary>
        /// <param name="coordinate"></param>
        /// <returns></returns>
        double[] CoordinateGeography2Bvh(double[] coordinate)
        {
            // BVH (x, y, z) is record (y, z, x) scaled by 100; (1, 2, 3) becomes (200, 300, 100).
            return new double[] { coordinate[1] * 100, coordinate[2] * 100, coordinate[0] * 100 };
        }

        /// <summary>
        /// Subtracts component by component, using only the first three entries of each array.
        /// </summary>
        double[] Sub(double[] a, double[] b)
        {
            double[] c = new double[3];
            for (int i = 0; i < 3; i++)
            {
                c[i] = a[i] - b[i];
            }
            return c;
        }
        /// <summary>
        /// Formats a triple as an OFFSET value; (5, 95.12345, -2) becomes "5.0000 95.1235 -2.0000",
        /// always with a '.' decimal point.
        /// </summary>
        string Coordinate2String(double[] x)
        {
            return x[0].ToString("f4", CultureInfo.InvariantCulture) + " " + x[1].ToString("f4", CultureInfo.InvariantCulture) + " " + x[2].ToString("f4", CultureInfo.InvariantCulture);
        }

        double[] StringToDec(string strLine)
        {
            string strTmp = "";
            int n = strLine.Length;
            // An empty string returns a single 0, while a whitespace-only line returns an empty
            // array, and callers see different lengths for the two.
            if (n < 1)
            {
                return new double[1] { 0 };
            }
            // The line's length is an upper bound on the number of tokens, so the buffer can't
            // overflow; the result is copied to an array of the exact size at the end.
            double[] valueResult = new double[n];

            int rsltCount = 0;
            for (int i = 0; i < n; i++)
            {
                if (strLine[i].ToString().Trim().Equals(string.Empty))
                {
                    if (strTmp != "")
                    {
                        valueResult[rsltCount] = Convert.ToDouble(strTmp);
                        strTmp = "";
                        rsltCount += 1;
                    }
                }
                else
                {
                    strTmp = strTmp + strLine[i].ToString();
                }
            }
            // Flushes the last token when the line doesn't end in whitespace.
            if (strTmp != "")
            {
                valueResult[rsltCount] = Convert.ToDouble(strTmp);
                rsltCount += 1;
            }

            double[] valueOut = new double[rsltCount];
            for (int i = 0; i < rsltCount; i++)
            {
                valueOut[i] = valueResult[i];
            }
            return valueOut;
        }
        /// <summary>
        /// Fills one Euler triple per joint using the same parent map as updateBvhFileHead. The
        /// output array is created before validation, so callers get a non-null array even when it
        /// returns false. Requires exactly 21 quaternions and one of the six axis orders.
        /// </summary>
        bool ObtainRelativeEuler(double[][] quaternion, out double[][] RelativeEuler_RotationOrder, string RotationOrder = "ZYX")
        {
            RelativeEuler_RotationOrder = new double[par.nodes_model][];
            if (quaternion.Length != par.nodes_model)
            {
                return false;
            }
            if ((RotationOrder != "ZYX") && (RotationOrder != "ZXY") && (RotationOrder != "XYZ") && (RotationOrder != "XZY") && (RotationOrder != "YZX") && (RotationOrder != "YXZ"))
            {
                return false;
            }

            // The root (index 0) has no parent, so it gets absolute angles from its own
            // quaternion.
            qa.QuaternionToEuler(quaternion[0], ref RelativeEuler_RotationOrder[0], RotationOrder);
            // Each later call passes the parent quaternion first and the child second. Both legs
            // and the spine hang from 0, and both shoulders from 10.
            qa.GetRelativeEuler(quaternion[0], quaternion[1], ref RelativeEuler_RotationOrder[1], RotationOrder);
            qa.GetRelativeEuler(quaternion[1], quaternion[2], ref RelativeEuler_RotationOrder[2], RotationOrder);
            qa.GetRelativeEuler(quaternion[2], quaternion[3], ref RelativeEuler_RotationOrder[3], RotationOrder);
            qa.GetRelativeEuler(quaternion[0], quaternion[4], ref RelativeEuler_RotationOrder[4], RotationOrder);
            qa.GetRelativeEuler(quaternion[4], quaternion[5], ref RelativeEuler_RotationOrder[5], RotationOrder);
            qa.GetRelativeEuler(quaternion[5], quaternion[6], ref RelativeEuler_RotationOrder[6], RotationOrder);
            qa.GetRelativeEuler(quaternion[0], quaternion[7], ref RelativeEuler_RotationOrder[7], RotationOrder);
            qa.GetRelativeEuler(quaternion[7], quaternion[8], ref RelativeEuler_RotationOrder[8], RotationOrder);
            qa.GetRelativeEuler(quaternion[8], quaternion[9], ref RelativeEuler_RotationOrder[9], RotationOrder);
            qa.GetRelativeEuler(quaternion[9], quaternion[10], ref RelativeEuler_RotationOrder[10], RotationOrder);
            qa.GetRelativeEuler(quaternion[10], quaternion[11], ref RelativeEuler_RotationOrder[11], RotationOrder);
            qa.GetRelativeEuler(quaternion[11], quaternion[12], ref RelativeEuler_RotationOrder[12], RotationOrder);
            qa.GetRelativeEuler(quaternion[10], quaternion[13], ref RelativeEuler_RotationOrder[13], RotationOrder);
            qa.GetRelativeEuler(quaternion[13], quaternion[14], ref RelativeEuler_RotationOrder[14], RotationOrder);
            qa.GetRelativeEuler(quaternion[14], quaternion[15], ref RelativeEuler_RotationOrder[15], RotationOrder);
            qa.GetRelativeEuler(quaternion[15], quaternion[16], ref RelativeEuler_RotationOrder[16], RotationOrder);
            qa.GetRelativeEuler(quaternion[10], quaternion[17], ref RelativeEuler_RotationOrder[17], RotationOrder);
            qa.GetRelativeEuler(quaternion[17], quaternion[18], ref RelativeEuler_RotationOrder[18], RotationOrder);
            qa.GetRelativeEuler(quaternion[18], quaternion[19], ref RelativeEuler_RotationOrder[19], RotationOrder);
            qa.GetRelativeEuler(quaternion[19], quaternion[20], ref RelativeEuler_RotationOrder[20], RotationOrder);
            return true;
        }
    }

    /// <summary>
    /// Shared constants. This class uses nodes_model and nodes_end; the other values are factors
    /// and settings kept here alongside them.
    /// </summary>
    class par
    {
        /// <summary>
        /// Sets the 21 joints, hips included, and the 5 end sites that the BVH header text
        /// declares; a frame line must therefore hold 21 × 4 + 3 numbers.
        /// </summary>
        public const byte nodes_model = 21;
        public const byte nodes_end = 5;
        public const byte nodes_sensor = 18;
        public const int BaudRate = 921600; //波特率设为921600bps

        public const double G = 9.8;//加速度矫正系数g 非重力加速度
        public const double aConvert = 0.002392578125;//将数据由ADC值（2字节 数字）转换成加速度m/s2
        public const double wConvert = 0.0010652644360316951;//将数据由ADC值（2字节 数字）转换成角速度
        public const double mConvert = 0.0014990234375;//将数据由ADC值（2字节 数字）转换成磁场
        public const double qConvert = 0.0001;
        public const double temperatureConvert = 0.001;
        public const double voltageConvert = 0.001;

        public const double cpConvert = 10000;

    }

}
