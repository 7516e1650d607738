/*
 * Stores rows of four numbers, read as quaternions, in an XML file under the working directory
 * together with a checksum, and reads them back. CreateXmlCQ formats the rows and checksum with
 * DoubleToString and writes them through CreateXmlCQ_file. It then reloads the file with XmlCQok
 * to confirm the checksum matches. ReadXmlCQ parses the same layout with StringToDec, fits the
 * result to a requested node count, and defaults missing nodes to (1,0,0,0). The layout is
 * XmlRoot, then one element named after the file, then node0, node1 and so on, with checkSum last.
 */
using System;
using System.Xml;
using System.IO;

namespace GarreVik
{
    class XmlCQ
    {
        public static string XmlFilePath(string fileName)
        {
            return Environment.CurrentDirectory + "//" + fileName + ".xml";
        }

        /// <summary>
        /// Returns true only when the written file reads back with a matching checksum; an
        /// exception while saving is not caught here and reaches the caller.
        /// </summary>
        public static bool CreateXmlCQ(double[][] NeedSaveData, string fileName)
        {
            string xmlFilePath = XmlFilePath(fileName);
            //创建需要保存的数据
            int nodes = NeedSaveData.Length;
            // Rows shorter than four values are replaced, in the caller's own array, by (1,0,0,0)
            // before being written.
            string[] NeedSave = DoubleToString(NeedSaveData, 4);

            CreateXmlCQ_file(nodes, NeedSave, xmlFilePath, fileName);

            if (XmlCQok(xmlFilePath))
                return true;
            else return false;
        }

        private static void CreateXmlCQ_file(int nodes, string[] SensorToBone_str, string xmlFile_Path, string fileName)
        {

            XmlDocument xmlDoc = new XmlDocument();
            XmlNode node = xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", "");
            xmlDoc.AppendChild(node);

            XmlNode root = xmlDoc.CreateElement("XmlRoot");
            xmlDoc.AppendChild(root);

            // fileName becomes an element name here, so it must also be a valid XML name.
            XmlNode parentNode = xmlDoc.CreateNode(XmlNodeType.Element, fileName, null);
            root.AppendChild(parentNode);

            for (int i = 0; i < nodes; i++)
            {

                string name = "node" + i.ToString();
                CreateNode(xmlDoc, parentNode, name, SensorToBone_str[i]);
            }
            // The string array holds one more entry than there are rows; that last entry is the
            // checksum.
            CreateNode(xmlDoc, parentNode, "checkSum", SensorToBone_str[nodes]);
            try
            {
                xmlDoc.Save(xmlFile_Path);
            }
            catch (Exception e)
            {
                xmlDoc = null;
                throw e;
            }
            finally
            {
                xmlDoc = null;
            }
        }

        private static void CreateNode(XmlDocument xmlDoc, XmlNode parentNode, string name, string value)
        {
            XmlNode node = xmlDoc.CreateNode(XmlNodeType.Element, name, null);
            node.InnerText = value;
            parentNode.AppendChild(node);
        }
        /// <summary>
        /// Writes the first N values of each row with four decimals, each followed by a space. The
        /// checksum adds each rounded value times 100, truncated toward zero, so it comes from
        /// exactly the text a reader will parse. Example: 0.70711 is written as 0.7071, which gives
        /// 70.71 and adds 70; -0.70711 adds -70.
        /// </summary>
        private static string[] DoubleToString(double[][] doubleData, int N)
        {
            int length = doubleData.Length;
            int checkSum = 0;
            string[] data = new string[length + 1];
            for (int i = 0; i < length; i++)
            {
                if (doubleData[i].Length < N)
                    doubleData[i] = new double[4] { 1.0, 0.0, 0.0, 0.0 };
                for (int j = 0; j < N; j++)
                {
                    data[i] += (doubleData[i][j]).ToString("f4") + " ";
                    checkSum += (int)(Convert.ToDouble((doubleData[i][j]).ToString("f4")) * 100);
                }
            }
            data[length] = checkSum.ToString() + " ";
            return data;
        }



