/*
 * Saves and loads per-person body-size measurements as small XML files, one file per person, all
 * kept in the folder returned by SelectPath.getDefaultFolderPath("BodySize"). XmlBodySize writes
 * each file through XmlReadWrite's stateful builder: SelectSavePath, then WriteStart,
 * WriteRootNode, one WriteNode1 per measurement, and finally WriteEnd, which saves the document
 * and resets the builder. The later builder steps are guarded by flags that the earlier steps set,
 * so a step called out of order is skipped silently rather than failing. Reading scans every .xml
 * file in the folder, parses each one with XmlReadWrite.Read, matches its entries to the requested
 * node names, and keeps only the files that supply all of them. The public methods report failure
 * by returning false and swallow any exception.
 */
using System . Collections ;
using System . Collections . Generic ;
using System . Linq ;
using System . Text ;
using System . Threading . Tasks ;
using System . IO;
using System . Xml ;
using GarreVik;

namespace ZalviLio
{
    /// <summary>
    /// Body sizeをxmlファイルに読み出し・保存するクラス
    /// </summary>
    internal class XmlBodySize
    {
        /// <summary>
        /// One builder instance serves both writing and reading. Write state lives in its fields
        /// until WriteEnd clears it, while Read works on its own local document.
        /// </summary>
        private XmlReadWrite xmlrw = new XmlReadWrite();
        //Vicon body sizeのファイルを格納するフォルダのパス
        private string BodySizeXmlFolderPath = SelectPath.getDefaultFolderPath("BodySize");
        /// <summary>
        /// These names fix the file layout, which both directions share: a root element human with
        /// a name attribute, holding node elements that each carry name and length attributes.
        /// </summary>
        private string rootNode_name = "human";
        private string rootNode_attributeName = "name";
        private string node_name = "node";
        private string node_attributeName1 = "name";
        private string node_attributeName2 = "length";

        /// <summary>
        /// BodySizeを保存する。
        /// </summary>
        /// <param name="humanName">人物名</param>
        /// <param name="nodeName">ノード名の配列</param>
        /// <param name="bodySize">ノード名に対応したボディサイズの配列</param>
        /// <returns>保存の成否</returns>
        public bool BodySizeWrite(string humanName, string[] nodeName, float[] bodySize)
        {
            // The target path is folder + "/" + humanName + ".xml" in the same BodySize folder
            // that BodySizeRead scans. Saving to an existing person's file replaces it.
            try
            {
                //保存場所をセットする
                xmlrw.SelectSavePath(humanName);

                //xmlファイル作成
                xmlrw.WriteStart();

                //ルートノード作成
                xmlrw.WriteRootNode(rootNode_name, rootNode_attributeName, humanName);

                //親ノード作成
                int nowNodeCount = bodySize.Length;
                // The loop runs to bodySize.Length, so nodeName needs at least that many entries.
                // With fewer entries the index throws, the method returns false, and WriteEnd is
                // never reached, so nothing is saved.
                for (int i = 0; i < nowNodeCount; i++)
                {
                    // Values are written with two decimals, for example 1.5f becomes "1.50". Both
                    // this formatting and the reader's float.Parse use the current culture.
                    xmlrw.WriteNode1(node_name,
                        node_attributeName1, nodeName[i],
                        node_attributeName2, bodySize[i].ToString("f2"));
                }

                //保存・プロセス終了
                xmlrw.WriteEnd();

                // Reaching this line means no step threw. Because all the builder flags were set
                // above, WriteEnd has performed the save.
                return true;
            }
            catch
            {
                return false;
            }
        }


