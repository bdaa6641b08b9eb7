/*
 * Parses a text assembler listing into one row per instruction, then builds two lookups from those
 * rows: AddrMap, from an address to its source position, and FileMap, from a file to its lines and
 * each line's addresses. GenerateDebugLineList works in three passes. It reads and matches every
 * line into ListFileLineList, then builds AddrMap from that list, then builds FileMap through
 * GenerateFileLineList. GetLineItem and GetAddrItem find nothing until it has run. The Sn8c
 * subclass replaces only the parsing pass and reuses the same map building and lookups.
 */
using LogConsumer;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

using System.Windows.Forms;

namespace DebugService
{
    #region data
    /// <summary>
    /// One parsed listing row: address, machine code and the source file and line it came from.
    /// </summary>
    internal class AsmListFileLineItem
    {
        /// <summary>
        /// Parsed from the bracketed hex field; together with MachCode this becomes one entry in a
        /// line's CodeList.
        /// </summary>
        public uint Addr { get; set; }
        public uint MachCode { get; set; }
        public string FilePath { get; set; }
        public int LineNum { get; set; }
        public AsmListFileLineItem()
        {
        }
    }
    //每个file的行信息
    internal class AsmFileItem
    {
        /// <summary>
        /// Holds the same path text that is used as this item's key in FileMap.
        /// </summary>
        public string FilePath { get; set; }
        /// <summary>
        /// Keeps the order in which lines first appear in the listing; GenerateFileLineList allows
        /// at most one entry per line number.
        /// </summary>
        public List<AsmLineItem> LineList { get; set; }

        public AsmFileItem()
        {
            this.LineList = new List<AsmLineItem>();
        }
    }
    //特定file特定行的信息(一个文件特定行可能在多地方]
    internal class AsmLineItem
    {
        public int LineNum { get; set; }
        public string FilePath { get; set; }
        //Item1 for addr,Item2 for machcode
        public List<Tuple<uint, uint>> CodeList { get; set; }

        public AsmLineItem()
        {
            // Entries stay in listing order, so element 0 is the first instruction listed for the
            // line; running to a line or setting a breakpoint uses that element.
            this.CodeList = new List<Tuple<uint, uint>>();
        }
    }

    /// <summary>
    /// Same fields as a listing row, but AddrMap holds only one of these per distinct address.
    /// </summary>
    internal class AsmAddrItem
    {
        public uint Addr { get; set; }
        public uint MachCode { get; set; }
        public string FilePath { get; set; }
        public int LineNum { get; set; }

        public AsmAddrItem()
        {
        }
    }
    #endregion

    /// <summary>
    /// Parses the listing into two lookups: AddrMap (address to source position) and FileMap (file
    /// to line entries with their addresses).
    /// </summary>
    internal class DebugAsmServer
    {
        //文件列表
        public Dictionary<uint, AsmAddrItem> AddrMap { get; set; }
        /// <summary>
        /// Every matched row in file order, including rows that repeat an address.
        /// </summary>
        public List<AsmListFileLineItem> ListFileLineList { get; set; }
        /// <summary>
        /// Keys use the default string comparer, which is case-sensitive and ordinal, so a lookup
        /// path must match the listing text exactly.
        /// </summary>
        public Dictionary<string, AsmFileItem> FileMap { get; set; }

        internal DebugAsmServer()
        {
            this.AddrMap = new Dictionary<uint, AsmAddrItem>();
            this.FileMap = new Dictionary<string, AsmFileItem>();
            this.ListFileLineList = new List<AsmListFileLineItem>();
        }
        /// <summary>
        /// Reads the whole file before building either map, so both maps are complete when this
        /// returns; a missing file throws from the FileStream constructor.
        /// </summary>
        public virtual void GenerateDebugLineList(string inputFile)
        {
            FileStream streamRead = new FileStream(inputFile, FileMode.Open, FileAccess.Read);
            // The text is decoded with the platform default encoding, which affects how non-ASCII
            // characters in paths are read.
            StreamReader reader = new StreamReader(streamRead, Encoding.Default);
             
            string line = null;
            string pattern = @"^\d+\s+I\s+\[([0-9a-fA-F]+)\]\s+([0-9a-fA-F]+).+;contain:(.+):(\d+)";

            while ((line = reader.ReadLine()) != null)
            {
                // Tabs inside the captured path come out as spaces, because the replacement
                // happens before matching.
                line = line.Replace('\t', ' ');
                Match match = Regex.Match(line, pattern);
                if (match.Success)
                {
                    uint v = 0;
                    AsmListFileLineItem item = new AsmListFileLineItem();
                    // Failed hex parses leave 0, so malformed fields map to address or code 0
                    // rather than skipping the row.
                    uint.TryParse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out v);
                    item.Addr = v;
                    uint.TryParse(match.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out v);
                    item.MachCode = v;
                    item.FilePath = match.Groups[3].Value;
                    // The line group is all digits, so only an out-of-range value makes this parse
                    // fail, which leaves 0.
                    int n = 0;
                    int.TryParse(match.Groups[4].Value, NumberStyles.Integer, CultureInfo.CurrentCulture, out n);
                    item.LineNum = n;
                    this.ListFileLineList.Add(item);
                }
            }
            reader.Close();
            streamRead.Close();

