/*
 * Runs the converter's real entry point, from DBF files it builds in a temp folder, and checks the
 * SQL script and log text it writes. WriteDbf writes a Visual FoxPro style table: header, 32-byte
 * field descriptors, fixed-width records, and a companion fpt memo file made of 64-byte blocks.
 * Each test writes its tables first, then calls Main with the same argument order as the command
 * line: dbf, sql, table name, Y/N for CREATE TABLE, log path, owner. xUnit builds a new instance
 * per test, so each test gets its own folder, created in the constructor and deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using DbfToFileSql;
using Xunit;

namespace DbfToFileSql.Tests
{
    // Одна задача из shared/JOBS.md - один тест; Main вызывается так же, как его вызывает mono
    public class JobsTests : IDisposable
    {
        /// <summary>
        /// Code page 1251 encodes C fields and memo text, and it is the expected encoding of the
        /// Cyrillic values in the output.
        /// </summary>
        static readonly Encoding Win = Encoding.GetEncoding(1251);
        /// <summary>
        /// Latin-1 maps each byte 0..255 to the char with the same code, so binary field bytes
        /// survive a round trip through string.
        /// </summary>
        static readonly Encoding Latin1 = Encoding.GetEncoding(28591);
        /// <summary>
        /// The "N" format gives 32 hex digits without dashes, so parallel test instances never
        /// share a folder.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "dbftofilesql" + Guid.NewGuid().ToString("N"));

        public JobsTests()
        {
            Directory.CreateDirectory(dir);
        }

        /// <summary>
        /// Recursive delete also removes the dbf, fpt, sql and log files the test left behind.
        /// </summary>
        public void Dispose() => Directory.Delete(dir, true);

        string PathTo(string name) => Path.Combine(dir, name);

        static void Main(params string[] args)
        {
            // The args array is wrapped in an object[] so that it reaches the entry point as its
            // single string[] parameter. Main() with no arguments passes an empty array, which
            // starts the interactive mode.
            typeof(ParseDbf).Assembly.EntryPoint.Invoke(null, new object[] { args });
        }

        // Пишет таблицу dbf и, для полей M, fpt рядом с ней.
        // fields: { имя, тип, длина, дес }; строка: первое значение "*" - запись удалена, " " - нет;
        // пустое поле M пишется как блок 0; двоичные поля (I, T) - строкой из Bytes
        string WriteDbf(string name, string[][] fields, IEnumerable<string[]> rows)
        {
            string file = PathTo(name + ".dbf");
            var records = new MemoryStream();
            var memo = new MemoryStream();
            // Memo header: bytes 6-7 hold the block size big-endian, 0 and 64, so 64.
            memo.Write(new byte[] { 0, 0, 0, 0, 0, 0, 0, 64 }, 0, 8);
            // Padding the header to 512 bytes makes the first memo block number 512 / 64 = 8.
            memo.SetLength(512);
            int count = 0;
            foreach (string[] row in rows)
            {
                count++;
                // Deletion flag byte, '*' or ' ', taken from the first char of the row.
                records.WriteByte((byte)row[0][0]);
                for (int f = 0; f < fields.Length; f++)
                {
                    int len = int.Parse(fields[f][2]);
                    byte[] value;
                    if (fields[f][1] == "M")
                    {
                        // Pointer is the block number where this text starts, or 0 for empty text.
                        // A block header is still appended for empty text, but nothing points to
                        // it. Example: the first memo at length 512 gets block 8.
                        value = BitConverter.GetBytes(row[f + 1] == "" ? 0 : (int)(memo.Length / 64));
                        byte[] text = Win.GetBytes(row[f + 1]);
                        memo.Position = memo.Length;
                        // Block header: type 1 as a big-endian int, then the text length in the
                        // last two bytes only, so a text must be under 65536 bytes.
                        memo.Write(new byte[] { 0, 0, 0, 1, 0, 0, (byte)(text.Length >> 8), (byte)text.Length }, 0, 8);
                        memo.Write(text, 0, text.Length);
                        // Rounds up to the next block, e.g. 512 + 8 + 10 = 530 becomes 576.
                        memo.SetLength((memo.Length + 63) / 64 * 64);
                    }
                    else if (fields[f][1] == "C")
                        value = Win.GetBytes(row[f + 1].PadRight(len));
                    else
                        value = Latin1.GetBytes(row[f + 1].PadLeft(len));
                    // Exactly len bytes go into the record, so longer values are cut. C values are
                    // space-padded on the right; all other types are padded on the left.
                    records.Write(value, 0, len);
                }
            }

            var w = new BinaryWriter(File.Create(file));
            // One byte for the deletion flag plus the field widths; for people: 1+10+5+7+1+8+4 =
            // 36.
            int recordLen = 1 + fields.Sum(f => int.Parse(f[2]));
            // Header layout: type byte, three update bytes, int32 record count, int16 header
            // length, int16 record length, 20 reserved bytes.
            w.Write((byte)0x30);
            w.Write(new byte[] { 124, 1, 1 });
            w.Write(count);
            // 32-byte header, 32 bytes per field, 1 terminator byte; people has 6 fields, so 225.
            w.Write((short)(32 + 32 * fields.Length + 1));
            w.Write((short)recordLen);
            w.Write(new byte[20]);
            int address = 1;
            foreach (string[] f in fields)
            {
                // The name fills its 11 bytes only when it has at most 11 chars.
                w.Write(Encoding.ASCII.GetBytes(f[0].PadRight(11, '\0')));
                w.Write((byte)f[1][0]);
                // Offset of the field inside the record, counted from 1 after the flag byte: NAME
                // 1, CNT 11, SUMMA 16, OK 23, BORN 24, NOTE 32.
                w.Write(address);
                w.Write(byte.Parse(f[2]));
                w.Write(byte.Parse(f[3]));
                w.Write(new byte[14]);
                address += int.Parse(f[2]);
            }
            w.Write((byte)0x0D);
            w.Write(records.ToArray());
            w.Write((byte)0x1A);
            w.Close();
            // The fpt is written even for tables with no M field; it then holds only its header.
            File.WriteAllBytes(Path.ChangeExtension(file, "fpt"), memo.ToArray());
            return file;
        }

        /// <summary>
        /// Each int becomes 4 bytes in BitConverter order, and each byte becomes one char, e.g.
        /// Bytes(7) is 4 chars.
        /// </summary>
        static string Bytes(params int[] values) => Latin1.GetString(values.SelectMany(BitConverter.GetBytes).ToArray());

        /// <summary>
        /// Also serves as the expected structure in TableStructure.
        /// </summary>
        static readonly string[][] PeopleFields =
        {
            new[] { "NAME", "C", "10", "0" },
            new[] { "CNT", "N", "5", "0" },
            new[] { "SUMMA", "N", "7", "2" },
            new[] { "OK", "L", "1", "0" },
            new[] { "BORN", "D", "8", "0" },
            new[] { "NOTE", "M", "4", "0" },
        };

        string WritePeople()
        {
            // The second row is deleted. The others cover empty N (expected 0), "?" logical
            // (expected 'f'), empty date (NULL), and quotes that must be doubled.
            return WriteDbf("people", PeopleFields, new[]
            {
                new[] { " ", "Ёлка", "", "", "?", "20240301", "" },
                new[] { "*", "Deleted", "1", "1.00", "Y", "20240101", "x" },
                new[] { " ", "A1", "-3", "-12.50", "T", "", "Примечание" },
                new[] { " ", "B2 O'Neil", "5", "7.25", "F", "20240229", "it's" },
            });
        }

        [Fact]
        public void ConvertWithCreateTable()
        {
            string dbf = WritePeople(), sql = PathTo("people.sql"), log = PathTo("log.txt");

            // OpenRead shares the file for reading only, so the program has to open the memo
            // without asking for write access.
            using (File.OpenRead(Path.ChangeExtension(dbf, "fpt"))) // fpt открыт другой программой
                Main(dbf, sql, "people", "y", log, "owner1");

            string script = File.ReadAllText(sql);
            Assert.StartsWith("CREATE SEQUENCE public.people_rec_id_seq \n", script);
            Assert.Contains("ALTER SEQUENCE public.people_rec_id_seq OWNER to owner1;", script);
            Assert.Contains("CREATE TABLE public.people ( \n"
                + "rec_id integer NOT NULL DEFAULT nextval('people_rec_id_seq'::regclass),\n"
                + "\"name\" character (10),\n\"cnt\" integer,\n\"summa\" numeric (7,2),\n"
                + "\"ok\" boolean,\n\"born\" date,\n\"note\" text);\n\n"
                + "ALTER TABLE public.people OWNER to owner1;", script);
            // Dates are expected as DateTime.ToString in the current culture, because string
            // interpolation formats them that way.
            Assert.Contains("INSERT INTO public.people (\"name\",\"cnt\",\"summa\",\"ok\",\"born\",\"note\") VALUES\n"
                + $"('Ёлка',0,0,'f','{new DateTime(2024, 3, 1)}',''),\n"
                + "('A1',-3,-12.5,'t',NULL,'Примечание'),\n"
                + $"('B2 O''Neil',5,7.25,'f','{new DateTime(2024, 2, 29)}','it''s');", script);
            Assert.DoesNotContain("Deleted", script);
            // The log gets one progress line per batch, then the result line.
            string[] messages = File.ReadAllLines(log, Encoding.Default);
            Assert.Equal(new[] { "1. Обработано - 3 зап", $"Создание файла {sql} закончилось успешно!" }, messages);

            // N шире 9 знаков, F, I, T, неизвестный тип G перед L, _NullFlags
            dbf = WriteDbf("types", new[]
            {
                new[] { "ACC", "N", "12", "0" }, new[] { "RATE", "F", "10", "2" }, new[] { "QTY", "I", "4", "0" },
                new[] { "STAMP", "T", "8", "0" }, new[] { "PIC", "G", "4", "0" }, new[] { "OK", "L", "1", "0" },
                new[] { "_NullFlags", "0", "1", "0" },
            }, new[]
            {
                new[] { " ", "12345678901", "", Bytes(7), Bytes(2460371, 47523000), "", "t", "" },
                new[] { " ", "-5", "2.50", Bytes(-1), Bytes(0, 0), "", "F", "" },
            });
            sql = PathTo("types.sql");
            // Lower-case and upper-case "Y" both turn CREATE TABLE on.
            Main(dbf, sql, "types", "Y", log, "owner1");
            script = File.ReadAllText(sql);
            Assert.Contains("\"acc\" numeric,\n\"rate\" double precision,\n\"qty\" integer,\n\"stamp\" timestamp,\n", script);
            Assert.DoesNotContain("nullflags", script);
            // T holds a Julian day number and then milliseconds since midnight: 2460371 is
            // 2024-03-01, and 47523000 ms = 13:12:03. Zero bytes give NULL, as do the G field and
            // the empty memo. An empty F gives 0.
            Assert.Contains("INSERT INTO public.types (\"acc\",\"rate\",\"qty\",\"stamp\",\"pic\",\"ok\") VALUES\n"
                + $"(12345678901,0,7,'{new DateTime(2024, 3, 1, 13, 12, 3)}',NULL,'t'),\n(-5,2.5,-1,NULL,NULL,'f');", script);

            // скрипт не записан - сообщение об ошибке, а не об успехе
            sql = PathTo("dir.sql");
            // A folder with the script's name makes writing the file fail.
            Directory.CreateDirectory(sql);
            Main(dbf, sql, "types", "Y", log, "owner1");
            Assert.Equal($"Создание файла {sql} закончилось c ошибками!", File.ReadAllLines(log, Encoding.Default).Last());
        }

        [Fact]
        public void ConvertWithoutCreateTableAppends()
        {
            string dbf = PathTo("people.DBF"), sql = PathTo("people.sql");
            // Upper-case extension checks that the .dbf test ignores case.
            File.Move(WritePeople(), dbf); // расширение в верхнем регистре
            // With "N" the script is appended to, so this existing text must stay first.
            File.WriteAllText(sql, "-- before\n");

            Main(dbf, sql, "people", "N", PathTo("log.txt"), "owner1");

            string script = File.ReadAllText(sql);
            Assert.StartsWith("-- before\nINSERT INTO public.people (", script);
            Assert.DoesNotContain("CREATE", script);
            // Three rows fit in one batch, so one INSERT.
            Assert.Single(Regex.Matches(script, "INSERT INTO"));
        }

        [Fact]
        public void LargeTableIsWrittenInBatchesOf10000()
        {
            // Width 6 holds every id up to 25001.
            string dbf = WriteDbf("big", new[] { new[] { "ID", "N", "6", "0" } },
                Enumerable.Range(1, 25001).Select(i => new[] { " ", i.ToString() }));
            string sql = PathTo("big.sql"), log = PathTo("log.txt");

            Main(dbf, sql, "big", "Y", log, "owner1");

            string script = File.ReadAllText(sql);
            // 25001 rows at 10000 per batch give 10000, 10000 and 5001 rows. Each INSERT ends at
            // its last id followed by ");" and a blank line.
            Assert.Equal(3, Regex.Matches(script, "INSERT INTO").Count);
            Assert.Contains("(10000);\n\n", script);
            Assert.Contains("(20000);\n\n", script);
            Assert.Contains("(25001);\n\n", script);
            // The counts in the log are running totals, not batch sizes.
            Assert.Equal(new[] { "1. Обработано - 10000 зап", "2. Обработано - 20000 зап", "3. Обработано - 25001 зап" },
                File.ReadAllLines(log, Encoding.Default).Take(3));
        }

        [Fact]
        public void InteractiveStartAsksForArguments()
        {
            string dbf = WritePeople(), sql = PathTo("people.sql");
            var output = new StringWriter();
            TextReader oldIn = Console.In;
            TextWriter oldOut = Console.Out;
            // Answers in prompt order: dbf, sql, table, flag. No log path is given, so messages go
            // to the console.
            Console.SetIn(new StringReader($"{dbf}\n{sql}\npeople\nY\n"));
            Console.SetOut(output);
            try
            {
                Main();
            }
            finally
            {
                Console.SetIn(oldIn);
                Console.SetOut(oldOut);
            }

            // Prompts end without a newline, so they run straight into each other.
            Assert.Equal("Введите полный путь к dbf файлу: Введите полный путь к sql файлу: "
                + "Введите название таблицы, которую создадим в БД postgreSql  : "
                + "Итоговый файл sql создается с секцией CREATE TABLE (Y/N): "
                + "1. Обработано - 3 зап" + Environment.NewLine
                + $"Создание файла {sql} закончилось успешно!" + Environment.NewLine, output.ToString());
            // Without an owner argument, the owner expected in the script is postgresql.
            Assert.Contains("OWNER to postgresql;", File.ReadAllText(sql));
        }

        [Fact]
        public void WrongArgumentsWriteNoScript()
        {
            string dbf = WritePeople(), sql = PathTo("out.sql"), log = PathTo("log.txt");
            string txt = PathTo("people.txt");
            File.Copy(dbf, txt);
            string noDir = Path.Combine(dir, "nodir", "out.sql");
            // Each case holds the five arguments to pass, then the last log line expected.
            var cases = new[]
            {
                new[] { PathTo("none.dbf"), sql, "t", "Y", $"Файл {PathTo("none.dbf")} или не существует или не имеет расширение Dbf" },
                new[] { txt, sql, "t", "Y", $"Файл {txt} или не существует или не имеет расширение Dbf" },
                new[] { dbf, noDir, "t", "Y", $"Директория {Path.GetDirectoryName(noDir)} не существует" },
                new[] { dbf, PathTo("out.txt"), "t", "Y", $"Файл {PathTo("out.txt")} не имеет расширение sql" },
                new[] { dbf, sql, "", "Y", "Не ввели название таблицы" },
                new[] { dbf, sql, "t", "", "Не ввели признак создания итогового файл sql с секцией CREATE TABLE" },
            };
            foreach (string[] c in cases)
            {
                // Deleting the log makes its last line come from this run only.
                File.Delete(log);
                Main(c[0], c[1], c[2], c[3], log, "owner1");

                Assert.Equal(c[4], File.ReadAllLines(log, Encoding.Default).Last());
                // No case may create any of the output files.
                Assert.False(File.Exists(sql) || File.Exists(noDir) || File.Exists(PathTo("out.txt")), c[4]);
            }
        }

        [Fact]
        public void TableStructure()
        {
            string dbf = WritePeople();

            int reccount = 0;
            List<string[]> fields = Utils.DBStruct(dbf, ref reccount);
            // The count includes the deleted record.
            Assert.Equal(4, reccount);
            Assert.Equal(PeopleFields, fields);
            // The overload without ref returns objects with Name, Type, Size and Dec, which must
            // match the same rows.
            Assert.Equal(PeopleFields, Utils.DBStruct(dbf)
                .Select(f => new[] { f.Name, f.Type, f.Size.ToString(), f.Dec.ToString() }));
            Assert.Equal(PeopleFields.Length, ParseDbf.ReadDBFStruct(dbf, ref reccount).Count);
            // Both overloads return null for a missing file.
            Assert.Null(Utils.DBStruct(PathTo("none.dbf"), ref reccount));
            Assert.Null(Utils.DBStruct(PathTo("none.dbf")));
        }

        [Fact]
        public void NamesFromWindowsPaths()
        {
            // Expected: the directory part in upper case; the path below the base folder joined
            // with "_" and lowercased, without extension; the lowercased file name with its
            // extension.
            Assert.Equal(@"C:\DATA\SUB", Utils.GetPathName(@"C:\Data\Sub\People.DBF"));
            Assert.Equal("sub_people", Utils.GetFileNamePostgres(@"C:\Data", @"C:\Data\Sub\People.DBF"));
            Assert.Equal("people.dbf", Utils.GetFileNameSmall(@"C:\Data\Sub\People.DBF"));
        }

        [Fact]
        public void WinDosCyrillicConversion()
        {
            Encoding dos = Encoding.GetEncoding(866);
            byte[] dosBytes = dos.GetBytes("Привет, мир");

            Assert.Equal("Привет, мир", ParseDbf.ConvertString(dosBytes, dos, Win));
            // The string form gets 866 bytes misread as 1251 text and must recover the same result
            // as the byte form.
            Assert.Equal("Привет, мир", ParseDbf.ConvertString(Win.GetString(dosBytes), dos, Win));
        }
    }
}