        /// <summary>
        /// BodySizeを読み込む。
        /// </summary>
        /// <param name="nodeName">ノードの"name"属性の配列</param>
        /// <param name="humanName">人物名</param>
        /// <param name="BodySize">ノード名に対応したボディサイズ配列の配列</param>
        /// <returns>読み込みの成否</returns>
        public bool BodySizeRead(string[] nodeName,ref string[] humanName, ref float[][] BodySize)
        {
            // Both outputs are replaced by one-element placeholders before any work is done. On
            // every false return the caller receives these arrays holding null, not its earlier
            // values.
            humanName = new string[1];
            BodySize = new float[1][];
            // A missing folder makes Directory.GetFiles throw, which ends up in the catch and
            // returns false.
            try
            {
                //指定されたフォルダ内のxmlファイルの全パスを取得する
                string[] xmlFilePathes = Directory.GetFiles(BodySizeXmlFolderPath, "*.xml", SearchOption.TopDirectoryOnly);

                //.xmlファイルのパスの数（取得した人物数）
                int Count = xmlFilePathes.Length;

                //それぞれのxmlファイルから読み込んだデータを格納する配列の用意
                string[] tempHumanName = new string[Count];
                // These arrays are sized by the number of files but are filled from the front only
                // for files that read successfully. The later slots stay null and are dropped when
                // the results are copied out.
                float[][] tempBodySize = new float[Count][];

                //正常に読み込めたファイル数をカウントするための変数
                int successCount = 0;
                // Each file is tried on its own, and one that fails is skipped without affecting
                // the others. For example, with three files where the second lacks one node,
                // successCount ends at 2 and the outputs hold the first and third files.
                for (int fileIndex = 0; fileIndex < Count; fileIndex++)
                {
                    //一時的に値を格納するための変数
                    string temphumanName = null;
                    float[] tempbodySize = new float[1];
                    // The string path as first argument selects the private per-file overload
                    // below.
                    if (BodySizeRead(xmlFilePathes[fileIndex],
                        nodeName, ref temphumanName,ref tempbodySize))
                    {
                        tempHumanName[successCount] = temphumanName;
                        // The array is copied so that each stored entry is independent of the
                        // temporary array used in this iteration.
                        tempBodySize[successCount] = Clone(tempbodySize);
                        successCount++;
                    }
                }
                //正常に読み取ったデータが一つもなかったらfalse
                if (successCount < 1)
                {
                    // No files, or no file that passed every check, leaves the placeholder outputs
                    // in place.
                    return false;
                }
                //各データを格納する配列を用意する
                humanName = new string[successCount];
                // The outputs are sized exactly to the successful reads, in the order
                // Directory.GetFiles returned the files.
                BodySize = new float[successCount][];
                //各データを複製して配列に格納し、格納先の配列をrefで呼び出しもとに返す
                for (int num = 0; num < successCount; num++)
                {
                    humanName[num] = tempHumanName[num];
                    // The arrays are copied again, so the caller's arrays share nothing with the
                    // temporary ones.
                    BodySize[num] = Clone(tempBodySize[num]);
                }
                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Copies the array element by element into a new array of the same length. A null argument
        /// throws.
        /// </summary>
        private float[] Clone(float[] x)
        {
            int length = x.Length;
            float[] returnPos = new float[length];
            for(int i = 0; i < length; i++)
            {
                returnPos[i] = x[i];
            }
            return returnPos;
        }



        /// <summary>
        /// xmlファイルからBodySizeを読み出す
        /// </summary>
        /// <param name="xmlFilePath">xmlファイルへのパス</param>
        /// <param name="nodeName">ノード名の配列</param>
        /// <param name="humanName">人物名（呼び出し先へのrefで返す）</param>
        /// <param name="BodySize">ノード名に対応した、ボディサイズ配列（呼び出し先へのrefで返す）</param>
        /// <returns>読み込みの成否</returns>
        private bool BodySizeRead(string xmlFilePath, string[] nodeName, ref string humanName, ref float[] BodySize)
        {
            // Reads a single file. The outputs are ordered by the caller's nodeName, not by the
            // order of the entries in the file.
            try
            {
                //ノード名の数
                int nodeNameCount = nodeName.Length;

                //BodySizeの初期化
                humanName = "";
                // BodySize[i] ends up holding the length for nodeName[i].
                BodySize = new float[nodeNameCount];

                //xmlファイルデータを読み込む
                string[] readNodeName = new string[nodeNameCount];
                string[] bodySize = new string[nodeNameCount];
                // The file is rejected if it cannot be read, or if its child count differs from
                // the number of requested names. For example, a file with six nodes is rejected
                // when five names are requested, even if all five are present.
                if (!xmlrw.Read(xmlFilePath,
                    rootNode_name,
                    rootNode_attributeName,
                    node_attributeName1,
                    node_attributeName2,
                    ref humanName,
                    ref readNodeName,
                    ref bodySize)||
                    (readNodeName.Length != nodeNameCount))
                {
                    //読み込みに失敗したらfalse
                    return false;
                }



                //BodySizeに値を格納
                int successCount = 0;
                // For each requested name, the file's entries are searched and the first exact
                // match is taken. For example, with requested {"a","b"}, file names {"b","a"} and
                // lengths {"2.00","1.00"}, the result is {1.00, 2.00}. A name listed twice in
                // nodeName matches the same entry twice and counts twice.
                for(int i = 0; i < nodeNameCount; i++)
                {
                    for(int j = 0; j < nodeNameCount; j++)
                    {
                        if(nodeName[i] == readNodeName[j])
                        {
                            // A missing length attribute gives an empty string, so float.Parse
                            // throws here, and the file is reported as unreadable through the
                            // catch.
                            BodySize[i] = float.Parse(bodySize[j]);
                            successCount++;
                            break;
                        }
                    }
                }
                //読み込みできなかったnodeがあったらfalse
                if (successCount != nodeNameCount)
                {
                    // At least one requested name had no entry with that name in the file.
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }

        }


        /// <summary>
        /// 指定した人物名のxmlファイルを削除する
        /// </summary>
        /// <param name="humanName">人物名</param>
        /// <returns>削除の成否</returns>
        public bool BodySizeDelete(string humanName)
        {
            // The path is built the same way as in SelectSavePath, so it points to the file that
            // BodySizeWrite created for this name.
            string xmlPath = BodySizeXmlFolderPath + "/" + humanName + ".xml";
            try
            {
                if (File.Exists(xmlPath))
                {
                    File.Delete(xmlPath);
                    return true;
                }
                // Returns false when no file exists. Returns false too if File.Delete throws.
                return false;
            }
            catch
            {
                return false;
            }
        }
        
    }



    /// <summary>
    /// xmlの読み出しと書き出しを行う
    /// </summary>
    internal class XmlReadWrite
    {
        //XmlDocumentのインスタンス
        private XmlDocument xmlDoc;
        //XmlElementのインスタンス
        private XmlElement root;    //ルートエレメント
        /// <summary>
        /// This holds the most recently appended first-level element. Every WriteNode2 call nests
        /// under it until the next WriteNode1 replaces it.
        /// </summary>
        private XmlElement node1;  //親ノード
        private XmlElement node2;  //子ノード
        //各メソッドの実行の成否を格納するbool
        private bool isWriteStart;  //WriteStart()が実行されたかどうか
        /// <summary>
        /// The flags form a chain: WriteRootNode needs isWriteStart, WriteNode1 needs
        /// isWriteRootNode, WriteNode2 needs isWriteNode1, and WriteEnd saves only when both
        /// isWriteStart and isSelectSavePath are set.
        /// </summary>
        private bool isWriteRootNode;   //WriteRootNode()が実行されたかどうか
        private bool isWriteNode1;  //WriteNode1()が実行されたかどうか
        private bool isSelectSavePath;  //SelectSavePath()が実行されたかどうか
        //xmlファイルへのフルパス
        private string xmlFilePath;

        /// <summary>
        /// 保存先フォルダを選択する（SelectPath.csのメソッドを使用）
        /// </summary>
        public string SelectSavePath(string fileName, string lastFolder = "BodySize")
        {
            // This only composes the path and sets the flag. It does not check the folder or
            // create it.
            xmlFilePath = SelectPath.getDefaultFolderPath(lastFolder) + "/" + fileName + ".xml";
            isSelectSavePath = true;

            return xmlFilePath;
        }

        /// <summary>
        /// xmlデータ作成用インスタンスを作成
        /// </summary>
        public void WriteStart(string version = "1.0", string encoding = "UTF-8", string standalone = "")
        {
            // A fresh document discards any unfinished one left over from an earlier write.
            xmlDoc = new XmlDocument();
            // The declaration node is appended first, before the root element. An empty standalone
            // string leaves the standalone attribute out.
            XmlNode XmlDec = xmlDoc.CreateXmlDeclaration(version, encoding, standalone);
            xmlDoc.AppendChild(XmlDec);

            isWriteStart = true;
        }

        /// <summary>
        /// xmlルートエレメント（タグ）を作成
        /// </summary>
        /// <param name="name">"エレメント名"</param>
        /// <param name="attributeName">属性名</param>
        /// <param name="attributeValue">属性の値</param>
        public void WriteRootNode(string name, string attributeName, string attributeValue)
        {
            // The call is ignored if WriteStart has not run since the last WriteEnd.
            if (isWriteStart)
            {
                //要素ノード(タグ)
                root = xmlDoc.CreateElement(name);
                root.SetAttribute(attributeName, attributeValue);
                // XmlDocument allows only one document element, so a second call before a new
                // WriteStart throws when it appends.
                xmlDoc.AppendChild(root);

                isWriteRootNode = true;
            }
        }

        /// <summary>
        /// 上記に続けて要素ノード(タグ)を付け加える
        /// </summary>
        /// <param name="name">"エレメント名"</param>
        /// <param name="text">内部値</param>
        public void WriteNode1(string name, string text)
        {
            // The WriteNode1 overloads differ only in which attributes and text they set. Each one
            // appends a new child to root and makes it the current node1.
            if (isWriteRootNode)
            {
                //要素ノード(タグ)
                node1 = xmlDoc.CreateElement(name);
                node1.InnerText = text;
                root.AppendChild(node1);

                isWriteNode1 = true;
            }
        }

        /// <summary>
        /// 上記に続けて要素ノード(タグ)を付け加える
        /// </summary>
        /// <param name="name">"エレメント名"</param>
        /// <param name="attributeName">属性名</param>
        /// <param name="attributeValue">Name属性の値</param>
        public void WriteNode1(string name, string attributeName, string attributeValue)
        {
            if (isWriteRootNode)
            {
                //要素ノード(タグ)
                node1 = xmlDoc.CreateElement(name);
                node1.SetAttribute(attributeName, attributeValue);
                root.AppendChild(node1);

                isWriteNode1 = true;
            }
        }
        /// <summary>
        /// 上記に続けて要素ノード(タグ)を付け加える
        /// </summary>
        /// <param name="name">"エレメント名"</param>
        /// <param name="attributeName">属性名</param>
        /// <param name="attributeValue">Name属性の値</param>
        /// <param name="text">内部値</param>
        public void WriteNode1(string name, string attributeName, string attributeValue, string text)
        {
            if (isWriteRootNode)
            {
                //要素ノード(タグ)
                node1 = xmlDoc.CreateElement(name);
                node1.SetAttribute(attributeName, attributeValue);
                node1.InnerText = text;
                root.AppendChild(node1);

                isWriteNode1 = true;
            }
        }
        /// <summary>
        /// 上記に続けて要素ノード(タグ)を付け加える
        /// </summary>
        /// <param name="name">"エレメント名"</param>
        /// <param name="attributeName1">属性名1</param>
        /// <param name="attributeValue1">属性1の値</param>
        /// <param name="attributeName2">属性名2</param>
        /// <param name="attributeValue2">属性2の値</param>
        public void WriteNode1(string name, string attributeName1, string attributeValue1, string attributeName2, string attributeValue2)
        {
            if (isWriteRootNode)
            {
                //要素ノード(タグ)
                node1 = xmlDoc.CreateElement(name);
                node1.SetAttribute(attributeName1, attributeValue1);
                node1.SetAttribute(attributeName2, attributeValue2);
                root.AppendChild(node1);

                isWriteNode1 = true;
            }
        }
        /// <summary>
        /// 上記に続けて要素ノード(タグ)を付け加える
        /// </summary>
        /// <param name="name">"エレメント名"</param>
        /// <param name="attributeName1">属性名1</param>
        /// <param name="attributeValue1">属性1の値</param>
        /// <param name="attributeName2">属性名2</param>
        /// <param name="attributeValue2">属性2の値</param>
        /// <param name="text">内部値</param>
        public void WriteNode1(string name, string attributeName1, string attributeValue1, string attributeName2, string attributeValue2, string text)
        {
            if (isWriteRootNode)
            {
                //要素ノード(タグ)
                node1 = xmlDoc.CreateElement(name);
                node1.SetAttribute(attributeName1, attributeValue1);
                node1.SetAttribute(attributeName2, attributeValue2);
                node1.InnerText = text;
                root.AppendChild(node1);

                isWriteNode1 = true;
            }
        }

        /// <summary>
        /// 要素ノード(タグ)を付け加える
        /// </summary>
        /// <param name="name">"エレメント名"</param>
        /// <param name="text">内部値</param>
        public void WriteNode2(string name, string text)
        {
            // The WriteNode2 overloads append to the current node1 and set no flag, so nothing can
            // be nested below node2.
            if (isWriteNode1)
            {
                //要素ノード(タグ)
                node2 = xmlDoc.CreateElement(name);
                node2.InnerText = text;
                node1.AppendChild(node2);
            }
        }

        /// <summary>
        /// 上記に続けて要素ノード(タグ)を付け加える
        /// </summary>
        /// <param name="name">"エレメント名"</param>
        /// <param name="attributeName">属性名</param>
        /// <param name="attributeValue">Name属性の値</param>
        public void WriteNode2(string name, string attributeName, string attributeValue)
        {
            if (isWriteNode1)
            {
                //要素ノード(タグ)
                node2 = xmlDoc.CreateElement(name);
                node2.SetAttribute(attributeName, attributeValue);
                node1.AppendChild(node2);
            }
        }
        /// <summary>
        /// 上記に続けて要素ノード(タグ)を付け加える
        /// </summary>
        /// <param name="name">"エレメント名"</param>
        /// <param name="attributeName">属性名</param>
        /// <param name="attributeValue">Name属性の値</param>
        /// <param name="text">内部値</param>
        public void WriteNode2(string name, string attributeName, string attributeValue, string text)
        {
            if (isWriteNode1)
            {
                //要素ノード(タグ)
                node2 = xmlDoc.CreateElement(name);
                node2.SetAttribute(attributeName, attributeValue);
                node2.InnerText = text;
                node1.AppendChild(node2);
            }
        }

        /// <summary>
        /// 上記に続けて要素ノード(タグ)を付け加える
        /// </summary>
        /// <param name="name">"エレメント名"</param>
        /// <param name="attributeName1">属性名1</param>
        /// <param name="attributeValue1">属性1の値</param>
        /// <param name="attributeName2">属性名2</param>
        /// <param name="attributeValue2">属性2の値</param>
        public void WriteNode2(string name, string attributeName1, string attributeValue1, string attributeName2, string attributeValue2)
        {
            if (isWriteNode1)
            {
                //要素ノード(タグ)
                node2 = xmlDoc.CreateElement(name);
                node2.SetAttribute(attributeName1, attributeValue1);
                node2.SetAttribute(attributeName2, attributeValue2);
                node1.AppendChild(node2);
            }
        }
        /// <summary>
        /// 上記に続けて要素ノード(タグ)を付け加える
        /// </summary>
        /// <param name="name">"エレメント名"</param>
        /// <param name="attributeName1">属性名1</param>
        /// <param name="attributeValue1">属性1の値</param>
        /// <param name="attributeName2">属性名2</param>
        /// <param name="attributeValue2">属性2の値</param>
        /// <param name="text">内部値</param>
        public void WriteNode2(string name, string attributeName1, string attributeValue1, string attributeName2, string attributeValue2, string text)
        {
            if (isWriteNode1)
            {
                //要素ノード(タグ)
                node2 = xmlDoc.CreateElement(name);
                node2.SetAttribute(attributeName1, attributeValue1);
                node2.SetAttribute(attributeName2, attributeValue2);
                node2.InnerText = text;
                node1.AppendChild(node2);
            }
        }

        /// <summary>
        /// xml作成を終え、プロパティをnullにする
        /// </summary>
        public void WriteEnd()
        {
            // The finally block resets the builder even when Save throws. The exception still
            // reaches the caller, but the next write starts from a clean state.
            try
            {
                //XmlのStartとFileNameがセットされていたら保存する
                if (isWriteStart && isSelectSavePath)
                {
                    // XmlDocument.Save overwrites a file that already exists at this path.
                    xmlDoc.Save(xmlFilePath);
                }
            }
            finally
            {
                //プロパティをnullにする（メモリ解放のため）
                xmlDoc = null;
                root = null;
                node1 = null;
                node2 = null;
                //各メソッドの成功判定をfalseにする
                isWriteStart = false;
                isWriteRootNode = false;
                isWriteNode1 = false;
                isSelectSavePath = false;
            }
        }


        /// <summary>
        /// xmlファイルからデータを読み込む
        /// </summary>
        /// <param name="xmlFilePath">xmlファイルへのパス</param>
        /// <param name="rootNodeName">rootNodeの名前</param>
        /// <param name="root_attributeName">rootNodeの属性の名前</param>
        /// <param name="node_attributeName1">子ノードの属性1の名前</param>
        /// <param name="node_attributeName2">子ノードの属性2の名前</param>
        /// <param name="root_attributeValue">リターンバリュー</param>
        /// <param name="node_attributeValue1">リターンバリュー</param>
        /// <param name="node_attributeValue2">リターンバリュー</param>
        /// <returns>読み込みの成否</returns>
        public bool Read(string xmlFilePath,
                string rootNodeName,
                string root_attributeName,
                string node_attributeName1,
                string node_attributeName2,
                ref string root_attributeValue,
                ref string[] node_attributeValue1,
                ref string[] node_attributeValue2)
        {
            // This local document is separate from xmlDoc, so a read does not disturb a write that
            // is in progress.
            XmlDocument tempXmlDoc = new XmlDocument();
            try
            {
                //xmlファイルの読み込み
                tempXmlDoc.Load(xmlFilePath);

                //指定ノードを選択
                XmlNode tempNode = tempXmlDoc.SelectSingleNode(rootNodeName);
                // SelectSingleNode with a bare name matches the document element only if it has
                // that name. Otherwise tempNode is null, and the GetAttribute call below throws,
                // which leads to the catch.
                XmlElement rootElement = (XmlElement)tempNode;

                //ルート要素の属性値を設定
                root_attributeValue = rootElement.GetAttribute(root_attributeName);

                //子ノードを取得
                XmlNodeList children = tempNode.ChildNodes;
                // ChildNodes counts every child node, not just elements. A comment inside the root
                // makes the cast below throw, and the whole read fails.
                int nodeCount = children.Count;
                node_attributeValue1 = new string[nodeCount];
                node_attributeValue2 = new string[nodeCount];

                //各ノードから指定した各属性値を取得
                int i = 0;
                foreach (XmlNode child in children)
                {
                    XmlElement element = (XmlElement)child;
                    // GetAttribute returns an empty string when the attribute is absent, so the
                    // array slot is filled rather than left null.
                    node_attributeValue1[i] = element.GetAttribute(node_attributeName1);
                    node_attributeValue2[i] = element.GetAttribute(node_attributeName2);
                    i++;
                }

                //参照をnullにする
                tempXmlDoc = null;

                return true;
            }
            catch
            {
                //各引数の初期化
                root_attributeValue = "";
                // On failure the outputs become one-element arrays, whatever their size was
                // before.
                node_attributeValue1 = new string[1];
                node_attributeValue2 = new string[1];

                //参照をnullにする
                tempXmlDoc = null;

                return false;
            }
        }
    }

}
