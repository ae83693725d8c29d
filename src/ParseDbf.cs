/*
 * Reads a dBASE-style table file (header, field descriptors, fixed-length records and, for memo
 * fields, a companion .fpt file) and turns it into PostgreSQL script text. SetFileSqlFromFileDbf
 * parses the header and descriptors, then builds a DataTable whose column types come from the
 * descriptor letters plus a sample of the first record. It decodes each non-deleted record into a
 * row and hands rows to Postgresql.InsertDataToFileSql in batches of limit. The CREATE section
 * goes only with the first batch, and any remainder is flushed at the end. ReadDBFStruct repeats
 * just the header and descriptor parsing for callers that need the layout and record count, while
 * the private helpers parse numeric text, Julian day numbers and memo blocks.
 */
using System;
using System.Data;
using System.IO;
using System.Runtime.InteropServices;
using System.Collections;
using System.Text;
using System.Collections.Generic;

namespace DbfToFileSql
{
    /// <summary>
    /// Column description handed to the script writer: the descriptor name, its one-letter type,
    /// its byte width and its decimal count.
    /// </summary>
    public class FieldDbfTuns
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public Int32 Size { get; set; }
        public Int32 Dec { get; set; }
    }

    public static class ParseDbf
    {
        // Convert between Win and Dos Cyrillic
        public static String ConvertString(string value, Encoding src, Encoding trg)
        {
            // Gets the bytes of value in trg and decodes those same bytes with src, so the text is
            // reinterpreted rather than transcoded; the char count is taken first so the buffer is
            // sized exactly.
            Decoder dec = src.GetDecoder();
            byte[] ba = trg.GetBytes(value);
            int len = dec.GetCharCount(ba, 0, ba.Length);
            char[] ca = new char[len];
            dec.GetChars(ba, 0, ba.Length, ca, 0);
            return new string(ca);
        }

        public static String ConvertString(byte[] value, Encoding src, Encoding trg)
        {
            // Decodes the raw bytes with src only; trg is not used in this overload.
            Decoder dec = src.GetDecoder();
            int len = dec.GetCharCount(value, 0, value.Length);
            char[] ca = new char[len];
            dec.GetChars(value, 0, value.Length, ca, 0);
            return new string(ca);
        }

        /// <summary>
        /// Mirrors the file header byte for byte. Pack = 1 stops padding around the Int16, Int32
        /// and Int64 members, so PtrToStructure finds each value at its file offset, e.g.
        /// numRecords at offset 4 and headerLen at offset 8.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct DBFHeader
        {
            public byte version;
            public byte updateYear;
            public byte updateMonth;
            public byte updateDay;
            public Int32 numRecords;
            public Int16 headerLen;
            public Int16 recordLen;
            public Int16 reserved1;
            public byte incompleteTrans;
            public byte encryptionFlag;
            public Int32 reserved2;
            public Int64 reserved3;
            public byte MDX;
            public byte language;
            public Int16 reserved4;
        }

        /// <summary>
        /// One field descriptor as stored after the header. fieldName is a fixed 11-byte string,
        /// fieldLen is the width inside a record, and count is the decimal count that other code
        /// treats as Dec.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct FieldDescriptor
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 11)]
            public string fieldName;
            public Char fieldType;
            public Int32 address;
            public Byte fieldLen;
            public Byte count;
            public Int16 reserved1;
            public Byte workArea;
            public Int16 reserved2;
            public Byte flag;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 7)]
            public byte[] reserved3;
            public byte indexFlag;
        }

        /// <summary>
        /// Returns the descriptors in file order and sets reccount from the header. An empty list
        /// means the file is missing and reccount is untouched; null means reading threw.
        /// </summary>
        public static ArrayList ReadDBFStruct(string dbfFile, ref Int32 reccount)
        {
            DBFHeader header;
            ArrayList fields = new ArrayList();

            if (!File.Exists(dbfFile))
                return fields;

            BinaryReader dbfReader = null;
            try
            {
                dbfReader = new BinaryReader(File.OpenRead(dbfFile));
                // Reads exactly one header's worth of bytes and pins the array so PtrToStructure
                // can copy from its address; the handle is freed right after the copy.
                GCHandle gch = GCHandle.Alloc(dbfReader.ReadBytes(Marshal.SizeOf(typeof(DBFHeader))), GCHandleType.Pinned);
                header = (DBFHeader)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(DBFHeader));
                gch.Free();

                reccount = header.numRecords;

                // Descriptors follow the header back to back and the list ends at a 0x0D byte;
                // peeking leaves that terminator unread.
                while (0x0D != dbfReader.PeekChar())
                {
                    gch = GCHandle.Alloc(dbfReader.ReadBytes(Marshal.SizeOf(typeof(FieldDescriptor))), GCHandleType.Pinned);
                    fields.Add((FieldDescriptor)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(FieldDescriptor)));
                    gch.Free();
                }
            }
            catch (Exception)
            { fields = null; }
            finally
            {
                if (dbfReader != null)
                    dbfReader.Close();
            }
            return fields;
        }

        /// <summary>
        /// Appends SQL for dbfFile to fileDest, with at most limit rows per INSERT. Returns true
        /// only when every write succeeded and nothing threw; errors are logged through
        /// Postgresql.MsgToFileOrConsoleWriteLine rather than rethrown.
        /// </summary>
        public static bool SetFileSqlFromFileDbf(
                                        string dbfFile,
                                        string fileDest,
                                        string tableNameSql,
                                        Int32 limit = 10000,
                                        bool createTable = true,
                                        string pguser = "postgresql")
        {
            bool bErr = false;
            var dt = new System.Data.DataTable();

            if (!File.Exists(dbfFile))
                return false;

            BinaryReader dbfReader = null;
            List<FieldDbfTuns> dbStruct = new List<FieldDbfTuns>();
            // cntImport counts rows already written and ipart counts batches written; the finally
            // block relies on ipart == 0 to know that nothing has been flushed yet.
            int cntImport = 0;
            int ipart = 0;

            try
            {
                dbfReader = new BinaryReader(File.OpenRead(dbfFile));
                GCHandle gch = GCHandle.Alloc(dbfReader.ReadBytes(Marshal.SizeOf(typeof(DBFHeader))), GCHandleType.Pinned);
                DBFHeader header = (DBFHeader)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(DBFHeader));
                gch.Free();

                ArrayList fields = new ArrayList();
                while (0x0D != dbfReader.PeekChar())
                {
                    gch = GCHandle.Alloc(dbfReader.ReadBytes(Marshal.SizeOf(typeof(FieldDescriptor))), GCHandleType.Pinned);
                    fields.Add((FieldDescriptor)Marshal.PtrToStructure(gch.AddrOfPinnedObject(), typeof(FieldDescriptor)));
                    gch.Free();
                }

                // '0' descriptors get no SQL column, so dbStruct (which drives CREATE TABLE and
                // the VALUES lists) omits them. fields keeps every descriptor so that record byte
                // offsets still add up.
                foreach (Object field in fields)
                {
                    if (((FieldDescriptor)field).fieldType == '0') // у _NullFlags нет колонки
                        continue;
                    dbStruct.Add(new FieldDbfTuns
                    {
                        Name = ((FieldDescriptor)field).fieldName,
                        Type = ((FieldDescriptor)field).fieldType.ToString(),
                        Size = ((FieldDescriptor)field).fieldLen,
                        Dec = ((FieldDescriptor)field).count
                    });
                }

                // headerLen + 1 skips the first record's deletion-flag byte, so sr holds that
                // record's field bytes; they are used only to sample 'N' text when choosing a
                // column type.
                dbfReader.BaseStream.Seek(header.headerLen + 1, SeekOrigin.Begin);
                BinaryReader sr = new BinaryReader(new MemoryStream(dbfReader.ReadBytes(header.recordLen)));

                DataColumn dColumn = null;

                foreach (ParseDbf.FieldDescriptor field in fields)
                {
                    string n = System.Text.Encoding.ASCII.GetString(sr.ReadBytes(field.fieldLen));
                    string colName = field.fieldName;

                    switch (field.fieldType)
                    {
                        case 'N':
                            // A width-5 field with no decimals holding "  123" becomes Int32; the
                            // same field at width 10, or with a dot in the sampled text, becomes
                            // Decimal. Apart from the sampled dot, this is the same rule
                            // GetFieldType uses for numeric versus integer.
                            if (n.IndexOf(".") > -1 || field.count > 0 || field.fieldLen > 9)
                                dColumn = new DataColumn(colName, System.Type.GetType("System.Decimal"));
                            else
                                dColumn = new DataColumn(colName, System.Type.GetType("System.Int32"));
                            break;

                        case 'I': // Integer 4 bytes
                            dColumn = new DataColumn(colName, System.Type.GetType("System.Int32"));
                            break;

                        case 'C':
                            dColumn = new DataColumn(colName, System.Type.GetType("System.String"));
                            break;

                        case 'M':
                            dColumn = new DataColumn(colName, System.Type.GetType("System.String"));
                            break;

                        case 'T':
                            dColumn = new DataColumn(colName, System.Type.GetType("System.DateTime"));
                            break;

                        case 'D':
                            dColumn = new DataColumn(colName, System.Type.GetType("System.DateTime"));
                            break;

                        case 'L':
                            dColumn = new DataColumn(colName, System.Type.GetType("System.Boolean"));
                            break;
                        case 'F':
                            dColumn = new DataColumn(colName, System.Type.GetType("System.Double"));
                            break;
                        case '0':
                            dColumn = null;
                            break;
                        case 'E':
                        case 'G':
                        case 'H':
                        case 'J':
                        case 'K':
                        default:
                            // Unknown letters get a string column, but the record loop below only
                            // skips their bytes, so their cells stay unset.
                            dColumn = new DataColumn(colName, System.Type.GetType("System.String"));
                            break;
                    }
                    if (dColumn != null)
                        dt.Columns.Add(dColumn);
                }

                // Rewinds to the first record, this time including its flag byte.
                dbfReader.BaseStream.Seek(header.headerLen, SeekOrigin.Begin);

                // Suspends notifications and constraint checks while rows are added; EndLoadData
                // in the finally block turns them back on.
                dt.BeginLoadData();

                for (int i = 0; i <= header.numRecords - 1; i++)
                {
                    // Each record is copied into its own memory stream so field reads cannot run
                    // past recordLen. The first byte is the deletion flag, and records marked '*'
                    // are skipped.
                    sr = new BinaryReader(new MemoryStream(dbfReader.ReadBytes(header.recordLen)));
                    if (sr.ReadChar() == '*')
                        continue;
                    // cntCol advances once per descriptor, following the order in which columns
                    // were added.
                    int cntCol = 0;
                    var dr = dt.NewRow();

                    foreach (ParseDbf.FieldDescriptor field in fields)
                    {
                        switch (field.fieldType)
                        {
                            case 'I': // Integer 4 bytes
                                try
                                {
                                    // Binary little-endian 4-byte integer; bytes that cannot be
                                    // converted fall back to 0.
                                    dr[cntCol] = BitConverter.ToInt32(sr.ReadBytes(field.fieldLen), 0);
                                }
                                catch (Exception)
                                {
                                    dr[cntCol] = 0;
                                }
                                break;

                            case 'C': // Char
                                // Character fields decode with code page 1251; trailing pad spaces
                                // stay in the cell and are trimmed when the SQL value is printed.
                                dr[cntCol] = Encoding.GetEncoding(1251).GetString(sr.ReadBytes(field.fieldLen));
                                break;

                            case 'M':
                                // The memo field holds a binary block number into the .fpt file,
                                // and getMemoValue reopens that file for every value.
                                int block = BitConverter.ToInt32(sr.ReadBytes(field.fieldLen), 0);
                                    dr[cntCol] = getMemoValue(dbfFile,block);
                                break;

                            case 'D': // Date
                                // Always reads 8 ASCII digits as year, month and day, whatever
                                // fieldLen says. Non-digit text, a year not above 1900, or an
                                // impossible month or day leaves DBNull, which becomes NULL in the
                                // script.
                                string stry = Encoding.ASCII.GetString(sr.ReadBytes(4));
                                string strm = Encoding.ASCII.GetString(sr.ReadBytes(2));
                                string strd = Encoding.ASCII.GetString(sr.ReadBytes(2));
                                dr[cntCol] = System.DBNull.Value;
                                try
                                {
                                    if (ParseDbf.IsNumber(stry) && ParseDbf.IsNumber(strm) && ParseDbf.IsNumber(strd) && Int32.Parse(stry) > 1900)
                                        dr[cntCol] = new DateTime(Int32.Parse(stry), Int32.Parse(strm), Int32.Parse(strd));
                                }
                                catch { }
                                break;

                            case 'T': // DateTime
                                // 'T' stores a Julian day number and then milliseconds since
                                // midnight, both as Int32; a zero day leaves the cell unset.
                                Int64 lDate = sr.ReadInt32();
                                Int64 lTime = sr.ReadInt32() * TimeSpan.TicksPerMillisecond;
                                if (lDate != 0)
                                    dr[cntCol] = ParseDbf.JulianToDateTime(lDate).AddTicks(lTime);
                                break;

                            case 'L': // Logical data
                                // One byte: Y, y, T or t is true, and anything else, including a
                                // space or '?', is false.
                                if ("YyTt".IndexOf((char)sr.ReadByte()) > -1)
                                    dr[cntCol] = true;
                                    else
                                    dr[cntCol] = false;
                                break;

                            case 'F': // Float
                                // Numeric text that IsNumber rejects becomes 0, while text it
                                // accepts but GetDoubleFromString cannot parse becomes -1; 'N'
                                // below follows the same rule.
                                string sf = Encoding.ASCII.GetString(sr.ReadBytes(field.fieldLen));
                                if (ParseDbf.IsNumber(sf))
                                    dr[cntCol] = ParseDbf.GetDoubleFromString(sf);
                                else
                                    dr[cntCol] = 0;
                                break;

                            case 'N': // Числовой тип
                                string sn = Encoding.ASCII.GetString(sr.ReadBytes(field.fieldLen));
                                if (ParseDbf.IsNumber(sn))
                                    dr[cntCol] = ParseDbf.GetDoubleFromString(sn);
                                else
                                    dr[cntCol] = 0;
                                break;
                            default:
                                // Other types still consume their bytes so that later fields stay
                                // aligned.
                                sr.ReadBytes(field.fieldLen);
                                break;
                        }
                        cntCol++;
                    }

                    sr.Close();
                    sr = null;
                    dt.Rows.Add(dr);

                    // Once limit rows are buffered they are written and cleared, and createTable
                    // goes false so only the first batch carries the CREATE section. With limit
                    // 10000 and 25000 live records, two batches are written here and the last 5000
                    // rows in the finally block.
                    if (dt.Rows.Count >= limit)
                    {
                        ipart++;
                        if (!Postgresql.InsertDataToFileSql(dbfFile, fileDest, tableNameSql, dt, dbStruct, createTable, pguser))
                            {
                            bErr = true;
                            break;
                        }

                        cntImport += dt.Rows.Count;
                        Postgresql.MsgToFileOrConsoleWriteLine( $"{ipart}. Обработано - {cntImport} зап", false);

                        createTable = false;
                        dt.Rows.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                Postgresql.MsgToFileOrConsoleWriteLine($"Произошла ошибка - {ex.Message}", false);
                bErr = true;
            }
            finally
            {
                // The remainder is written unless an error occurred. ipart == 0 forces one write
                // even with no rows, so a file with no live records still gets its CREATE section;
                // an empty dbStruct skips the write.
                if (!bErr)
                {
                    if (dt.Rows.Count > 0 || ipart == 0)
                    {
                        if (dbStruct.Count > 0)
                            if (Postgresql.InsertDataToFileSql(dbfFile, fileDest, tableNameSql, dt, dbStruct, createTable, pguser))
                            {
                                ipart++;
                                cntImport += dt.Rows.Count;
                                Postgresql.MsgToFileOrConsoleWriteLine($"{ipart}. Обработано - {cntImport} зап", false);
                            }
                            else
                                bErr = true;
                    }
                }

                dt.EndLoadData();

                if (dbfReader != null)
                    dbfReader.Close();
            }

            return !bErr;
        }

        /// <summary>
        /// Strips surrounding parentheses and spaces, then parses with a format whose decimal
        /// separator is '.'; on failure it retries with ','. For example, "12,5" fails the first
        /// pass and gives 12.5 on the second, and text that fails both passes returns -1.
        /// </summary>
        private static double GetDoubleFromString(string aStr)
        {
            // (453655.125)-> 453655.125
            aStr = aStr.Trim(new Char[] { '(', ')', ' ' });

            double rez = 0;
            System.Globalization.NumberFormatInfo numInfo = new System.Globalization.NumberFormatInfo();

            if (!double.TryParse(aStr, System.Globalization.NumberStyles.Float, numInfo, out rez))
            {
                if (numInfo.NumberDecimalSeparator == ",")
                    numInfo.NumberDecimalSeparator = ".";
                else
                    if (numInfo.NumberDecimalSeparator == ".")
                    numInfo.NumberDecimalSeparator = ",";

                if (!double.TryParse(aStr, System.Globalization.NumberStyles.Float, numInfo, out rez))
                    return -1;
            }

            return rez;
        }

        /// <summary>
        /// Accepts digits, at most one '.', spaces anywhere, and '-' only before the first digit,
        /// and requires at least one digit. " -12.50" passes; "1.2.3", "12-" and "   " fail.
        /// </summary>
        public static Boolean IsNumber(String numberString)
        {
            char[] theCharacters = numberString.ToCharArray();
            Int32 countDigits = 0, countSeparator = 0, countSpace = 0;

            foreach (char c in theCharacters)
            {
                if ('0' <= c && c <= '9')
                    countDigits += 1;
                else if (c == '.')
                    countSeparator += 1;
                else if (c==' ' || (c=='-' && countDigits == 0))
                    countSpace += 1;
                else
                    return false;
            }

            return (countDigits > 0 && countSeparator < 2);
        }

        /// <summary>
        /// Converts a Julian day number to a Gregorian date using floor arithmetic on doubles; the
        /// time part is zero, and the caller adds the milliseconds.
        /// </summary>
        private static DateTime JulianToDateTime(Int64 lJDN)
        {
            double j = Convert.ToDouble(lJDN);
            double Y, M, D;

            /*  это перевод в григорианский календарь */
            double y = j + 68569;
            double n = Math.Floor((4 * y) / 146097);
            y = y - Math.Floor((146097 * n + 3) / 4);
            Y = Math.Floor(4000 * (y + 1) / 1461001);
            y = y - Math.Floor(1461 * Y / 4) + 31;
            double m = Math.Floor(80 * y / 2447);
            D = y - Math.Floor(2447 * m / 80);
            y = Math.Floor(m / 11);
            M = m + 2 - 12 * y;
            Y = 100 * (n - 49) + Y + y;
            return new DateTime(Convert.ToInt32(Y), Convert.ToInt32(M), Convert.ToInt32(D));
        }

        /// <summary>
        /// Reads one memo from the .fpt file named after dbfFile. Block 0, a missing file or any
        /// read failure gives "".
        /// </summary>
        private static string getMemoValue(string dbfFile, int startblock)
        {
            string memo = "";

            string fptf = Path.ChangeExtension(dbfFile, "fpt");
            if (!File.Exists(fptf) || startblock == 0) // блок 0 - заголовок fpt, пустое поле memo
                return memo;


            try
            {
                using (FileStream fs = File.OpenRead(fptf))
                {
                    fs.Position = 6;
                    // The block size is big-endian in bytes 6 and 7, and a block starts at
                    // blocksize * startblock; for example, 64-byte blocks put block 3 at offset
                    // 192.
                    int blocksize = fs.ReadByte() * 256 + fs.ReadByte(); //определение своеобразного kоэффицента DBF файла
                    fs.Seek(blocksize * startblock, SeekOrigin.Begin); //установка файлового курсора на начало нужного блока
                    fs.Position += 4;  //уходим на 4 байта вперед, пропуская тип блока
                    // The 4-byte length after the block type is big-endian, assembled from four
                    // single-byte reads.
                    int size = fs.ReadByte() * 0x1000000 + fs.ReadByte() * 0x10000 + fs.ReadByte() * 0x100 + fs.ReadByte(); //определение длины записи
                    byte[] bytes = new byte[size]; //выделение памяти длинной со значение равным размеру записи
                    fs.Read(bytes, 0, size); //чтение данных из потока
                    memo= Encoding.GetEncoding(1251).GetString(bytes);
                    fs.Close();
                }
            }
            catch (Exception)
            {
                memo = "";
            }

            return memo;
        }
    }
}
