/*
 * Reads a compiler debug-information text file into lookup tables for source-level debugging, and
 * gives a separate step that runs the external coff.exe converter on the project's .cof file.
 * GenerateCodeLineList keeps each "c" record (line number, hexadecimal ROM address, function name,
 * quoted file path) in CodeLineList. From that list it derives three views: the last record seen
 * at each address, the addresses and lines of each function, and for each file the addresses of
 * each line. GenerateVariableList appends each "v" record to a private variable list. These tables
 * are rebuilt only by new calls and are read through the public properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Text;

namespace DebugService
{
    /// <summary>
    /// Holds one source file's lines, keyed by line number. GenerateCodeLineList fills it and
    /// stores it in CfileDictionary under the file path.
    /// </summary>
    internal class FileItem
    {
        public Dictionary<int, LineItem> LinesDictionary = new Dictionary<int, LineItem>();
    }

    internal class LineItem
    {
        public string FilePath { get; set; }
        public string FunctionName { get; set; }
        /// <summary>
        /// Holds every address recorded for this line, in file order. A line spanning several words
        /// has several entries.
        /// </summary>
        public List<UInt32> RomAddrList = new List<UInt32>();
    }

    /// <summary>
    /// Holds the value for one address in RomAddrDictionary: the line, function and file of the
    /// last record seen at that address.
    /// </summary>
    internal class RomAddrItem
    {
        public int LineNum { get; set; }
        public string FunctionName {get;set;}
        public string FilePath { get; set; }
     }

    internal class FunctionItem
    {
        public string FuncName { get; set; }
        public string FilePath { get; set; }
        /// <summary>
        /// These two lists grow together, one entry per record of the function, so index k of each
        /// belongs to the same record.
        /// </summary>
        public List<UInt32> RomAddrList = new List<UInt32>();
        public List<int> LineNumList = new List<int>();
        

        public override string ToString()
        {
            // For function main in a.c with addresses 0x10 and 0x11, this gives "Func:main At File
            // :a.c\nUsed Rom:0010 0011 \n". LineNumList is not printed.
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("Func:{0} At File :{1}\n", FuncName,FilePath);
            sb.Append("Used Rom:");
            for (int j = 0; j < RomAddrList.Count; j++)
            {
                sb.AppendFormat("{0:X4} ",RomAddrList[j]);
            }
            sb.Append("\n");
          

            return sb.ToString();
        }
    }

    /// <summary>
    /// Holds one "v" record. Type comes from the fourth field, BaseType from the third, and both
    /// Addr and Value from the sixth.
    /// </summary>
    internal class Variable
    {
        public string Name  { get; set; }
        public int Type{ get; set; }
        public int BaseType { get; set; }
        public int Addr { get; set; }
        public int SymbolIndex    { get; set; } 
        public int Value { get; set; } 
    }

    /// <summary>
    /// Debuger Server:负责提供软件调试相关支持
    /// </summary>
    internal class DebugerPiccServer
    {

        #region 变量
        #region 接口

        /// <summary>
        /// Debuger:向外提供的Debuger接口
        /// </summary>
        public DebugerPicc Debuger { get; set; }
        
        /// <summary>
        /// 所有的机器码
        /// </summary>
        public UInt32[] MachCodes { get; set; } // PIC一条指令占用2字节

        
        #endregion
        
        private List<Variable> Variables{set;get;}

        /// <summary>
        /// Holds each record as (line number, ROM address, function name, file path) in file order.
        /// The three dictionaries below are derived from it.
        /// </summary>
        public List<Tuple<int, UInt32, string, string>> CodeLineList { get; private set; }

  
        /// <summary>
        /// Maps an address to the last record naming it.
        /// </summary>
        public Dictionary<UInt32, RomAddrItem> RomAddrDictionary { get; private set; }

        /// <summary>
        /// Maps a function name to all addresses and lines of its records.
        /// </summary>
        public Dictionary<string, FunctionItem> FunctionsDictionary { get; private set; }

        /// <summary>
        /// Maps a file path to its lines, and each line to its addresses.
        /// </summary>
        public Dictionary<string, FileItem> CfileDictionary { get; private set; }


        #endregion

        #region 构造函数
        /// <summary>
        /// 反调试信息表
        /// </summary>
        internal DebugerPiccServer()
        {
            CodeLineList = new List<Tuple<int, UInt32, string, string>>();
            RomAddrDictionary = new Dictionary<uint, RomAddrItem>();
            FunctionsDictionary = new Dictionary<string, FunctionItem>();
            CfileDictionary = new Dictionary<string, FileItem>();
            Variables = new List<Variable>();
        }
        #endregion
  

        /// <summary>
        /// 当前动作：生成.d文件
        /// </summary>
        /// <param name="inputFile"></param>
        internal virtual void GenerateDebugFile(string inputFile)
        {
            int exitCode = 0;
            Process converter = new Process();
            converter.StartInfo.FileName = "coff.exe";
            // Example: input "demo.hex" runs coff.exe "demo.cof". The path is quoted so spaces
            // survive, and WaitForExit blocks with no timeout.
            converter.StartInfo.Arguments = String.Format("\"{0}\"", Path.ChangeExtension(inputFile, ".cof"));
            converter.StartInfo.UseShellExecute = false;
            converter.StartInfo.CreateNoWindow = true;
            converter.Start();
            converter.WaitForExit();
            exitCode = converter.ExitCode;
            converter.Close();
            // Any nonzero exit code is reported as a generic exception; the converter's output is
            // not captured.
            if (exitCode != 0)
            {
                throw new Exception("Generate .d File CMD Run Error");
            }
        }
        /// <summary>
        /// 生成调试信息表
        /// </summary>
        internal virtual void GenerateCodeLineList(string path)
        {
            if (path == null)
            {
                // A null path leaves the previous tables in place.
                return ;
            }

            //读取信息 然后保存 
            FileStream streamRead = new FileStream(path, FileMode.Open, FileAccess.Read);
            StreamReader reader = new StreamReader(streamRead, Encoding.Default);
            // The records and the tables are replaced, so a second call, e.g. after a rebuild,
            // builds the tables from the new file alone.
            CodeLineList = new List<Tuple<int, UInt32, string, string>>();
            RomAddrDictionary = new Dictionary<uint, RomAddrItem>() ;
            FunctionsDictionary = new Dictionary<string, FunctionItem>();
            CfileDictionary = new Dictionary<string, FileItem>();

            string line;
            while ((line = reader.ReadLine()) != null)
            {
                //Line语句：c 行号 RomAddr 函数名 C文件所在路径 进入当前代码行的位置 是否需要设置断点
                string[] codelines = line.Split(' ');
                // Fields are split on single spaces. A "c" line needs at least five fields, or the
                // indexing below throws IndexOutOfRangeException.
                if (codelines[0] == "c")
                {
                    UInt32 tmp = 0;
                    int num = 0;
                    
                    // A line number that fails to parse is stored as 0.
                    int.TryParse(codelines[1], out num);


                    // The address is hex without a prefix: "01A0" gives 0x1A0 = 416. "0x01A0"
                    // fails and gives 0.
                    UInt32.TryParse(codelines[2], NumberStyles.HexNumber, CultureInfo.CurrentCulture, out tmp);


                    // Every quote character is removed, so "\"a.c\"" becomes a.c, the key used by
                    // CfileDictionary.
                    string filePath = codelines[4].Replace("\"", "");
                    CodeLineList.Add(new Tuple<int, UInt32, string, string>(num, tmp, codelines[3], filePath));

                    RomAddrItem item = new RomAddrItem();
                    item.FilePath = filePath;
                    item.LineNum = num;
                    item.FunctionName = codelines[3];
                    // A later record at the same address replaces the earlier one.
                    if (RomAddrDictionary.ContainsKey(tmp) )
                    {
                        RomAddrDictionary.Remove(tmp);
                    }
                    RomAddrDictionary.Add(tmp, item);
                }
               
            }
            reader.Close();
            streamRead.Close();

            //           生成函数表：FunctionsDictionary  Key:FuncName
            //           生成文件表：CfileDictionary  Key:FilePath
            for (int i = 0;i < CodeLineList.Count;i++)
            {
                if (!FunctionsDictionary.ContainsKey(CodeLineList[i].Item3))
                {
                    FunctionItem funItem = new FunctionItem();
                    funItem.LineNumList.Add(CodeLineList[i].Item1);
                    funItem.RomAddrList.Add(CodeLineList[i].Item2);
                    funItem.FuncName = CodeLineList[i].Item3;
                    // The file path comes from a function's first record only.
                    funItem.FilePath = CodeLineList[i].Item4;
                    FunctionsDictionary.Add(CodeLineList[i].Item3, funItem);
                }
                else
                {
                    FunctionItem funItem = FunctionsDictionary[CodeLineList[i].Item3];
                    funItem.LineNumList.Add(CodeLineList[i].Item1);
                    funItem.RomAddrList.Add(CodeLineList[i].Item2);
                }
                
                if(!CfileDictionary.ContainsKey(CodeLineList[i].Item4))
                {
                    FileItem fileItem = new FileItem();
                    LineItem lineItem = new LineItem();
                    lineItem.FilePath = CodeLineList[i].Item4;
                    lineItem.RomAddrList.Add(CodeLineList[i].Item2);
                    lineItem.FunctionName = CodeLineList[i].Item3;
                    fileItem.LinesDictionary.Add(CodeLineList[i].Item1, lineItem);
                    CfileDictionary.Add(CodeLineList[i].Item4, fileItem);
                }
                else
                {
                    FileItem fileItem = CfileDictionary[CodeLineList[i].Item4];
                    if (!fileItem.LinesDictionary.ContainsKey(CodeLineList[i].Item1))
                    {
                        LineItem lineItem = new LineItem();
                        lineItem.FilePath = CodeLineList[i].Item4;
                        lineItem.RomAddrList.Add(CodeLineList[i].Item2);
                        lineItem.FunctionName = CodeLineList[i].Item3;
                        fileItem.LinesDictionary.Add(CodeLineList[i].Item1, lineItem);
                    }
                    else
                    {
                        // A repeated line number in the same file appends its address instead of
                        // creating a new entry.
                        fileItem.LinesDictionary[CodeLineList[i].Item1].RomAddrList.Add(CodeLineList[i].Item2);
                    }
                }
            }
    }

        /// <summary>
        /// Variables is never cleared, so each call adds to the records of earlier calls. This
        /// reader uses the StreamReader default encoding rather than Encoding.Default.
        /// </summary>
        public virtual void GenerateVariableList(string path)
        {
            if (path == null)
            {
                return;
            }
            //读入所有变量至vars
            FileStream streamRead = new FileStream(path, FileMode.Open, FileAccess.Read);
            StreamReader reader = new StreamReader(streamRead);
            string line;

            while ((line = reader.ReadLine()) != null)
            {
                string[] variables = line.Split(' ');

                // A "v" line needs at least six fields: kind, file index, symbol index, type, name
                // and value.
                if (variables[0] == "v")
                {
                    int value = 0;
                    int fileIndex = 0;
                    int symbolIndex = 0;
                    int valueType = 0;
                    // Each field that fails to parse stays 0. The file index is read but not
                    // stored.
                    int.TryParse(variables[1], out fileIndex);
                    int.TryParse(variables[2], out symbolIndex);
                    int.TryParse(variables[3], out valueType);
                    int.TryParse(variables[5], out value);

                    Variable var = new Variable();
                    var.Name = variables[4];
                    var.Value = value;
                    var.Type = valueType;
                    var.BaseType = symbolIndex;
                    var.Addr = value;
                    Variables.Add(var);
                }
            }

            reader.Close();
            streamRead.Close();
            
        }

    }
}