            // This runs after reading is finished, so duplicates are resolved in listing order.
            for (int i = 0; i < this.ListFileLineList.Count; i++)
            {
                AsmListFileLineItem item = this.ListFileLineList[i];
                // If an address appears more than once, the later row overwrites the earlier one,
                // so the last listing entry wins.
                if(this.AddrMap.ContainsKey(item.Addr)==false)
                {
                    AsmAddrItem addrItem = new AsmAddrItem();
                    addrItem.Addr = item.Addr;
                    addrItem.FilePath = item.FilePath;
                    addrItem.LineNum = item.LineNum;
                    addrItem.MachCode = item.MachCode;
                    this.AddrMap.Add(item.Addr, addrItem);
                }else
                {
                    AsmAddrItem addrItem = this.AddrMap[item.Addr];
                    addrItem.Addr = item.Addr;
                    addrItem.FilePath = item.FilePath;
                    addrItem.LineNum = item.LineNum;
                    addrItem.MachCode = item.MachCode;
                }
            }

            //generate fileItem LineList
            for (int i = 0; i < this.ListFileLineList.Count; i++)
            {
                AsmListFileLineItem item = this.ListFileLineList[i];
                // A file's entry is created the first time its path is seen; later rows for the
                // same path join that entry.
                if (this.FileMap.ContainsKey(item.FilePath))
                {
                    AsmFileItem fileItem = this.FileMap[item.FilePath];
                    GenerateFileLineList(fileItem, item);
                }
                else
                {
                    AsmFileItem fileItem = new AsmFileItem();
                    fileItem.FilePath = item.FilePath;
                    GenerateFileLineList(fileItem, item);
                    // The entry is added after it is filled; this is still the same object that
                    // later rows for the path update.
                    this.FileMap.Add(item.FilePath, fileItem);
                }
            }
        }

        /// <summary>
        /// Groups instructions by line number: a repeated line gets its address appended to the
        /// existing entry instead of a new entry.
        /// </summary>
        protected virtual void GenerateFileLineList(AsmFileItem fileItem, AsmListFileLineItem listItem)
        {
            List<AsmLineItem> items = fileItem.LineList;
            AsmLineItem existItem = null;
            // Compares only the line number; FilePath is not checked, because the caller passes
            // the entry for the row's own file.
            for (int i = 0; i < items.Count; i++)
            {
                if (items[i].LineNum == listItem.LineNum)
                {
                    existItem = items[i];
                    break;
                }
            }
            if (existItem != null)
            {
                existItem.CodeList.Add(new Tuple<uint, uint>(listItem.Addr, listItem.MachCode));
                return;
            }
            AsmLineItem item = new AsmLineItem();
            item.LineNum = listItem.LineNum;
            item.FilePath = listItem.FilePath;
            item.CodeList.Add(new Tuple<uint, uint>(listItem.Addr, listItem.MachCode));
            items.Add(item);
        }