        /// <summary>
        /// Starts by filling the output with _nodes entries of (1,0,0,0), so a missing or
        /// unreadable file still leaves defaults behind a false result. Stored rows beyond _nodes
        /// count toward the checksum but are then dropped. When fewer rows are stored, the
        /// remaining defaults stay. On a checksum mismatch, the parsed values are still left in the
        /// output.
        /// </summary>
        public static bool ReadXmlCQ(int _nodes, string fileName,ref double[][]quaternion_SensorToBone)
        {
            quaternion_SensorToBone = new double[_nodes][];
            for (int i = 0; i < _nodes; i++)
            {
                quaternion_SensorToBone[i] = new double[] { 1.0, 0.0, 0.0, 0.0 };
            }
            string xmlFile_Path = XmlFilePath(fileName);
            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, loading fetches no external DTDs or entities.
            xmlDoc.XmlResolver = null;
            if (File.Exists(xmlFile_Path))
            {
                XmlNodeList nodeList = null;
                try
                {
                    xmlDoc.Load(xmlFile_Path);
                    nodeList = xmlDoc.SelectSingleNode("XmlRoot").ChildNodes;
                }
                catch
                {
                    xmlDoc = null;
                    return false;
                }
                try
                {
                    int N = 4;
                    // Only the first child of XmlRoot is read, whatever its name; its last child
                    // is taken as the checksum and the rest as rows.
                    XmlNodeList parentNode = nodeList.Item(0).ChildNodes;
                    int length = parentNode.Count - 1;
                    // A larger temporary array lets every stored row be parsed, so the checksum
                    // covers the whole file before the trimming below.
                    if(length>_nodes)
                        quaternion_SensorToBone = new double[length][];
                    for (int i = 0; i < length; i++)
                    {
                        string StringData = parentNode.Item(i).InnerText;
                        quaternion_SensorToBone[i] = StringToDec(StringData, N);
                    }
                    // The checksum text is parsed as a double and truncated to int.
                    int checkSum = (int)(StringToDec(parentNode.Item(length).InnerText, 1)[0]);


                    int calculatedCheckSum = 0;
                    for (int i = 0; i < length; i++)
                    {
                        for (int j = 0; j < N; j++)
                            calculatedCheckSum += (int)(quaternion_SensorToBone[i][j] * 100);
                    }
                    if (length > _nodes)
                    {
                        double[][] tmpData = new double[_nodes][];
                        for (int i = 0; i < _nodes; i++)
                        {
                            tmpData[i] = quaternion_SensorToBone[i];
                        }
                        quaternion_SensorToBone = tmpData;
                    }



                    if (checkSum == calculatedCheckSum)
                    {
                        xmlDoc = null;
                        return true;
                    }
                    else
                    {
                        xmlDoc = null;
                        return false;
                    }
                }
                catch
                {
                    xmlDoc = null;
                    return false;
                }

            }
            else
            {
                xmlDoc = null;
                return false;
            }
        }

        private static double[] StringToDec(string strLine, int N)
        {
            int i = 0, j = 0;
            int length = strLine.Length;

            string strTmp = "";
            double[] valueResult = new double[N];
            for (i = 0; i < length; i++)
            {
                if (strLine[i].ToString().Trim().Equals(string.Empty))
                {
                    if (strTmp != "" && j < N)
                    {

                        valueResult[j] = Convert.ToDouble(strTmp);
                        strTmp = "";
                        j++;
                    }
                }
                else
                    strTmp += strLine[i];
            }
            if (strTmp != "" && j < N)
            {
                valueResult[j] = Convert.ToDouble(strTmp);
            }
            return valueResult;
        }

        /// <summary>
        /// Uses the same parsing and checksum comparison as ReadXmlCQ but reads every stored row
        /// and keeps nothing; it only reports whether the file's checksum matches.
        /// </summary>
        private static bool XmlCQok(string xmlFile_Path)
        {
            XmlDocument xmlDoc = new XmlDocument();
            xmlDoc.XmlResolver = null;
            if (File.Exists(xmlFile_Path))
            {
                XmlNodeList nodeList = null;
                try
                {
                    xmlDoc.Load(xmlFile_Path);
                    nodeList = xmlDoc.SelectSingleNode("XmlRoot").ChildNodes;  //XmlRoot节点
                }
                catch
                {
                    xmlDoc = null;
                    return false;
                }
                try
                {
                    byte N = 4;
                    XmlNodeList parentNode = nodeList.Item(0).ChildNodes;
                    int length = parentNode.Count - 1;
                    double[][] datas = new double[length][];
                    for (int i = 0; i < length; i++)
                    {
                        string StringData = parentNode.Item(i).InnerText;
                        datas[i] = StringToDec(StringData, N);
                    }
                    int checkSum = (int)(StringToDec(parentNode.Item(length).InnerText, 1)[0]);

                    int calculatedCheckSum = 0;
                    for (int i = 0; i < length; i++)
                    {
                        for (int j = 0; j < N; j++)
                            calculatedCheckSum += (int)(datas[i][j] * 100);
                    }
                    if (checkSum == calculatedCheckSum)
                    {
                        xmlDoc = null;
                        return true;
                    }
                    else
                    {
                        xmlDoc = null;
                        return false;
                    }
                }
                catch
                {
                    xmlDoc = null;
                    return false;
                }

            }
            else
            {
                xmlDoc = null;
                return false;
            }

        }
    }


}