        /// <summary>
        /// Linear search over the file's lines; returns null for an unknown file or a line with no
        /// code.
        /// </summary>
        public virtual AsmLineItem GetLineItem(string filePath, int lineNum)
        {
            // At most one entry can match, because GenerateFileLineList keeps one entry per line
            // number.
            if (this.FileMap.ContainsKey(filePath))
            {
                AsmFileItem file = this.FileMap[filePath];
                for (int i = 0; i < file.LineList.Count; i++)
                {
                    if (file.LineList[i].LineNum == lineNum)
                    {
                        return file.LineList[i];
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up exact keys only, so it finds only addresses that start a listed row; it never
        /// searches by range.
        /// </summary>
        public virtual AsmAddrItem GetAddrItem(uint addr)
        {
            if(AddrMap.ContainsKey(addr))
            {
                return AddrMap[addr];
            }
            return null;
        }

        public virtual void PrintInfo()
        {
            for (int i = 0; i < this.ListFileLineList.Count; i++)
            {
                DebugServiceGlobal.DebugOutput(string.Format("{0:d4}\t{1:X4}\t{2:X4}",this.ListFileLineList[i].LineNum,this.ListFileLineList[i].Addr,this.ListFileLineList[i].MachCode));
            }
           
        }
    }

    /// <summary>
    /// Variant for listings with a disassembly section. Rows after the "begin disassembly code"
    /// marker are parsed, and the listing itself is used as the source file.
    /// </summary>
    internal class DebugAsmServerSn8c:DebugAsmServer
    {
        /// <summary>
        /// The base constructor creates the empty maps and list.
        /// </summary>
        internal DebugAsmServerSn8c()
        {
        }

        /// <summary>
        /// Only the parsing differs; the two passes after it build AddrMap and FileMap the same way
        /// as the base method.
        /// </summary>
        public override void GenerateDebugLineList(string inputFile)
        {
            FileStream streamRead = new FileStream(inputFile, FileMode.Open, FileAccess.Read);
            StreamReader reader = new StreamReader(streamRead, Encoding.Default);

            string line = null;
            // 34:  000001 1E04								  mov       A,__printf_argc
            //  65:  00003C 0B66           lda       __s8750_uart_busy
            string pattern = @"^\s+\d+:\s+([0-9a-fA-F]+)\s+([0-9a-fA-F]+)\s+.+";

            // Counts every line after the marker, matched or not, so LineNum is the line's
            // position within the disassembly section starting at 1, not a source line number.
            int pc = 0;

            while ((line = reader.ReadLine()) != null)
            {
                // The marker must not start the line, since IndexOf returning 0 fails the "> 0"
                // check.
                if (line.IndexOf("begin disassembly code") > 0)
                {
                    // The inner loop reads to end of file, so only the first marker line has any
                    // effect, and the outer loop ends as soon as the inner one does.
                    while ((line = reader.ReadLine()) != null)
                    {
                        pc++;
                        line = line.Replace('\t', ' ');
                        Match match = Regex.Match(line, pattern);
                        if (match.Success)
                        {
                            uint v = 0;
                            AsmListFileLineItem item = new AsmListFileLineItem();
                            uint.TryParse(match.Groups[1].Value, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out v);
                            item.Addr = v;
                            uint.TryParse(match.Groups[2].Value, NumberStyles.HexNumber, CultureInfo.CurrentCulture, out v);
                            item.MachCode = v;
                            // All rows share this one path, so FileMap has a single key, which is
                            // the inputFile string exactly as passed.
                            item.FilePath = inputFile;
                            item.LineNum = pc;
                            this.ListFileLineList.Add(item);
                        }
                    }
                }
            }
            reader.Close();
            streamRead.Close();

            // If two rows share an address, the later row's position replaces the earlier one, as
            // in the base class.
            for (int i = 0; i < this.ListFileLineList.Count; i++)
            {
                AsmListFileLineItem item = this.ListFileLineList[i];
                if (this.AddrMap.ContainsKey(item.Addr) == false)
                {
                    AsmAddrItem addrItem = new AsmAddrItem();
                    addrItem.Addr = item.Addr;
                    addrItem.FilePath = item.FilePath;
                    addrItem.LineNum = item.LineNum;
                    addrItem.MachCode = item.MachCode;
                    this.AddrMap.Add(item.Addr, addrItem);
                }
                else
                {
                    AsmAddrItem addrItem = this.AddrMap[item.Addr];
                    addrItem.Addr = item.Addr;
                    addrItem.FilePath = item.FilePath;
                    addrItem.LineNum = item.LineNum;
                    addrItem.MachCode = item.MachCode;
                }
            }

            //generate fileItem LineList
            for (int i = 0; i < this.ListFileLineList.Count; i++)
            {
                AsmListFileLineItem item = this.ListFileLineList[i];
                if (this.FileMap.ContainsKey(item.FilePath))
                {
                    AsmFileItem fileItem = this.FileMap[item.FilePath];
                    GenerateFileLineList(fileItem, item);
                }
                else
                {
                    AsmFileItem fileItem = new AsmFileItem();
                    fileItem.FilePath = item.FilePath;
                    GenerateFileLineList(fileItem, item);
                    this.FileMap.Add(item.FilePath, fileItem);
                }
            }
        }
    }
}
